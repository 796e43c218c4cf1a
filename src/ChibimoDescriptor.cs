/*
 * Captures one region of a display, compares it with the previous frame and passes changed blocks
 * to a color quantizer that writes into a device. Call setDevice before setSourceDisplayRect, then
 * setColorQuantizer and Activate. Each Process call grabs the region, scaling it when the sizes
 * differ, and draws the cursor over it. It then marks as dirty either each device-sized block
 * whose pixels changed or, every 5 seconds, the whole frame. The two device-sized bitmaps swap
 * roles as current and previous frame between calls, and the quantizer is flushed once whenever at
 * least one rectangle was sent.
 */
namespace ctlwincs {
    class ChibimoDescriptor {
        /// <summary>
        /// Last captured frame, kept for comparison; it and _currentBitmap trade places at the
        /// start of each Process pass, and setDevice sizes both to the device.
        /// </summary>
        private System.Drawing.Bitmap   _previousBitmap;
        private System.Drawing.Bitmap   _currentBitmap;
        /// <summary>
        /// Capture buffer as large as the source rectangle, used only when _needsResize is set; the
        /// frame is grabbed here at full size and then scaled down into _currentBitmap.
        /// </summary>
        private System.Drawing.Bitmap   _resizerBitmap;

        private string                  _portName;
        private int                     _sourceDisplayIndex;
        private System.Drawing.Rectangle _sourceDisplayRect;
        private ChibimoDevice            _device;
        private ColorQuantizer          _colorQuantizer;
        /// <summary>
        /// True when the device and the source rectangle differ in width or height;
        /// _UpdateNeedsResize recomputes it after either one changes.
        /// </summary>
        private bool                    _needsResize;

        private bool                    _isActive;
        
        /// <summary>
        /// Tick count of the last full-frame refresh; because it starts at zero, the first Process
        /// pass always sends the whole frame.
        /// </summary>
        private long                    _lastOverallRefreshTimestamp;

        private long                    _frameCount; // To be used only for debugging

        public ChibimoDescriptor(string portName) {
            _portName = portName;
            _isActive = false;

            _lastOverallRefreshTimestamp = 0l;
            _frameCount = 0l;
        }

        /// <summary>
        /// Draws the cursor in source-rectangle coordinates, so the target's origin must match the
        /// rectangle's top-left corner; this holds for the resizer bitmap and for an unscaled
        /// current bitmap.
        /// </summary>
        private void _Process_DrawCursor(ref System.Drawing.Bitmap target) {
            System.Drawing.Point cursorPosition = 
                System.Windows.Forms.Cursor.Position;
            DisplayDeviceMediator.DEVMODE devmode = 
                DisplayDeviceMediator.Instance.QueryDisplaySettingsForDeviceAtIndex(_sourceDisplayIndex);

            // Cursor.Position is in virtual-desktop coordinates, and subtracting the display's
            // dmPosition puts it in the same space as _sourceDisplayRect. Example: a display at x
            // 1920 and a cursor at (2020, 50) give (100, 50).
            cursorPosition.X -= devmode.dmPosition.x;
            cursorPosition.Y -= devmode.dmPosition.y;

            // Only the cursor point itself is tested, so a cursor just outside the rectangle is
            // not drawn even if its image would overlap it.
            if (_sourceDisplayRect.Contains(cursorPosition)) {
                int xh = 0; int yh = 0;
                System.Drawing.Bitmap cursorBMP = CursorMediator.CaptureCursorShape(
                                                        ref xh, 
                                                        ref yh);

                if (cursorBMP != null) {
                    System.Drawing.Graphics gTarget = System.Drawing.Graphics.FromImage(target);
                    // Offset by hotspot and rectangle origin: with rectangle (0,0,400,240), cursor
                    // at (100,50) and hotspot (5,3), the image is drawn at (95,47).
                    gTarget.DrawImageUnscaled(cursorBMP, cursorPosition.X - xh - _sourceDisplayRect.Left, cursorPosition.Y - yh - _sourceDisplayRect.Top);
                    // cursorBMP is CursorMediator's cached bitmap, so only the Graphics goes.
                    gTarget.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns false without capturing while inactive, unconfigured or while the device still
        /// holds unsent output, so frames are skipped rather than queued.
        /// </summary>
        public bool Process() {
            bool returnTrueIfSuccessful = false;
            if (!_isActive)
                return returnTrueIfSuccessful;
            if (_colorQuantizer == null)
                return returnTrueIfSuccessful;
            if (_device == null)
                return returnTrueIfSuccessful;
            if (_device.IsBusy)
                return returnTrueIfSuccessful;

            // Swap the current and previous
            System.Drawing.Bitmap tempBitmap = _previousBitmap;
            // After the swap, _previousBitmap holds the last captured frame for the comparison
            // below, and the older buffer is overwritten by the new capture.
            _previousBitmap = _currentBitmap;
            _currentBitmap = tempBitmap;

            // Scaled path: grab at source size, draw the cursor at full resolution, then shrink
            // into the device-sized buffer. The else branch copies straight into _currentBitmap
            // because the sizes match.
            if (_needsResize) {
                try {
                    var srcPoint = new System.Drawing.Point(
                                            _sourceDisplayRect.Left,
                                            _sourceDisplayRect.Top);
                    var targetRect = new System.Drawing.Rectangle(
                                            0, 
                                            0, 
                                            _resizerBitmap.Width, 
                                            _resizerBitmap.Height);

                    // SRCCOPY combined with CAPTUREBLT is the GDI raster operation for a plain
                    // copy that also takes in layered windows.
                    DisplayDeviceMediator.Instance.CopyScreenBitmapFromDeviceAtIndex(
                        _sourceDisplayIndex,
                        ref _resizerBitmap,
                        srcPoint,
                        targetRect,
                        DisplayDeviceMediator.TernaryRasterOperations.SRCCOPY | DisplayDeviceMediator.TernaryRasterOperations.CAPTUREBLT);

                    _Process_DrawCursor(ref _resizerBitmap);

                    var g = System.Drawing.Graphics.FromImage(_currentBitmap);
                    // DrawImage with a destination size scales the whole resizer bitmap to the
                    // device size, using the Graphics object's default interpolation.
                    g.DrawImage(
                        _resizerBitmap, 
                        0,
                        0,
                        _currentBitmap.Width,
                        _currentBitmap.Height);
                    g.Dispose();
                }
                catch (System.Exception ex) {
                    // A failed capture is only logged; the comparison below then runs on whatever
                    // the buffer already held.
                    System.Console.WriteLine(ex.ToString());
                }
            }
            else {
                try {
                    var srcPoint = new System.Drawing.Point(
                                            _sourceDisplayRect.Left,
                                            _sourceDisplayRect.Top);
                    var targetRect = new System.Drawing.Rectangle(
                                            0, 
                                            0, 
                                            _currentBitmap.Width, 
                                            _currentBitmap.Height);

                    DisplayDeviceMediator.Instance.CopyScreenBitmapFromDeviceAtIndex(
                        _sourceDisplayIndex, 
                        ref _currentBitmap, 
                        srcPoint,
                        targetRect,
                        DisplayDeviceMediator.TernaryRasterOperations.SRCCOPY | DisplayDeviceMediator.TernaryRasterOperations.CAPTUREBLT);

                    _Process_DrawCursor(ref _currentBitmap);

                    // _Process_DrawCursor draws the shape directly on the target 
                    // bitmap, so we don't have to explicitly render the cursor
                }
                catch (System.Exception ex) {
                    System.Console.WriteLine(ex.ToString());
                }
            }

            // Both bitmaps have the device size, so this one rectangle is valid for LockBits on
            // either.
            var bitmapSizeRect = new System.Drawing.Rectangle(
                        0, 
                        0, 
                        _currentBitmap.Width, 
                        _currentBitmap.Height);

            var dirtyRectsList = new System.Collections.Generic.List<System.Drawing.Rectangle>();

            _frameCount++;
            // DateTime ticks are 100 ns units, so the 5000 ms window is 50,000,000 ticks.
            var now = System.DateTime.Now.Ticks;
            // After 5000 ms the whole bitmap is marked dirty, whatever changed.
            if (_lastOverallRefreshTimestamp + 5000l * System.TimeSpan.TicksPerMillisecond < now) {
                // Device needs refresh
                dirtyRectsList.Add(bitmapSizeRect);
                _lastOverallRefreshTimestamp = now;
            }
            else {
                // Both buffers are locked as 32-bit pixels, so each pixel is four bytes and can be
                // compared as one Int32 at Scan0 + Stride*row + 4*column.
                var prevBMPData = _previousBitmap.LockBits(
                                    bitmapSizeRect, 
                                    System.Drawing.Imaging.ImageLockMode.ReadOnly, 
                                    System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                var currBMPData = _currentBitmap.LockBits(
                                    bitmapSizeRect, 
                                    System.Drawing.Imaging.ImageLockMode.ReadOnly, 
                                    System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                try {
                    // Blocks follow the device's minimum update size: 16x8 on the 128x64 panel
                    // gives 64 blocks, and full-width 400x1 rows on the 400x240 panel give 240
                    // blocks.
                    var updH = _device.MinimumUpdateRegionHeight;
                    var updW = _device.MinimumUpdateRegionWidth;

                    for (int y = 0; y < bitmapSizeRect.Height; y += updH) {
                        for (int x = 0; x < bitmapSizeRect.Width; x += updW) {
                            // Check for differences in these two RGB buffers
                            bool hasDifferences = false;
                            // The inner loops stop at the first differing pixel, and one
                            // difference marks the whole block dirty.
                            for (int dy = 0; dy < updH; dy++) {
                                for (int dx = 0; dx < updW; dx++) {
                                    if (System.Runtime.InteropServices.Marshal.ReadInt32(currBMPData.Scan0 + currBMPData.Stride*(y+dy) + 4*(x+dx)) != System.Runtime.InteropServices.Marshal.ReadInt32(prevBMPData.Scan0 + prevBMPData.Stride*(y+dy) + 4*(x+dx))) {
                                        hasDifferences = true;
                                        break;
                                    }
                                }
                                if (hasDifferences)
                                    break;
                            }

                            if (hasDifferences) {
                                dirtyRectsList.Add(new System.Drawing.Rectangle(x, y, updW, updH));
                            }
                        }
                    }
                }
                catch (System.Exception) {
                }
                finally {
                    // Do unlock on all error conditions
                    _currentBitmap.UnlockBits(currBMPData);
                    _previousBitmap.UnlockBits(prevBMPData);
                }
            }

            // The source point equals the rectangle's corner because _currentBitmap and the device
            // share one coordinate space.
            for (int i = 0; i < dirtyRectsList.Count; i++) {
                var rect = dirtyRectsList[i];
                var srcPoint = new System.Drawing.Point(rect.Left, rect.Top);
                _colorQuantizer.UpdatePixelsAtRectangle(
                    rect, 
                    _currentBitmap, 
                    srcPoint);
                returnTrueIfSuccessful = true;
            }

            // FlushUpdate runs once after all rectangles, so the quantizer finishes its work and
            // wakes the device's output thread a single time.
            if (returnTrueIfSuccessful)
                _colorQuantizer.FlushUpdate();

            return returnTrueIfSuccessful;
        }

        /// <summary>
        /// Stops the old device's output but does not start the new one; Activate does that. Both
        /// frame buffers are reallocated at the new device size.
        /// </summary>
        public void setDevice(ChibimoDevice dev) {
            // Close output port of old device
            if (_device != null)
                _device.OutputStop();

            // Set new device
            _device = dev;

            if (_previousBitmap != null) _previousBitmap.Dispose();
            if (_currentBitmap != null) _currentBitmap.Dispose();
            _previousBitmap = new System.Drawing.Bitmap(dev.Width, dev.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            _currentBitmap = new System.Drawing.Bitmap(dev.Width, dev.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            _UpdateNeedsResize();
        }

        /// <summary>
        /// Needs a device to be set first, because _UpdateNeedsResize reads _device.Width.
        /// </summary>
        public void setSourceDisplayRect(System.Drawing.Rectangle srcRect) {
            _sourceDisplayRect = srcRect;

            if (_resizerBitmap != null) _resizerBitmap.Dispose();
            _resizerBitmap = new System.Drawing.Bitmap(srcRect.Width, srcRect.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            _UpdateNeedsResize();
        }

        public void setColorQuantizer(ColorQuantizer quantz) {
            _colorQuantizer = quantz;
        }

        private void _UpdateNeedsResize() {
            // Example: a 400x240 device with a 400x240 rectangle copies directly, while an 800x480
            // rectangle sets the flag and is scaled by half.
            _needsResize = !(_device.Width == _sourceDisplayRect.Width && _device.Height == _sourceDisplayRect.Height);
        }

        /// <summary>
        /// Starts the device's output thread; Process does nothing until _isActive is set here.
        /// </summary>
        public void Activate() {
            if (_device != null)
                _device.OutputStart();
            _isActive = true;
        }

        public void Deactivate() {
            if (_device != null)
                _device.OutputStop();
            _isActive = false;
        }

        public string PortName {
            get {
                return _portName;
            }
        }

        /// <summary>
        /// Changing the index does not recompute _needsResize or the resizer bitmap; only setDevice
        /// and setSourceDisplayRect do.
        /// </summary>
        public int SourceDisplayIndex {
            get {
                return _sourceDisplayIndex;
            }
            set {
                _sourceDisplayIndex = value;
            }
        }

        public System.Drawing.Rectangle SourceDisplayRect {
            get {
                return _sourceDisplayRect;
            }
        }

        public ChibimoDevice Device {
            get {
                return _device;
            }
        }

        public ColorQuantizer ColorQuantizer {
            get {
                return _colorQuantizer;
            }
        }
    }
}
