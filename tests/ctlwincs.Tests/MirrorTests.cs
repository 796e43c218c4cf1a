using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using ctlwincs;
using Xunit;

namespace ctlwincs.Tests
{
    public class MirrorTests
    {
        // One Process of a new descriptor on the display's area, as the updater thread's first one after a port is chosen.
        static ChibimoDevice_LS027B4DH01 Mirror(int displayIndex, Rectangle area)
        {
            var dev = new ChibimoDevice_LS027B4DH01(new SerialPort("/dev/null-panel"));
            var cd = new ChibimoDescriptor("/dev/null-panel");
            cd.setDevice(dev);
            cd.setColorQuantizer(new ColorQuantizer_Binary(dev));
            cd.SourceDisplayIndex = displayIndex;
            cd.setSourceDisplayRect(area);
            cd.Activate();
            try
            {
                Assert.True(cd.Process());
            }
            finally
            {
                cd.Deactivate();
            }
            return dev;
        }

        static bool AnyDark(ChibimoDevice dev, Rectangle area)
        {
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                    if (dev.DataAtPixel(x, y) < 128)
                        return true;
            return false;
        }

        [Fact]
        public void ProcessMirrorsTheScreenScaledWithThePointer()
        {
            // A white 800x480 window at the screen's origin with a black 160x80 block at 200, 100 and a black 40x40
            // block at 552, 40, inside the right monitor once the screen is split.
            var screen = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                                    Location = Point.Empty, Size = new Size(800, 480), BackColor = Color.White };
            screen.Controls.Add(new Panel { Location = new Point(200, 100), Size = new Size(160, 80), BackColor = Color.Black });
            screen.Controls.Add(new Panel { Location = new Point(552, 40), Size = new Size(40, 40), BackColor = Color.Black });
            screen.Show();
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            ChibimoDevice_LS027B4DH01 dev, right;
            try
            {
                System.Diagnostics.Process.Start("xdotool", "mousemove 600 400").WaitForExit();
                dev = Mirror(0, new Rectangle(0, 0, 800, 480));

                // The right monitor, panel-sized at its origin 512, 0, with the pointer at 200, 150 on it.
                FormTests.SplitScreen(true);
                System.Diagnostics.Process.Start("xdotool", "mousemove 712 150").WaitForExit();
                right = Mirror(1, new Rectangle(0, 0, 400, 240));
            }
            finally
            {
                FormTests.SplitScreen(false);
                screen.Dispose();
            }

            Assert.True(dev.DataAtPixel(140, 70) < 128, "the black block, halved");
            Assert.True(dev.DataAtPixel(101, 51) < 128 && dev.DataAtPixel(178, 88) < 128);
            Assert.True(dev.DataAtPixel(98, 48) >= 128 && dev.DataAtPixel(182, 92) >= 128 && dev.DataAtPixel(20, 20) >= 128);
            // The pointer at 600, 400 on the screen is drawn into the white area at 300, 200.
            Assert.True(AnyDark(dev, new Rectangle(296, 196, 12, 12)), "pointer drawn");

            Assert.True(right.DataAtPixel(41, 41) < 128 && right.DataAtPixel(78, 78) < 128, "the small block, 1:1");
            Assert.True(right.DataAtPixel(38, 38) >= 128 && right.DataAtPixel(82, 82) >= 128 && right.DataAtPixel(150, 20) >= 128);
            Assert.True(AnyDark(right, new Rectangle(196, 146, 12, 12)), "pointer drawn relative to the monitor");
        }
    }
}
