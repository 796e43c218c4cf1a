/*
 * Models a panel as one byte per pixel and sends changed areas to a serial port from a background
 * thread. Writers set pixels, add rectangles with AddRectToDirtyRegion and call
 * FlushDirtyRegionToDevice to wake the thread. The dirty region is shared under
 * _outputThreadSyncObj, which only OutputStart creates, so OutputStart must run first. The thread
 * turns each dirty rectangle into bytes through the overridable _GenerateWireDataForRectangle and
 * writes them, and IsBusy reports true while they wait. Subclasses set the size in
 * _InitializeDeviceParams and turn each byte into one bit by comparing it with 128.
 */
namespace ctlwincs {
    // Basic abstract Chibimo device emulation
    class ChibimoDevice {
        // Device types
        public enum DeviceType { Unknown, LS027B4DH01 };
        public enum DitherType { None, FloydSteinberg };

        /// <summary>
        /// Pixel values stored row-major at index width*y + x; allocated in the constructor after
        /// _InitializeDeviceParams has set the dimensions.
        /// </summary>
        private byte[] _data;
        protected DeviceType _devtype;
        protected int _width, _height;
        protected System.Drawing.Rectangle _bounds;

        private System.IO.Ports.SerialPort _outputPort;
        private volatile bool _outputThreadShouldStop;
        private volatile bool _outputThreadIsRunning;
        /// <summary>
        /// Set by the output thread when it has wire data, and cleared only after a pass where the
        /// port was open. If the port cannot be opened it stays set, and IsBusy then stops the
        /// descriptor from capturing.
        /// </summary>
        private volatile bool _outputBufferHasData;
        
        private System.Threading.Thread _outputThread;
        private object _outputThreadSyncObj;

        private System.Drawing.Region _dirtyRegion;
        /// <summary>
        /// Records whether rectangles arrived since the last pop; if it is still false after a
        /// wait, the thread resends the full panel.
        /// </summary>
        private bool _dirtyRegionHasData;

        public ChibimoDevice(System.IO.Ports.SerialPort outputPort) {
            // This is a virtual call from the constructor: the subclass override runs before the
            // subclass constructor body and sets the sizes the next lines use.
            _InitializeDeviceParams();

            _outputPort = outputPort;
            _data = new byte[_width * _height];

            _bounds = new System.Drawing.Rectangle(0, 0, _width, _height);

            _dirtyRegion = new System.Drawing.Region();
            _dirtyRegion.MakeEmpty();
        }

        /// <summary>
        /// Stops the output thread when the object is collected; this returns at once if the thread
        /// is not running.
        /// </summary>
        ~ChibimoDevice() {
            OutputStop();
        }

        // Manage output port
        public bool OutputStart() {
            if (_outputThreadIsRunning)
                return true; // Seems like this thread is already runnning, nothing is wrong

            _outputThreadShouldStop = false;
            _outputThreadIsRunning = false;

            _outputThread = new System.Threading.Thread(_outputThreadProc);
            _outputThreadSyncObj = new object();
            _outputThread.Start();

            // Polls for up to about one second (100 x 10 ms) for the thread to set its running
            // flag; if it never does, the thread is aborted and false is returned.
            for (int i = 0; i < 100; i++) {
                if (_outputThreadIsRunning) {
                    return true;
                }
                System.Threading.Thread.Sleep(10);
            }

            // Hmm, what could be wrong here?
            _outputThread.Abort();
            _outputThreadIsRunning = false;
            return false;
        }

        public bool OutputStop() {
            if (!_outputThreadIsRunning)
                return true;

            _outputThreadShouldStop = true;
            // (required as we use a long timeout in Mointor.Wait)

            lock (_outputThreadSyncObj) {
                // The pulse wakes the thread from its 2-second Monitor.Wait, so it sees the stop
                // flag at once.
                System.Threading.Monitor.PulseAll(_outputThreadSyncObj);
            }

            // Wait for this thread to die
            for (int i = 0; i < 100; i++) {
                // Joins for up to about one second in 10 ms steps before aborting. On a normal
                // exit the thread closes the port itself.
                if (_outputThread.Join(10)) {    
                    return true;
                }
            }

            // Kill it anyway...
            _outputThread.Abort();
            _outputPort.Close();
            _outputThreadIsRunning = false;

            return false;
        }

        private void _outputThreadProc() {
            // Reset buffer flag
            _outputBufferHasData = false;

            // Set running flag
            _outputThreadIsRunning = true;

            while (!_outputThreadShouldStop) {
                // A pulse only wakes a thread that is already waiting. A pulse sent while this
                // thread is writing is lost, so that data waits for the next pulse or the 2-second
                // timeout.
                lock (_outputThreadSyncObj) {
                    // Wait on sync object for 2 seconds
                    System.Threading.Monitor.Wait(
                        _outputThreadSyncObj, 
                        2000);

                    // After waiting without new data, set dirty region to whole region
                    if (!_dirtyRegionHasData)
                        _dirtyRegion.Union(_bounds);
                }

                // We might exit by timeout, but that doesn't matter
                if (!_outputThreadShouldStop) {
                    // Pop the dirty region
                    System.Drawing.RectangleF[] dirtyRects = null;
                    lock (_outputThreadSyncObj) {
                        // GetRegionScans with an identity matrix splits the region into
                        // rectangles. Emptying the region under the same lock sends any rectangles
                        // added afterwards in the next pass.
                        using (var matrix = new System.Drawing.Drawing2D.Matrix())
                            dirtyRects = _dirtyRegion.GetRegionScans(matrix);
                        _dirtyRegion.MakeEmpty();
                        _dirtyRegionHasData = false;
                        // Reset the dirty region flag, to ensure we don't update all content in case
                        // no new readiness has been signaled before timeout
                    }

                    // Synthesize wiredata for all dirty rects
                    var wiredataList = new System.Collections.ArrayList();
                    foreach (System.Drawing.RectangleF rectFlo in dirtyRects) {
                        // Rectangles are rounded to whole pixels and clipped to the panel. Empty
                        // results and null or empty wire data are skipped, so the base class sends
                        // nothing.
                        var rect = System.Drawing.Rectangle.Round(rectFlo);
                        // Intersect with buffer bounds
                        rect.Intersect(_bounds);
                        // If not empty region...
                        if (!rect.IsEmpty) {
                            byte[] wiredata = _GenerateWireDataForRectangle(rect);
                            // If synthesis was ok..
                            if (wiredata != null && wiredata.Length > 0) {
                                _outputBufferHasData = true;
                                wiredataList.Add(wiredata);
                            }
                        }
                    }
                    
                    // Write to port
                    if (!_outputPort.IsOpen) {
                        try {
                            _outputPort.Open();
                        }
                        catch (System.IO.IOException ioex) {
                            System.Console.WriteLine(ioex.ToString());
                        }
                        catch (System.UnauthorizedAccessException uaex) {
                            System.Console.WriteLine(uaex.ToString());
                        }
                    }

                    if (_outputPort.IsOpen) {
                        foreach (byte[] wiredata in wiredataList)
                        {
                            try
                            {
                                _outputPort.Write(wiredata, 0, wiredata.Length);
                            }
                            catch (System.IO.IOException ioex)
                            {
                                System.Console.WriteLine(ioex.ToString());
                                // One failed write drops the rest of this pass's rectangles. They
                                // are not marked dirty again; only a later timeout with no new
                                // data resends the full panel.
                                break;
                            }
                            catch (System.UnauthorizedAccessException uaex) {
                                System.Console.WriteLine(uaex.ToString());
                                break;
                            }
                        }

                        _outputBufferHasData = false;
                    }
                }
            }

            // Reached only after a stop request; closing the port and clearing the running flag
            // let OutputStart begin a fresh thread.
            _outputPort.Close();
            _outputThreadIsRunning = false;
        }

        public void SetBaudRate(int baud) {
            _outputPort.BaudRate = baud;
        }

        /// <summary>
        /// Smallest block the descriptor's comparison uses; the base value of 1 compares pixel by
        /// pixel.
        /// </summary>
        public virtual int MinimumUpdateRegionWidth {
            get {
                return 1;
            }
        }

        public virtual int MinimumUpdateRegionHeight {
            get {
                return 1;
            }
        }

        protected virtual void _InitializeDeviceParams() {
            _devtype = DeviceType.Unknown;
            _width = _height = 1;
        }

        /// <summary>
        /// Returns the bytes to send for one clipped rectangle; the base returns null, so nothing
        /// is written.
        /// </summary>
        protected virtual byte[] _GenerateWireDataForRectangle(System.Drawing.Rectangle rSrc) {
            return null;
        }

        public virtual string DeviceName {
            get {
                return "Unknown";
            }
        }

        public int Width {
            get {
                return _width;
            }
        }

        public int Height {
            get {
                return _height;
            }
        }



        public bool IsBusy {
            get {
                return _outputBufferHasData;
            }
        }

        /// <summary>
        /// No bounds check of its own: x must be below Width and y below Height, or the index lands
        /// in another row or outside the array.
        /// </summary>
        public byte DataAtPixel(int x, int y) {
            return _data[_width * y + x];
        }

        public void SetDataAtPixel(byte dt, int x, int y) {
            _data[_width * y + x] = dt;
        }

        /// <summary>
        /// Adds a signed amount and clamps to 0..255; for example 200 + 100 stores 255 and 20 - 50
        /// stores 0.
        /// </summary>
        public void AddDataAtPixel(int dt, int x, int y) {
            int origVal = DataAtPixel(x, y);
            origVal += dt;
            if (origVal < 0) origVal = 0;
            if (origVal > 255) origVal = 255;
            SetDataAtPixel((byte)origVal, x, y);
        }
        
        /// <summary>
        /// Setting the flag here stops the thread's next timeout from forcing a full refresh.
        /// </summary>
        public void AddRectToDirtyRegion(System.Drawing.Rectangle r) {
            lock (_outputThreadSyncObj) {
                _dirtyRegion.Union(r);
                _dirtyRegionHasData = true;
            }
        }

        public void FlushDirtyRegionToDevice() {
            lock (_outputThreadSyncObj) {
                // Early awake!
                System.Threading.Monitor.PulseAll(_outputThreadSyncObj);
            }
        }
    }
}
