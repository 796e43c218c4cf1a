/*
 * Converts each pixel straight to a brightness byte with no dithering, writing the device buffer
 * immediately for each rectangle and adding no flush step.
 */
namespace ctlwincs {
    class ColorQuantizer_Binary : ColorQuantizer {
        public ColorQuantizer_Binary(ChibimoDevice cdev) : base(cdev) {
        }

        protected override void _InitializeParams() {
            base._InitializeParams();
            _quantizerType = QuantizerType.Binary;
        }

        protected override void _DoUpdatePixelsAtRectangle(System.Drawing.Rectangle dstRect, System.Drawing.Bitmap srcbmp, System.Drawing.Point srcPoint) {
            var srcRect = new System.Drawing.Rectangle(
                                        srcPoint.X, 
                                        srcPoint.Y, 
                                        dstRect.Width, 
                                        dstRect.Height);
            // srcRect must lie inside srcbmp; UpdatePixelsAtRectangle clips only the destination
            // to the device.
            var rSrcData = srcbmp.LockBits(
                                        srcRect, 
                                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                        System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try {
                // Format32bppRgb stores each pixel's bytes as blue, green, red, unused, so index 2
                // is red and index 0 is blue.
                byte[] scanBuf = new byte[rSrcData.Stride];
                for (int j = 0; j < srcRect.Height; j++) {
                    System.Runtime.InteropServices.Marshal.Copy(
                        rSrcData.Scan0 + rSrcData.Stride * j, 
                        scanBuf, 
                        0, 
                        rSrcData.Stride);

                    for (int i = 0; i < srcRect.Width; i++) {
                        // Quantize to binary
                        int pixelBrightness = 0;
                        // The weights 66, 129 and 25 sum to 220, so after the shift by 8 the value
                        // runs from 0 to 219. White gives 219, and mid-gray 128 gives 28160 >> 8 =
                        // 110, which falls below 128.
                        pixelBrightness += scanBuf[i * 4 + 2] * 66;
                        pixelBrightness += scanBuf[i * 4 + 1] * 129;
                        pixelBrightness += scanBuf[i * 4 + 0] * 25;

                        // No threshold is applied - ChibimoDevice uses a
                        // value >= 128 (pseudocolor) as a white pixel

                        _chibimoDev.SetDataAtPixel(
                            (byte)(pixelBrightness >> 8),
                            dstRect.Left + i,
                            dstRect.Top + j);
                    }
                }
            }
            finally {
                srcbmp.UnlockBits(rSrcData);
            }
        }

        public override string QuantizerString {
            get {
                return base.QuantizerString;
            }
        }
    }
}
