/*
 * Drives Form1 end to end on the test X server. Each test stores user settings and starts the form
 * as Main would, then works its private controls and fields through reflection. Each ends with
 * Quit, which runs the exit handler so the settings are saved. SplitScreen changes the monitor
 * layout with xrandr, and a Pty linked under a device path shows up as a serial port. Parallel
 * runs are turned off because the tests share Settings.Default and the screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ctlwincs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ctlwincs.Tests
{
    public class FormTests
    {
        const string Port = "/dev/null-panel";

        // Starts Form1 as Main does, with the given user settings stored before.
        internal static Form1 Start(string portName, string chibimoSetting)
        {
            // The settings are stored before the form is created because its load step reads them;
            // Show followed by DoEvents lets loading finish before the caller inspects controls.
            ctlwincs.Properties.Settings.Default["portName"] = portName;
            ctlwincs.Properties.Settings.Default["chibimoSetting"] = chibimoSetting;
            var form = new Form1();
            form.Show();
            Application.DoEvents();
            return form;
        }

        internal static void Quit(Form1 form)
        {
            // Calls the application-exit handler directly, which saves the settings as a real exit
            // would without ending the test run; the form is disposed afterwards.
            Private.Call(form, "Application_ApplicationExit", form, EventArgs.Empty);
            form.Dispose();
        }

        internal static T Control<T>(Form1 form, string name)
        {
            return Private.Get<T>(form, name);
        }

        // Splits the tests' 1024x768 X screen into a left and a right monitor, or gives back the single one.
        internal static void SplitScreen(bool split)
        {
            // Creates two 512x768 halves, L at x 0 and R at x 512; each xrandr call is waited for
            // so the layout has changed before anything reads it.
            foreach (var args in split
                ? new[] { "--setmonitor L 512/135x768/203+0+0 screen", "--setmonitor R 512/135x768/203+512+0 none" }
                : new[] { "--delmonitor L", "--delmonitor R" })
                System.Diagnostics.Process.Start("xrandr", args).WaitForExit();
        }

        [Fact]
        public void DisplayListShowsTheXMonitorsAndRememberedIndexes()
        {
            SplitScreen(true);
            var form = Start(Port, "LS027B4DH01:3:TopLeft:Binary:0,0,400,240");
            try
            {
                var display = Control<ComboBox>(form, "comboboxDisplay");
                // The stored display index is 3, beyond the two monitors, yet the list still has
                // entries up to that index, shown as ----, and index 3 is selected.
                Assert.Equal(4, display.Items.Count);
                Assert.StartsWith("1: 512x768: X11 monitor L of ", (string)display.Items[0]);
                Assert.StartsWith("2: 512x768: X11 monitor R of ", (string)display.Items[1]);
                Assert.Equal("3: ----", display.Items[2]);
                Assert.Equal("4: ----", display.Items[3]);
                Assert.Equal(3, display.SelectedIndex);
            }
            finally
            {
                Quit(form);
                SplitScreen(false);
            }
        }

        [Fact]
        public void SourceAreasReachTheDescriptor()
        {
            var form = Start(Port, "LS027B4DH01:0:Specified:Binary:10,20,200,120");
            try
            {
                // This is the descriptor for the stored port; each radio button change must update
                // its source rectangle at once.
                var cd = Private.Get<SortedDictionary<string, ChibimoDescriptor>>(form, "_chibimoDic")[Port];

                Control<RadioButton>(form, "radioAreaAll").Checked = true;
                // stubs/test's 1024x768 X screen: Mono's Screen may keep the size it saw while the screen was split.
                Assert.Equal(new Rectangle(0, 0, 1024, 768), cd.SourceDisplayRect);

                Control<RadioButton>(form, "radioAreaTopLeft").Checked = true;
                // Top-left gives the panel's 400x240 size at the display origin.
                Assert.Equal(new Rectangle(0, 0, 400, 240), cd.SourceDisplayRect);

                Control<RadioButton>(form, "radioAreaSpecific").Checked = true;
                Assert.Equal(new Rectangle(10, 20, 200, 120), cd.SourceDisplayRect);
                Assert.IsType<ChibimoDevice_LS027B4DH01>(cd.Device);

                Control<TextBox>(form, "textboxAreaX").Text = "x";
                Control<TextBox>(form, "textboxAreaY").Text = "-3";
                Control<TextBox>(form, "textboxAreaW").Text = "";
                Control<TextBox>(form, "textboxAreaH").Text = "0";
                // The test expects each bad box to be corrected on its own: x and -3 become 0, an
                // empty width becomes 100 and a zero height becomes 1.
                Assert.Equal(new Rectangle(0, 0, 100, 1), cd.SourceDisplayRect);
            }
            finally
            {
                Quit(form);
            }
        }
        /// <summary>
        /// A Pty is linked at this path so the form lists it among the serial ports.
        /// </summary>
        const string UsbPort = "/dev/ttyUSB-test";

        [Fact]
        public void StartWithoutSettingsShowsThePanelSizedArea()
        {
            var form = Start(null, null);
            try
            {
                // With null settings, the boxes show the panel-sized rectangle at 0,0.
                Assert.Equal(new[] { "0", "0", "400", "240" }, new[] {
                    Control<TextBox>(form, "textboxAreaX").Text, Control<TextBox>(form, "textboxAreaY").Text,
                    Control<TextBox>(form, "textboxAreaW").Text, Control<TextBox>(form, "textboxAreaH").Text });
            }
            finally
            {
                Quit(form);
            }
        }

        [Fact]
        public void ChoosingAPortMirrorsToItWithTheChosenQuantizer()
        {
            using (var pty = new Pty())
            {
                pty.LinkAs(UsbPort);
                var form = Start(Port, "LS027B4DH01:0:TopLeft:FloydSteinberg:0,0,400,240");
                try
                {
                    var descriptors = Private.Get<SortedDictionary<string, ChibimoDescriptor>>(form, "_chibimoDic");
                    // The stored port's descriptor is active right after start.
                    Assert.True(Private.Get<bool>(descriptors[Port], "_isActive"));

                    var settings = Private.Get<SortedDictionary<string, ChibimoSettings>>(form, "_chibimoSettingsDic");
                    // The new port's stored area is changed before it is selected; this checks
                    // that selecting a port loads its own area into the boxes rather than keeping
                    // the old port's values.
                    settings[UsbPort].sourceDisplayRect = new Rectangle(30, 40, 300, 180);
                    Control<ComboBox>(form, "comboboxSerialPort").SelectedItem = UsbPort;
                    var cd = descriptors[UsbPort];
                    // The new port's own area is loaded into the boxes and kept.
                    Assert.Equal(new[] { "30", "40", "300", "180" }, new[] {
                        Control<TextBox>(form, "textboxAreaX").Text, Control<TextBox>(form, "textboxAreaY").Text,
                        Control<TextBox>(form, "textboxAreaW").Text, Control<TextBox>(form, "textboxAreaH").Text });
                    Assert.Equal(new Rectangle(30, 40, 300, 180), settings[UsbPort].sourceDisplayRect);
                    // Choosing the new port deactivates the old port's descriptor.
                    Assert.False(Private.Get<bool>(descriptors[Port], "_isActive"));
                    Assert.IsType<ChibimoDevice_LS027B4DH01>(cd.Device);
                    Assert.IsType<ColorQuantizer_FloydSteinberg>(cd.ColorQuantizer);
                    Assert.Equal(1000000, Private.Get<Dictionary<string, System.IO.Ports.SerialPort>>(form, "_comPortDic")[UsbPort].BaudRate);

                    // The updater thread sends the whole panel first, line 1 to 240.
                    var wire = pty.Read(240 * 58, 5000);
                    Assert.Equal(240 * 58, wire.Length);
                    // Each 58-byte line starts with two 0x80 bytes and the one-based line number.
                    for (int line = 0; line < 240; line++)
                        Assert.Equal(new byte[] { 0x80, 0x80, (byte)(line + 1) }, new[] { wire[line * 58], wire[line * 58 + 1], wire[line * 58 + 2] });

                    // Turning dither off switches to the binary quantizer, which the settings
                    // record as NoQuantization.
                    Control<CheckBox>(form, "checkboxOptionDither").Checked = false;
                    Assert.IsType<ColorQuantizer_Binary>(cd.ColorQuantizer);
                    Assert.Equal(ChibimoSettings.ColorQuantizerType.NoQuantization, settings[UsbPort].quantizerType);
                }
                finally
                {
                    Quit(form);
                }
            }
        }

        [Fact]
        public void DeviceChangeRebuildsThePortList()
        {
            var form = Start(Port, "LS027B4DH01:0:TopLeft:Binary:0,0,400,240");
            using (var pty = new Pty())
            {
                try
                {
                    var ports = Control<ComboBox>(form, "comboboxSerialPort");
                    // The pty is linked only after the form has started, so the list built at load
                    // does not contain it.
                    Assert.DoesNotContain(UsbPort, ports.Items.Cast<string>());
                    pty.LinkAs(UsbPort);
                    // Sends the window message 0x0219 straight through WndProc; the rebuilt list
                    // includes the new port, and the selection stays on the old one.
                    Private.Call(form, "WndProc", Message.Create(form.Handle, 0x0219, IntPtr.Zero, IntPtr.Zero));
                    Assert.Contains(UsbPort, ports.Items.Cast<string>());
                    Assert.Equal(Port, ports.SelectedItem);
                }
                finally
                {
                    Quit(form);
                }
            }
        }

        [Fact]
        public void ClosingHidesToTheTrayAndExitSavesTheSettings()
        {
            var form = Start(Port, "LS027B4DH01:0:Specified:NoQuantization:10,20,200,120");
            try
            {
                // Close only hides the form and leaves it undisposed; a double-click on the tray
                // icon shows it again.
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
                Private.Call(form, "notifyIcon1_MouseDoubleClick", null, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
                Assert.True(form.Visible);
                Control<TextBox>(form, "textboxAreaX").Text = "30";
            }
            finally
            {
                Quit(form);
            }
            // The saved string carries the X typed into the box, 30, with no step other than Quit.
            Assert.Equal(Port, ctlwincs.Properties.Settings.Default["portName"]);
            Assert.Equal("LS027B4DH01:0:Specified:NoQuantization:30,20,200,120", ctlwincs.Properties.Settings.Default["chibimoSetting"]);
        }
    }
}
