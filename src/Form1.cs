/*
 * Mirrors part of a desktop monitor onto a display device attached to a serial port, with one
 * entry per port name in three shared-key dictionaries for descriptor, settings and SerialPort. A
 * background thread repeatedly calls Process on the descriptor of the selected port. The UI thread
 * edits that port's settings from the controls and rebuilds its device through _RefreshChibimo,
 * which pauses the thread with volatile flags while it does so. Device-change messages and
 * display-setting changes rebuild the port and monitor lists. Closing the window only hides it
 * unless a quit action set _isExiting. On exit the thread is stopped, outputs are halted and the
 * selected port's settings are saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ctlwincs;

namespace ctlwincs
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Windows message for a change in hardware configuration; WndProc rebuilds the port and
        /// monitor lists when it arrives.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;

        /// <summary>
        /// True for the whole of Form1_Load, so handlers fired while controls are filled only store
        /// settings and skip _RefreshChibimo.
        /// </summary>
        private volatile bool _isLaunching;
        /// <summary>
        /// Set only by the quit menu item and button1; while false, Form1_FormClosing cancels the
        /// close.
        /// </summary>
        private volatile bool _isExiting;
        /// <summary>
        /// Read at the top of each updater pass and inside its pause loop; set by
        /// Application_ApplicationExit.
        /// </summary>
        private volatile bool _updaterThreadShouldStop;
        /// <summary>
        /// Set by _RefreshChibimo and cleared in its finally block; the updater sleeps in its pause
        /// loop while it is true.
        /// </summary>
        private volatile bool _updaterThreadShouldPause;
        private volatile bool _updaterThreadIsRunning;
        /// <summary>
        /// Written only by the updater thread, true while it sleeps in the pause loop;
        /// _RefreshChibimo spins on it to know the thread is idle.
        /// </summary>
        private volatile bool _updaterThreadIsPaused;
        /// <summary>
        /// Started in Form1_Load; Application_ApplicationExit joins it and aborts it if it does not
        /// end in time.
        /// </summary>
        private Thread _updaterThread;

        private DisplayDeviceMediator _devmed;
        /// <summary>
        /// Passed by ref to CopyScreenBitmapFromDeviceAtIndex, so that call may fill or replace the
        /// bitmap kept here between paints.
        /// </summary>
        private Bitmap _screenBitmapCache;
        /// <summary>
        /// DrawDisplayPerimeter draws a preview only when both this and _curDispHeight are above
        /// zero; Form1_Load sets both to zero.
        /// </summary>
        private int _curDispWidth;
        private int _curDispHeight;

        /// <summary>
        /// Keyed by port name and sorted, so the port combobox lists names in order;
        /// UpdateComboBoxSerialPort only adds entries here and in the two dictionaries below, so
        /// ports that disappear stay listed.
        /// </summary>
        private SortedDictionary<string, ChibimoDescriptor> _chibimoDic;
        private SortedDictionary<string, ChibimoSettings> _chibimoSettingsDic;
        private Dictionary<string, SerialPort> _comPortDic;
        private List<string> _activeSerialPortNames;
        /// <summary>
        /// The key every handler uses to find settings and descriptor; stays null if no saved port
        /// loads and none is selected.
        /// </summary>
        private string _currentSelectedPortName;


        /// <summary>
        /// The collections are created before Form1_Load runs, which reads and fills them.
        /// </summary>
        public Form1()
        {
            InitializeComponent();

            _chibimoDic = new SortedDictionary<string, ChibimoDescriptor>();
            _chibimoSettingsDic = new SortedDictionary<string, ChibimoSettings>();
            _comPortDic = new Dictionary<string, SerialPort>();
            _activeSerialPortNames = new List<string>();
            _currentSelectedPortName = null;
            _isExiting = false;

            // The tray icon reuses the form's icon and carries the context menu set up in
            // InitializeComponent.
            notifyIcon1.Icon = Icon;
            notifyIcon1.Visible = true;

            // Saving settings and stopping the thread happen in this handler, which runs once
            // Application.Exit is called by a quit action.
            Application.ApplicationExit += new EventHandler(this.Application_ApplicationExit);
        }



        private void Form1_Load(object sender, EventArgs e)
        {
            // Handlers fired by filling controls below see this flag and store values without
            // rebuilding the device.
            _isLaunching = true;
            _devmed = DisplayDeviceMediator.Instance;
            _curDispHeight = 0;
            _curDispWidth = 0;
            _updaterThreadShouldStop = false;
            _updaterThreadShouldPause = false;
            // The thread starts before any descriptor exists; it handles a null or empty
            // dictionary on each pass.
            _updaterThread = new Thread(this._UpdaterThreadProc);
            _updaterThread.Start();

            try
            {
                // If the saved values are missing or unusable, the exception skips the rest of
                // this block, so nothing is added to the dictionaries and the catch fills default
                // area text.
                _currentSelectedPortName = (string)ctlwincs.Properties.Settings.Default["portName"];

                ChibimoSettings cms = new ChibimoSettings((string)ctlwincs.Properties.Settings.Default["chibimoSetting"]);
                
                // The boxes are filled before the settings are stored below, so their TextChanged
                // handlers find no settings for the port and return without overwriting
                // cms.sourceDisplayRect.
                textboxAreaX.Text = cms.sourceDisplayRect.X.ToString();
                textboxAreaY.Text = cms.sourceDisplayRect.Y.ToString();
                textboxAreaW.Text = cms.sourceDisplayRect.Width.ToString();
                textboxAreaH.Text = cms.sourceDisplayRect.Height.ToString();

                // The saved port is added even if it is not connected now, so the selection can be
                // restored; UpdateComboBoxSerialPort rebuilds the list right after.
                comboboxSerialPort.Items.Add(_currentSelectedPortName);
                // The same port name keys all three dictionaries, as UpdateComboBoxSerialPort
                // expects when it checks each one.
                _chibimoSettingsDic[_currentSelectedPortName] = cms;
                _chibimoDic[_currentSelectedPortName] = new ChibimoDescriptor(_currentSelectedPortName);
                _comPortDic[_currentSelectedPortName] = new SerialPort(_currentSelectedPortName);
                
            }
            catch (Exception ex)
            {
                // Fallback area shown when no saved setting could be loaded: origin 0,0 with size
                // 400x240.
                textboxAreaX.Text = "0";
                textboxAreaY.Text = "0";
                textboxAreaW.Text = "400";
                textboxAreaH.Text = "240";
            }


            // カスタム初期化（起動開始）
            UpdateComboBoxDisplay();
            // Filling the port list selects the saved port, raising
            // comboboxSerialPort_SelectedIndexChanged, which activates its descriptor but skips
            // _RefreshChibimo because launch is still in progress.
            UpdateComboBoxSerialPort();
            // Pushes the loaded settings into the controls; the handlers this triggers store
            // values but do not rebuild the device yet.
            _UpdateFormItemsToPortSettings(_currentSelectedPortName);
            SystemEvents.DisplaySettingsChanged += new EventHandler(this.SystemEvents_DisplaySettingsChanged);


            // カスタム初期化&起動完了
            _isLaunching = false;
            // The device is built once, after launch ends, and only for a saved name starting with
            // "COM".
            if (_currentSelectedPortName != null && _currentSelectedPortName.StartsWith("COM"))
            {
                _RefreshChibimo(_currentSelectedPortName);
            }

            // timer1 ticks every 500 ms into an empty handler.
            timer1.Start();
        }


        /// <summary>
        /// The item count is the largest of the current item count, the mediator's Count and one
        /// more than the highest stored sourceDisplayIndex; for example 2 items, Count 1 and a
        /// stored index 3 give 4 items, so a saved index always has an item at that position.
        /// </summary>
        private void UpdateComboBoxDisplay()
        {
            int c_nowitems = comboboxDisplay.Items.Count;
            int c_newitems = _devmed.Count;
            int c_lastsetting = 0;
            foreach (ChibimoSettings cs in _chibimoSettingsDic.Values)
            {
                if (cs.sourceDisplayIndex + 1 > c_lastsetting)
                    c_lastsetting = cs.sourceDisplayIndex + 1;
            }

            {
                int count = (c_nowitems > c_newitems ? c_nowitems : c_newitems);
                if (count < c_lastsetting)
                    count = c_lastsetting;

                comboboxDisplay.Items.Clear();
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        // An InvalidOperationException for an index falls to the placeholder
                        // below, keeping each item at its device index.
                        DisplayDeviceMediator.DISPLAY_DEVICE dd = _devmed.DisplayDeviceAtIndex(i);
                        // Monitors not attached to the desktop are listed with their size only
                        // when a saved setting could point at their index; otherwise as "n: ----",
                        // so that an item's position stays its device index.
                        if ((dd.StateFlags & DisplayDeviceMediator.DisplayDeviceStateFlags.AttachedToDesktop) != 0 || i < c_lastsetting)
                        {
                            DisplayDeviceMediator.DEVMODE dm = _devmed.QueryDisplaySettingsForDeviceAtIndex(i);
                            comboboxDisplay.Items.Add(string.Format("{0}: {2}x{3}: {1}",
                                i + 1, dd.DeviceString, dm.dmPelsWidth, dm.dmPelsHeight));
                        }
                        else
                        {
                            comboboxDisplay.Items.Add(string.Format("{0}: ----", i + 1));
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        comboboxDisplay.Items.Add(string.Format("{0}: ----", i + 1));
                    }
                }

                {
                    // Reselecting the stored index raises comboboxDisplay_SelectedIndexChanged,
                    // which writes the same index back and, outside launch, rebuilds the device.
                    ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
                    if (cms != null && cms.sourceDisplayIndex < comboboxDisplay.Items.Count)
                    {
                        comboboxDisplay.SelectedIndex = cms.sourceDisplayIndex;
                    }
                }
            }


        }

        /// <summary>
        /// For each port the system reports, ensures all three dictionaries have an entry, creating
        /// default settings of disabled, LS027B4DH01, FloydSteinberg and TopLeft; the combobox is
        /// then filled from every key of _chibimoDic, not only the present ports.
        /// </summary>
        private void UpdateComboBoxSerialPort()
        {
            if (_activeSerialPortNames == null) return;

            string[] new_port_names = SerialPort.GetPortNames();

            _activeSerialPortNames = new List<string>();

            foreach (string n in new_port_names)
            {
                _activeSerialPortNames.Add(n);

                // _comPortDic, _chibimoDic, _chibimoSettingsDicの更新
                if (!_chibimoDic.ContainsKey(n) || _chibimoDic[n] == null)
                {
                    _chibimoDic[n] = new ChibimoDescriptor(n);
                }
                if (!_comPortDic.ContainsKey(n) || _comPortDic[n] == null)
                {
                    _comPortDic[n] = new SerialPort(n);
                }
                if (!_chibimoSettingsDic.ContainsKey(n) || _chibimoSettingsDic[n] == null)
                {
                    ChibimoSettings cms = new ChibimoSettings();
                    cms.enabled = false;
                    cms.lcdtype = ChibimoSettings.LCDType.LS027B4DH01;
                    cms.quantizerType = ChibimoSettings.ColorQuantizerType.FloydSteinberg;
                    cms.sourceDisplayArea = ChibimoSettings.SourceDisplayArea.TopLeft;
                    _chibimoSettingsDic[n] = cms;
                }
            }

            {
                // Stays -1 when the selected name is not among the keys, leaving the combobox with
                // no selection.
                int updateselectionincombobox = -1;

                {
                    int i = 0;
                    comboboxSerialPort.Items.Clear();
                    foreach (string n in _chibimoDic.Keys)
                    {
                        comboboxSerialPort.Items.Add(n);
                        if (_currentSelectedPortName != null && n == _currentSelectedPortName)
                        {
                            updateselectionincombobox = i;
                        }
                        i++;
                    }

                    // Assigning the index after the list was cleared raises
                    // comboboxSerialPort_SelectedIndexChanged, which reactivates the same port's
                    // descriptor and, outside launch, rebuilds its device.
                    if (updateselectionincombobox >= 0)
                        comboboxSerialPort.SelectedIndex = updateselectionincombobox;
                }

            }

        }




        /// <summary>
        /// Scales the current display size so its longer side fills 80% of the panel and centres
        /// it; for a 200x150 panel and a 1920x1080 display, w = 160, h = 160*1080/1920 = 90, giving
        /// a rectangle at 20,30 sized 160x90 with a border one pixel outside it.
        /// </summary>
        private void DrawDisplayPerimeter(Panel pTarget)
        {
            Graphics g = pTarget.CreateGraphics();
            float fillrate = 0.8f;
            int w = 0;
            int h = 0;

            using (SolidBrush brush = new SolidBrush(pTarget.BackColor))
                g.FillRectangle(brush, pTarget.Bounds);
            if (_curDispWidth > 0 && _curDispHeight > 0)
            {
                if (_curDispWidth > _curDispHeight)
                {
                    w = (int)(pTarget.Width * fillrate);
                    h = (w * _curDispHeight) / _curDispWidth;
                }
                else
                {
                    h = (int)(pTarget.Height * fillrate);
                    w = (h * _curDispWidth) / _curDispHeight;
                }
                Rectangle screenrect = new Rectangle((pTarget.Width - w) / 2, (pTarget.Height - h) / 2, w, h);
                Rectangle perirect = Rectangle.Inflate(screenrect, 1, 1);
                g.DrawRectangle(Pens.Black, perirect);

                // Copies the whole current display into the cache; the image is drawn only when
                // the copy reports success.
                if (_devmed.CopyScreenBitmapFromDeviceAtIndex(comboboxDisplay.SelectedIndex, ref _screenBitmapCache, new Point(0, 0), new Rectangle(0, 0, _curDispWidth, _curDispHeight)))
                {
                    g.DrawImage(_screenBitmapCache, screenrect);
                }
            }
            // Graphics from CreateGraphics is released here.
            g.Dispose();
        }


        private void UpdateDisp_Temp()
        {
        }

        /// <summary>
        /// Loops until _updaterThreadShouldStop is set, calling Process only for the descriptor of
        /// the selected port; a true result counts as more work, so the thread yields with Sleep(0)
        /// instead of waiting 5 ms.
        /// </summary>
        private void _UpdaterThreadProc()
        {
            _updaterThreadIsRunning = true;
            _updaterThreadIsPaused = false;

            while (!_updaterThreadShouldStop)
            {
                if (_chibimoDic != null)
                {
                    int drawmore = 0;

                    try
                    {
                        // The UI thread adds dictionary entries during device changes; an
                        // InvalidOperationException, as a changed collection raises during
                        // enumeration, ends this pass, and the thread waits 500 ms and retries.
                        foreach (ChibimoDescriptor cd in _chibimoDic.Values)
                        {
                            if (cd.PortName != _currentSelectedPortName) continue;
                            if (cd != null)
                            {
                                if (cd.Process())
                                {
                                    drawmore++;
                                }
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        System.Console.WriteLine("Waiting for device list refresh...");
                        System.Threading.Thread.Sleep(500);
                    }

                    if (drawmore > 0)
                    {
                        System.Threading.Thread.Sleep(0);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(5);
                    }
                }


                // While a pause is requested, reports itself paused and rechecks every 50 ms; a
                // stop request also leaves the loop so exit is not blocked.
                while (true)
                {
                    if (!_updaterThreadShouldPause) break;
                    _updaterThreadIsPaused = true;
                    System.Threading.Thread.Sleep(50);
                    if (_updaterThreadShouldStop) break;
                }

                _updaterThreadIsPaused = false;
            }
            // Reported false once the loop ends.
            _updaterThreadIsRunning = false;
        }


        /// <summary>
        /// Builds a new device and quantizer from the port's settings and installs them, with the
        /// source display and area, into the port's descriptor; the serial port is looked up by
        /// _currentSelectedPortName, and every caller passes that same name.
        /// </summary>
        private void _RefreshChibimo(string portname)
        {
            if (portname == null) return;

            ChibimoSettings cms = this._ChibimoSettingsForPort(portname);
            ChibimoDescriptor cd = this._ChibimoDescForPort(portname);

            if (cd == null || cms == null) return;

            cd.Deactivate();
            // Pausing after Deactivate keeps the updater thread from calling Process on this
            // descriptor while its device, quantizer and source rectangle are swapped; the spins
            // wait until the thread has left any earlier pause, then until it has seen the flag
            // and reported itself paused again.
            while (_updaterThreadIsPaused) Thread.Sleep(5);
            _updaterThreadShouldPause = true;
            while (!_updaterThreadIsPaused) Thread.Sleep(5);

            try
            {


                ChibimoDevice cdev = null;
                // Only the LS027B4DH01 type creates a device here.
                if (cms.lcdtype == ChibimoSettings.LCDType.LS027B4DH01)
                {
                    cdev = new ChibimoDevice_LS027B4DH01(_comPortDic[_currentSelectedPortName]);
                }

                // quantizerのセッティング
                ColorQuantizer qtzr = null;
                // Only FloydSteinberg gets the dithering quantizer; every other value, including
                // NoQuantization set by the checkbox, uses ColorQuantizer_Binary.
                switch (cms.quantizerType)
                {
                    case ChibimoSettings.ColorQuantizerType.FloydSteinberg:
                        qtzr = new ColorQuantizer_FloydSteinberg(cdev);
                        break;
                    default:
                        qtzr = new ColorQuantizer_Binary(cdev);
                        break;
                }

                // The baud rate of 1000000 is set before the device is handed to the descriptor.
                cdev.SetBaudRate(1000000);

                cd.setDevice(cdev);
                cd.setColorQuantizer(qtzr);
                cd.SourceDisplayIndex = cms.sourceDisplayIndex;

                // TopLeft takes a device-sized area at the origin, EntireDisplayArea the display's
                // mode size, falling back to the device size if the query throws, and any other
                // value the stored rectangle with width and height raised to at least 1; a stored
                // 10,20,0,-5 becomes 10,20,1,1.
                switch(cms.sourceDisplayArea)
                {
                    case ChibimoSettings.SourceDisplayArea.TopLeft:
                        cd.setSourceDisplayRect(new Rectangle(0, 0, cdev.Width, cdev.Height)); // 画面左上の一部を使用
                        break;
                    case ChibimoSettings.SourceDisplayArea.EntireDisplayArea:
                        int areaw;
                        int areah;
                        try
                        {
                            DisplayDeviceMediator.DEVMODE dm = this._devmed.QueryDisplaySettingsForDeviceAtIndex(cms.sourceDisplayIndex);
                            areaw = dm.dmPelsWidth;
                            areah = dm.dmPelsHeight;
                        }
                        catch (Exception ex)
                        {
                            areaw = cdev.Width;
                            areah = cdev.Height;
                        }
                        cd.setSourceDisplayRect(new Rectangle(0, 0, areaw, areah));
                        break;
                    default:
                        Rectangle showReqArea = new Rectangle(cms.sourceDisplayRect.Left, cms.sourceDisplayRect.Top, cms.sourceDisplayRect.Width, cms.sourceDisplayRect.Height);

                        if (showReqArea.Width < 1) showReqArea.Width = 1;
                        if (showReqArea.Height < 1) showReqArea.Height = 1;

                        cd.setSourceDisplayRect(showReqArea); // （位置，サイズ）
                        break;
                }

                // Activation happens while the thread is still paused, so it resumes with the
                // complete configuration.
                cd.Activate();
            }
            finally
            {
                // デバイス作成に失敗してもすぐにスレッドを復帰させる
                _updaterThreadShouldPause = false;
            }
        }

        /// <summary>
        /// Returns null for a null name or an unknown key, so callers test one value; Dictionary
        /// lookups throw on a null key.
        /// </summary>
        private ChibimoDescriptor _ChibimoDescForPort(string portname)
        {
            if (portname == null) return null;
            if (!_chibimoDic.ContainsKey(portname)) return null;
            return _chibimoDic[portname];
        }

        private ChibimoSettings _ChibimoSettingsForPort(string portname)
        {
            if (portname == null) return null;
            if (!_chibimoSettingsDic.ContainsKey(portname)) return null;
            return _chibimoSettingsDic[portname];
        }

        /// <summary>
        /// Writes the port's settings into the controls; each assignment can raise a handler that
        /// stores values back and, outside launch, calls _RefreshChibimo again.
        /// </summary>
        private void _UpdateFormItemsToPortSettings(string portname)
        {
            ChibimoSettings cms = _ChibimoSettingsForPort(portname);
            if (cms == null)
                return;

            // フォーム項目　→　設定に対応確認

            if (cms.sourceDisplayIndex < comboboxDisplay.Items.Count)
            {
                comboboxDisplay.SelectedIndex = cms.sourceDisplayIndex;
            }

            // The area is read first: each box's TextChanged stores all four boxes into the
            // settings, while the others still show the previous port's values.
            Rectangle rect = cms.sourceDisplayRect;
            checkboxOptionDither.Checked = (cms.quantizerType == ChibimoSettings.ColorQuantizerType.FloydSteinberg);
            radioAreaAll.Checked = (cms.sourceDisplayArea == ChibimoSettings.SourceDisplayArea.EntireDisplayArea);
            radioAreaSpecific.Checked = (cms.sourceDisplayArea == ChibimoSettings.SourceDisplayArea.Specified);
            radioAreaTopLeft.Checked = (cms.sourceDisplayArea == ChibimoSettings.SourceDisplayArea.TopLeft);

            textboxAreaX.Text = rect.X.ToString();
            textboxAreaY.Text = rect.Y.ToString();
            textboxAreaW.Text = rect.Width.ToString();
            textboxAreaH.Text = rect.Height.ToString();

            // The tray menu title shows the port name and the display number counted from 1.
            string title = string.Format("ちびモ {0} 画面{1}", _currentSelectedPortName, (cms.sourceDisplayIndex + 1));
            toolStripMenuItemSetting.Text = title;
        }

        /// <summary>
        /// Text that does not parse keeps the defaults 0, 0, 100, 100, and the result is clamped to
        /// non-negative position and size of at least 1; X "-5", W "abc" and H "0" give X 0, width
        /// 100, height 1.
        /// </summary>
        private Rectangle _SpecifiedDisplayRectFromFormText()
        {
            int sdrecx = 0;
            try { sdrecx = Int32.Parse(textboxAreaX.Text); }
            catch (Exception ex) { }

            int sdrecy = 0;
            try { sdrecy = Int32.Parse(textboxAreaY.Text); }
            catch (Exception ex) { }

            int sdrecw = 100;
            try { sdrecw = Int32.Parse(textboxAreaW.Text); }
            catch (Exception ex) { }

            int sdrech = 100;
            try { sdrech = Int32.Parse(textboxAreaH.Text); }
            catch (Exception ex) { }

            if (sdrecx < 0) sdrecx = 0;
            if (sdrecy < 0) sdrecy = 0;
            if (sdrecw < 1) sdrecw = 1;
            if (sdrech < 1) sdrech = 1;

            return new Rectangle(sdrecx, sdrecy, sdrecw, sdrech);
        }

        // EVENT ================================================================

        private void comboboxDisplay_SelectedIndexChanged(object sender, EventArgs e)
        {
            // 表示ディスプレイが変更された
            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms == null)
                return;

            // 画面再取得
            cms.sourceDisplayIndex = comboboxDisplay.SelectedIndex;
            // During launch only the index is stored; the single _RefreshChibimo at the end of
            // Form1_Load applies it.
            if (!_isLaunching)
            {
                _RefreshChibimo(_currentSelectedPortName);
            }
        }

        private void panelDisplayContent_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// The old descriptor is deactivated before the selected name changes, then the new one is
        /// activated, rebuilt outside launch and shown in the controls.
        /// </summary>
        private void comboboxSerialPort_SelectedIndexChanged(object sender, EventArgs e)
        {
            // シリアルポートが変更された
            // 以前の選択を解除
            {
                ChibimoDescriptor curCMDesc = _ChibimoDescForPort(_currentSelectedPortName);
                if (curCMDesc != null)
                {
                    curCMDesc.Deactivate();
                }
            }

            _currentSelectedPortName = comboboxSerialPort.SelectedItem.ToString();

            // 場所は一緒だけどComboboxのことじゃないよくみて
            {
                ChibimoDescriptor curCMDesc = _ChibimoDescForPort(_currentSelectedPortName);
                if (curCMDesc != null)
                {
                    curCMDesc.Activate();
                    if (!_isLaunching)
                    {
                        _RefreshChibimo(_currentSelectedPortName);
                    }
                    // Runs after the rebuild, and its control updates may trigger further rebuilds
                    // through their handlers.
                    _UpdateFormItemsToPortSettings(_currentSelectedPortName);
                }
            }
        }

        /// <summary>
        /// Hides the form instead of closing it; the tray icon's double click shows it again.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_isExiting)
            {
                this.Hide();
                e.Cancel = true;
            }
        }


        /// <summary>
        /// Stops the updater with up to 100 joins of 10 ms, about one second, using 32768 as a
        /// success marker and aborting the thread otherwise; then halts output on each descriptor
        /// that has a device and saves only the selected port's settings.
        /// </summary>
        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            timer1.Stop();

            // サブスレッド停止
            _updaterThreadShouldStop = true;
            int timeout;
            for (timeout = 0; timeout < 100; timeout++)
            {
                if (_updaterThread.Join(10)) { timeout = 32768; break; }
            }
            if (timeout < 32768)
            {
                _updaterThread.Abort();
            }

            // ポートを擬似停止しておく
            if (_chibimoDic != null)
            {
                foreach (ChibimoDescriptor cd in _chibimoDic.Values)
                {
                    if (cd.Device != null)
                    {
                        cd.Device.OutputStop();
                    }
                }
            }


            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms != null)
            {
                ctlwincs.Properties.Settings.Default["portName"] = _currentSelectedPortName;
                ctlwincs.Properties.Settings.Default["chibimoSetting"] = cms.SerializedString;
                ctlwincs.Properties.Settings.Default.Save();
            }


            // Disposing the tray icon removes it from the notification area.
            notifyIcon1.Dispose();
            
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The lists are rebuilt on a device change before default message processing continues.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_DEVICECHANGE:
                    UpdateComboBoxSerialPort();
                    UpdateComboBoxDisplay();
                    break;
                default:
                    break;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// A change of resolution or monitor layout rebuilds both lists, so display items show the
        /// new sizes.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            UpdateComboBoxSerialPort();
            UpdateComboBoxDisplay();
        }

        private void QuitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Setting the flag first lets Form1_FormClosing allow the close started by
            // Application.Exit.
            _isExiting = true;
            Application.Exit();
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Show();
            this.BringToFront();
        }

        /// <summary>
        /// Stores FloydSteinberg or NoQuantization, resyncs the controls and rebuilds the device
        /// outside launch.
        /// </summary>
        private void checkboxOptionDither_CheckedChanged(object sender, EventArgs e)
        {
            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms == null)
                return;
            cms.quantizerType = (checkboxOptionDither.Checked ?
                ChibimoSettings.ColorQuantizerType.FloydSteinberg :
                ChibimoSettings.ColorQuantizerType.NoQuantization);

            _UpdateFormItemsToPortSettings(_currentSelectedPortName);

            if (!_isLaunching)
            {
                _RefreshChibimo(_currentSelectedPortName);
            }
        }

        /// <summary>
        /// Acts only for the button becoming checked, since the button being unchecked also raises
        /// CheckedChanged.
        /// </summary>
        private void radioAreaAll_CheckedChanged(object sender, EventArgs e)
        {
            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms == null)
                return;
            if (radioAreaAll.Checked)
            {
                cms.sourceDisplayArea = ChibimoSettings.SourceDisplayArea.EntireDisplayArea;
                _UpdateFormItemsToPortSettings(_currentSelectedPortName);
                if (!_isLaunching)
                {
                    _RefreshChibimo(_currentSelectedPortName);
                }
            }
        }

        private void radioAreaTopLeft_CheckedChanged(object sender, EventArgs e)
        {
            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms == null)
                return;
            if (radioAreaTopLeft.Checked)
            {
                cms.sourceDisplayArea = ChibimoSettings.SourceDisplayArea.TopLeft;
                _UpdateFormItemsToPortSettings(_currentSelectedPortName);
                if (!_isLaunching)
                {
                    _RefreshChibimo(_currentSelectedPortName);
                }
            }
        }

        private void radioAreaSpecific_CheckedChanged(object sender, EventArgs e)
        {
            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms == null)
                return;
            if (radioAreaSpecific.Checked)
            {
                cms.sourceDisplayArea = ChibimoSettings.SourceDisplayArea.Specified;
                // Choosing the specified area also reads the four boxes into the settings.
                cms.sourceDisplayRect = this._SpecifiedDisplayRectFromFormText();
                _UpdateFormItemsToPortSettings(_currentSelectedPortName);
                if (!_isLaunching)
                {
                    _RefreshChibimo(_currentSelectedPortName);
                }
            }
        }


        /// <summary>
        /// Each box parses all four boxes into the stored rectangle, so the area stays consistent,
        /// and outside launch every edit rebuilds the device, whatever area mode is chosen.
        /// </summary>
        private void textboxAreaX_TextChanged(object sender, EventArgs e)
        {
            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms == null)
                return;
            cms.sourceDisplayRect = this._SpecifiedDisplayRectFromFormText();
            if (!_isLaunching)
            {
                _RefreshChibimo(_currentSelectedPortName);
            }
        }

        private void textboxAreaY_TextChanged(object sender, EventArgs e)
        {
            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms == null)
                return;
            cms.sourceDisplayRect = this._SpecifiedDisplayRectFromFormText();
            if (!_isLaunching)
            {
                _RefreshChibimo(_currentSelectedPortName);
            }
        }

        private void textboxAreaW_TextChanged(object sender, EventArgs e)
        {
            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms == null)
                return;
            cms.sourceDisplayRect = this._SpecifiedDisplayRectFromFormText();
            if (!_isLaunching)
            {
                _RefreshChibimo(_currentSelectedPortName);
            }
        }

        private void textboxAreaH_TextChanged(object sender, EventArgs e)
        {
            ChibimoSettings cms = _ChibimoSettingsForPort(_currentSelectedPortName);
            if (cms == null)
                return;
            cms.sourceDisplayRect = this._SpecifiedDisplayRectFromFormText();
            if (!_isLaunching)
            {
                _RefreshChibimo(_currentSelectedPortName);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            _isExiting = true;
            Application.Exit();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            string version = "";
            string website = "http://vendor.example/";
            try
            {
                WebRequest wr = WebRequest.Create("http://vendor.example/vchk/chibimoco3f.txt");
                WebResponse wp = wr.GetResponse();
                Stream ss = wp.GetResponseStream();
                StreamReader sr = new StreamReader(ss);
                version = sr.ReadLine();
                website = sr.ReadLine();
                wp.Close();
                if (website.Length < 5
                    || !(website.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                         || website.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    website = "http://vendor.example/";

                int revision = int.Parse(version);
                // Revisions up to the fixed constant report the installed build as current; higher
                // ones offer to open the page through Process.Start.
                if (revision <= 20131231) {
                    MessageBox.Show("お使いのバージョンが最新です。",
                        "ChibiMo バージョンチェック",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);

                }
                else if(revision > 20131231)
                {
                    DialogResult r = MessageBox.Show("新しいバージョンがあります。Webページを開きますか？",
                        "ChibiMo バージョンチェック",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Asterisk);
                    if (r == System.Windows.Forms.DialogResult.Yes)
                    {
                        // "はい"が選択された時
                        Process.Start(website);
                    }

                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("バージョンチェック中にエラーが起きました：\r\n" + ex.Message,
                        "ChibiMo バージョンチェック",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
            }
        }

    }
}
