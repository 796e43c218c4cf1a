/*
 * Encodes pixels for a 400x240 panel one full line at a time. Each line is two 0x80 bytes, a
 * 1-based line number, 50 data bytes and five zero bytes, and values of 128 and above set their
 * bit. The minimum update width equals the panel width, so the descriptor compares whole rows.
 */
namespace ctlwincs {
    class ChibimoDevice_LS027B4DH01 : ChibimoDevice {
        public ChibimoDevice_LS027B4DH01(System.IO.Ports.SerialPort outputPort) : base(outputPort) {
        }

        protected override void _InitializeDeviceParams() {
            base._InitializeDeviceParams();
            _devtype = DeviceType.LS027B4DH01;
            _width = 400;
            _height = 240;
        }

        protected override byte[] _GenerateWireDataForRectangle(System.Drawing.Rectangle rSrc) {
            // Each line takes 58 bytes (3 header, 50 data, 5 trailer). The rectangle's X and width
            // are ignored, so the full line is always sent.
            byte[] wireData = new byte[(8+_width/8) * rSrc.Height];
            int bufIndex = 0;

            for (int i = 0; i < rSrc.Height; i++) {
                int yy = rSrc.Y + i;

                wireData[bufIndex++] = 0x80;
                wireData[bufIndex++] = 0x80;
                wireData[bufIndex++] = (byte)(yy + 1);


                for (int j = 0; j < _width / 8; j++) {
                    byte genData = 0;
                    for (int k = 0; k < 8; k++) {
                        int xx = j*8 + k;
                        // After the shifts, the leftmost of each group of 8 pixels ends up in bit
                        // 0.
                        genData >>= 1;
                        genData |= (byte)((DataAtPixel(xx, yy) < 128) ? 0x00 : 0x80);
                    }

                    wireData[bufIndex++] = genData;
                }

                wireData[bufIndex++] = 0;
                wireData[bufIndex++] = 0;
                wireData[bufIndex++] = 0;
                wireData[bufIndex++] = 0;
                wireData[bufIndex++] = 0;
            }

            return wireData;
        }

        public override int MinimumUpdateRegionWidth {
            get {
                return _width;
            }
        }

        public override int MinimumUpdateRegionHeight {
            get {
                return 1;
            }
        }

        public override string DeviceName {
            get {
                return "LS027B4DH01 (Chibimo3)";
            }
        }
    }
}
