/*
 * Tests the panel's pixel buffer and its wire formats. The quantizers turn bitmap colours into
 * per-pixel values held by a device, and each device packs whole lines or blocks into wire bytes.
 * With a Pty as the port, the tests check the bytes sent after FlushUpdate and how OutputStart and
 * OutputStop behave, including with a blocked write.
 */
using System.Drawing;
using System.IO.Ports;
using ctlwincs;
using Xunit;

namespace ctlwincs.Tests
{
    public class QuantizerAndDeviceTests
    {
        // The quantizers mark dirty regions under the lock that OutputStart creates.
        private static ChibimoDevice_LS027B4DH01 StoppedDevice()
        {
            var dev = new ChibimoDevice_LS027B4DH01(new SerialPort("/dev/null-panel"));
            Assert.True(dev.OutputStart());
            Assert.True(dev.OutputStop());
            return dev;
        }

        [Fact]
        public void BinaryQuantizerSplitsLightAndDarkByLuma()
        {
            var dev = StoppedDevice();
            Color[] colors = { Color.White, Color.Black, Color.FromArgb(0, 255, 0), Color.FromArgb(255, 0, 0),
                               Color.FromArgb(0, 0, 255), Color.FromArgb(149, 149, 149), Color.FromArgb(148, 148, 148) };
            // Green counts as light while red and blue count as dark, and greys 149 and 148 fall
            // on opposite sides of the cut.
            bool[] light = { true, false, true, false, false, true, false };
            var bmp = new Bitmap(colors.Length, 1, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            for (int i = 0; i < colors.Length; i++)
                bmp.SetPixel(i, 0, colors[i]);

            var q = new ColorQuantizer_Binary(dev);
            // The bitmap's 0,0 lands on panel pixel 3,7, so colour i is read back at 3+i,7.
            q.UpdatePixelsAtRectangle(new Rectangle(3, 7, colors.Length, 1), bmp, new Point(0, 0));

            // White is stored as 219, and the test treats any value of 128 or more as light.
            Assert.Equal(219, dev.DataAtPixel(3, 7));
            for (int i = 0; i < colors.Length; i++)
                Assert.True(light[i] == (dev.DataAtPixel(3 + i, 7) >= 128), colors[i].ToString());
        }

        [Fact]
        public void FloydSteinbergDithersFlatGreyIntoBothLevels()
        {
            var dev = StoppedDevice();
            var bmp = new Bitmap(dev.Width, dev.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(bmp))
                g.Clear(Color.FromArgb(149, 149, 149));

            var q = new ColorQuantizer_FloydSteinberg(dev);
            q.UpdatePixelsAtRectangle(new Rectangle(0, 0, dev.Width, dev.Height), bmp, new Point(0, 0));
            q.FlushUpdate();

            int lightCount = 0;
            for (int y = 0; y < dev.Height; y++)
                for (int x = 0; x < dev.Width; x++)
                {
                    byte v = dev.DataAtPixel(x, y);
                    // A flat grey must come out only as the levels 16 and 240, and the light share
                    // must fall between 45 and 55 percent of the panel.
                    Assert.True(v == 16 || v == 240, "level " + v);
                    if (v == 240) lightCount++;
                }
            Assert.InRange(lightCount, dev.Width * dev.Height * 45 / 100, dev.Width * dev.Height * 55 / 100);
        }

        [Fact]
        public void LS027B4DH01LineDataOfARectangle()
        {
            var dev = new ChibimoDevice_LS027B4DH01(new SerialPort("/dev/null-panel"));
            // SetDataAtPixel takes the value first, then x and y. Values 240 and 200 on row 5 are
            // light, 127 is not, and 128 in the last column of row 6 is light.
            dev.SetDataAtPixel(240, 0, 5);
            dev.SetDataAtPixel(200, 9, 5);
            dev.SetDataAtPixel(127, 10, 5);
            dev.SetDataAtPixel(128, 399, 6);

            var generate = typeof(ChibimoDevice_LS027B4DH01).GetMethod("_GenerateWireDataForRectangle",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // The rectangle is only 8 wide, yet rows 5 and 6 are sent whole. Each row is a 58-byte
            // record: two 0x80 bytes, the row plus one, 50 data bytes holding 8 pixels each with
            // the leftmost in bit 0, and five zero bytes.
            var wire = (byte[])generate.Invoke(dev, new object[] { new Rectangle(40, 5, 8, 2) });

            var expected = new byte[2 * 58];
            expected[0] = 0x80; expected[1] = 0x80; expected[2] = 6;
            // x 0 sets bit 0 of data byte 0 and x 9 sets bit 1 of data byte 1; x 10, holding 127,
            // stays clear.
            expected[3] = 0x01; expected[4] = 0x02;
            expected[58] = 0x80; expected[59] = 0x80; expected[60] = 7;
            // x 399 is bit 7 of data byte 49.
            expected[58 + 3 + 49] = 0x80;
            Assert.Equal(expected, wire);
        }

        [Fact]
        public void KS0108BlockDataOfARectangle()
        {
            var dev = new ChibimoDevice_KS0108(new SerialPort("/dev/null-panel"));
            for (int y = 0; y < dev.Height; y++)
                for (int x = 0; x < dev.Width; x++)
                    dev.SetDataAtPixel(255, x, y);
            dev.SetDataAtPixel(0, 32, 16);
            dev.SetDataAtPixel(0, 47, 23);

            // The block at column 2 of row 2 of the 8x8 blocks: address 2*8+2, its top row in bit 0 of each column byte.
            var wire = (byte[])Private.Call(dev, "_GenerateWireDataForRectangle", new Rectangle(32, 16, 16, 8));
            var expected = new byte[17 + 4];
            expected[0] = 18;
            // Here a set bit marks a dark pixel. 32,16 is the block's first column and top row;
            // 47,23 is its 16th column and bottom row.
            expected[1] = 0x01; expected[16] = 0x80;
            // Four 0x80 bytes close the block's record.
            expected[17] = expected[18] = expected[19] = expected[20] = 0x80;
            Assert.Equal(expected, wire);
        }

        [Fact]
        public void ChangedLinesReachThePortAsLineData()
        {
            using (var pty = new Pty())
            {
                var port = new SerialPort(pty.SlavePath);
                var dev = new ChibimoDevice_LS027B4DH01(port);
                // The baud rate is set before OutputStart and still reads 1000000 after data has
                // gone out.
                dev.SetBaudRate(1000000);
                Assert.True(dev.OutputStart());
                try
                {
                    // Line 10 (0x0A on the wire): light left half; line 11: light, dark, light, ... from the left.
                    var bmp = new Bitmap(400, 2, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    for (int x = 0; x < 400; x++)
                    {
                        bmp.SetPixel(x, 0, x < 200 ? Color.White : Color.Black);
                        bmp.SetPixel(x, 1, x % 2 == 0 ? Color.White : Color.Black);
                    }
                    var q = new ColorQuantizer_Binary(dev);
                    // Panel rows 9 and 10 go out as wire line numbers 10 and 11.
                    q.UpdatePixelsAtRectangle(new Rectangle(0, 9, 400, 2), bmp, new Point(0, 0));
                    q.FlushUpdate();

                    var expected = new byte[2 * 58];
                    expected[0] = 0x80; expected[1] = 0x80; expected[2] = 10;
                    expected[58] = 0x80; expected[59] = 0x80; expected[60] = 11;
                    for (int i = 0; i < 50; i++)
                    {
                        // 200 light pixels fill the first 25 bytes; light and dark alternating
                        // from x 0 gives 0x55 because the leftmost pixel is bit 0.
                        expected[3 + i] = (byte)(i < 25 ? 0xFF : 0x00);
                        expected[61 + i] = 0x55;
                    }
                    Assert.Equal(expected, pty.Read(expected.Length, 3000));
                    Assert.Equal(1000000, port.BaudRate);
                }
                finally
                {
                    dev.OutputStop();
                }
            }
        }

        [Fact]
        public void StoppingABlockedWriteClosesThePortAndAllowsANewStart()
        {
            using (var pty = new Pty())
            {
                var port = new SerialPort(pty.SlavePath);
                var dev = new ChibimoDevice_LS027B4DH01(port);
                var bmp = new Bitmap(400, 240, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                var q = new ColorQuantizer_Binary(dev);
                Assert.True(dev.OutputStart());
                // Nothing reads the pty yet, so whole panels of line data fill it until a write blocks.
                for (int i = 0; i < 10; i++)
                {
                    q.UpdatePixelsAtRectangle(new Rectangle(0, 0, 400, 240), bmp, new Point(0, 0));
                    q.FlushUpdate();
                    System.Threading.Thread.Sleep(100);
                }
                // With a write blocked, OutputStop returns false but still leaves the port closed.
                Assert.False(dev.OutputStop());
                Assert.False(port.IsOpen);

                // Reading lets the blocked write end, and the new start's thread sends the whole panel every 2 s.
                Assert.True(dev.OutputStart());
                try
                {
                    // Two whole panels, 2 x 240 x 58 bytes, must arrive within 6 s.
                    Assert.Equal(2 * 240 * 58, pty.Read(2 * 240 * 58, 6000).Length);
                }
                finally
                {
                    dev.OutputStop();
                }
            }
        }
    }
}
