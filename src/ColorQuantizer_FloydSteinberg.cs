/*
 * Dithers the device image to two levels with Floyd-Steinberg error diffusion. Each rectangle
 * update stores contrast-stretched brightness in a full-frame buffer and records the rectangle.
 * FlushUpdate then dithers the whole frame and writes only the recorded rectangles to the device,
 * as 16 for dark or 240 for light. Pixels outside those rectangles keep their last stored values,
 * so they still feed error into the dithering.
 */
namespace ctlwincs {
    class ColorQuantizer_FloydSteinberg : ColorQuantizer {
        private int _width, _height;
        /// <summary>
        /// Brightness per device pixel, row-major, in 0..65280; values persist across flushes and
        /// start at zero.
        /// </summary>
        private int[] _pixelBuffer;
        /// <summary>
        /// Working copy rebuilt from _pixelBuffer on every flush, so error never carries over from
        /// one flush to the next.
        /// </summary>
        private int[] _ditheredBuffer;

        /// <summary>
        /// Rectangles received since the last flush; repeats or overlaps only rewrite the same
        /// pixels.
        /// </summary>
        private System.Collections.Generic.List<System.Drawing.Rectangle> _dirtyRectsList;

        public ColorQuantizer_FloydSteinberg(ChibimoDevice cdev)  : base(cdev) {
            _pixelBuffer = new int[cdev.Width * cdev.Height];
            _ditheredBuffer = new int[cdev.Width * cdev.Height];

            _width = cdev.Width;
            _height = cdev.Height;

            _dirtyRectsList = new System.Collections.Generic.List<System.Drawing.Rectangle>();
        }

        /// <summary>
        /// Runs from the base constructor before this class's constructor body, so it must not
        /// touch the buffers.
        /// </summary>
        protected override void _InitializeParams() {
            base._InitializeParams();
            _quantizerType = QuantizerType.FloydSteinberg;
        }

        protected override void _DoUpdatePixelsAtRectangle(System.Drawing.Rectangle dstRect, System.Drawing.Bitmap srcbmp, System.Drawing.Point srcPoint) {
            var srcRect = new System.Drawing.Rectangle(
                                        srcPoint.X,
                                        srcPoint.Y, 
                                        dstRect.Width, 
                                        dstRect.Height);
            var rSrcData = srcbmp.LockBits(
                                        srcRect, 
                                        System.Drawing.Imaging.ImageLockMode.ReadOnly, 
                                        System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try {
                byte[] scanBuf = new byte[rSrcData.Stride];
                for (int j = 0; j < srcRect.Height; j++) {
                    System.Runtime.InteropServices.Marshal.Copy(
                        rSrcData.Scan0 + rSrcData.Stride * j, 
                        scanBuf, 
                        0, 
                        rSrcData.Stride);

                    for (int i = 0; i < srcRect.Width; i++) {
                        // Quantize to FloydSteinberg
                        int pixelBrightness = 0;
                        pixelBrightness += scanBuf[i * 4 + 2] * 66;
                        pixelBrightness += scanBuf[i * 4 + 1] * 129;
                        pixelBrightness += scanBuf[i * 4 + 0] * 25;


                        // center around zero
                        pixelBrightness -= 32768;
                        // stretch
                        pixelBrightness = (int)(pixelBrightness * 1.25);
                        // return
                        pixelBrightness += 32768;

                        // The cap 65280 is 255 << 8, the top of the 8-bit scale shifted up by 8.
                        if (pixelBrightness > 65280)
                            pixelBrightness = 65280;

                        if (pixelBrightness < 0)
                            pixelBrightness = 0;

                        _pixelBuffer[_width * (dstRect.Top + j) + dstRect.Left + i] =
                            pixelBrightness;
                    }
                }

                _dirtyRectsList.Add(dstRect);
            }
            finally {
                srcbmp.UnlockBits(rSrcData);
            }
        }

        protected override void _DoFlushUpdate() {
            // Copy pixelbuffer to ditheredbuffer
            for (int j = 0; j < _height; j++) {
                for (int i = 0; i < _width; i++) {
                    _ditheredBuffer[_width * j + i] =
                        _pixelBuffer[_width * j + i];
                }
            }

            // Do the dithering thing

            for (int j = 0; j < _height; j++) {
                for (int i = 0; i < _width; i++) {
                    int origVal = _ditheredBuffer[_width * j + i];
                    // The threshold is mid-scale 32768, and the targets are 16 << 8 = 4096 and 240
                    // << 8 = 61440. Example: 27008 becomes 4096 with an error of 22912.
                    int newVal = ((origVal < 32768) ? 16 : 240) << 8;
                    int errorVal = origVal - newVal;
                    
                    _ditheredBuffer[_width * j + i] = newVal;
                    if (i < _width - 1) {
                        // Error is spread 7/16 to the right, 3/16 down-left, 5/16 down and 1/16
                        // down-right, each with truncating integer division, and neighbours past
                        // the edges are skipped. With an error of 22912 the right neighbour gains
                        // 10024.
                        _AddToDitheredBuffer(i + 1, j, errorVal * 7 / 16);
                    }

                    if (j < _height - 1) {
                        int tmpj = j + 1;
                        if (i > 0) {
                            _AddToDitheredBuffer(i - 1, tmpj, errorVal * 3/ 16);
                        }
                        _AddToDitheredBuffer(i, tmpj, errorVal * 5/ 16);
                        if (i < _width - 1) {
                            _AddToDitheredBuffer(i + 1, tmpj, errorVal * 1/ 16);
                        }
                    }
                }
            }

            // Update the device only for dirty rects
            foreach (var rect in _dirtyRectsList) {
                // Values here are already 4096 or 61440, so this comparison only maps them to the
                // device bytes 16 and 240.
                for (int j = rect.Top; j < (rect.Top + rect.Height); j++) {
                    for (int i = rect.Left; i < (rect.Left + rect.Width); i++) {
                        _chibimoDev.SetDataAtPixel(
                            (byte)(_ditheredBuffer[_width * j + i] < 32768 ? 16 : 240),
                            i,
                            j);
                    }
                }
            }

            // Clear the dirty rects
            _dirtyRectsList.Clear();
        }

        public override string QuantizerString {
            get {
                return base.QuantizerString;
            }
        }

        /// <summary>
        /// Clamps to 0..65280 after each addition, so accumulated error cannot push a pixel past
        /// either end of the scale.
        /// </summary>
        private void _AddToDitheredBuffer(int x, int y, int val) {
            int newVal = _ditheredBuffer[_width * y + x];
            newVal += val;
            if (newVal < 0)     newVal = 0;
            if (newVal > 65280) newVal = 65280;
            _ditheredBuffer[_width * y + x] = newVal;
        }
    }
}
