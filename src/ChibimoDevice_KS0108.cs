/*
 * Encodes pixels for a 128x64 panel in 16x8 blocks. Each block is an address byte plus 16 column
 * bytes, and each pass ends with four 0x80 bytes. A pixel value below 128 sets its bit, and the
 * 16x8 minimum update size makes the descriptor mark whole blocks.
 */
namespace ctlwincs {
    class ChibimoDevice_KS0108 : ChibimoDevice {
        public ChibimoDevice_KS0108(System.IO.Ports.SerialPort outputPort) : base(outputPort) {
        }

        protected override void _InitializeDeviceParams() {
            base._InitializeDeviceParams();
            _devtype = DeviceType.LS027B4DH01;
            _width = 128;
            _height = 64;
        }

        protected override byte[] _GenerateWireDataForRectangle(System.Drawing.Rectangle rSrc) {
            // Size is 17 bytes per block plus 4 trailer bytes: a 32x8 rectangle gives 4 + 2*1*17 =
            // 38.
            byte[] wireData = new byte[4 + (rSrc.Width / 16)*(rSrc.Height/8)*17];
            int bufIndex = 0;

            for (int i = 0; i < rSrc.Height; i += 8) {
                // Example: the block at x 32, y 8 gets address 8 + 32/16 = 10.
                for (int j = 0; j < rSrc.Width; j += 16) {
                    // Address byte is row offset plus block column, counted from the panel's
                    // origin. It assumes the rectangle starts at a block boundary.
                    wireData[bufIndex++] = (byte)(rSrc.Y + i + (rSrc.X + j)/16);
                    for (int k = 0; k < 16; k++) {
                        int xx = rSrc.X + j + k;
                        byte genData = 0;
                        for (int l = 0; l < 8; l++) {
                            int yy = rSrc.Y + i + l;
                            // Shifting right before setting bit 7 leaves the block's top pixel in
                            // bit 0 and its bottom pixel in bit 7.
                            genData >>= 1;
                            genData |= (byte)((DataAtPixel(xx, yy) < 128) ? 0x80 : 0);
                        }

                        wireData[bufIndex++] = genData;
                    }
                }
            }

            wireData[bufIndex++] = 0x80;
            wireData[bufIndex++] = 0x80;
            wireData[bufIndex++] = 0x80;
            wireData[bufIndex++] = 0x80;

            return wireData;
        }

        public override int MinimumUpdateRegionWidth {
            get {
                return 16;
            }
        }

        public override int MinimumUpdateRegionHeight {
            get {
                return 8;
            }
        }

        public override string DeviceName {
            get {
                return "KS0108 (Chibimo1)";
            }
        }
    }
}
