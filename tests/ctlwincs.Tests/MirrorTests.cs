using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using ctlwincs;
using Xunit;

namespace ctlwincs.Tests
{
    public class MirrorTests
    {
        [Fact]
        public void ProcessMirrorsTheScreenScaledWithThePointer()
        {
            // A white 800x480 window at the screen's origin with a black 160x80 block at 200, 100.
            var screen = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                                    Location = Point.Empty, Size = new Size(800, 480), BackColor = Color.White };
            screen.Controls.Add(new Panel { Location = new Point(200, 100), Size = new Size(160, 80), BackColor = Color.Black });
            screen.Show();
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            System.Diagnostics.Process.Start("xdotool", "mousemove 600 400").WaitForExit();

            var dev = new ChibimoDevice_LS027B4DH01(new SerialPort("/dev/null-panel"));
            var cd = new ChibimoDescriptor("/dev/null-panel");
            cd.setDevice(dev);
            cd.setColorQuantizer(new ColorQuantizer_Binary(dev));
            cd.SourceDisplayIndex = 0;
            cd.setSourceDisplayRect(new Rectangle(0, 0, 800, 480));
            cd.Activate();
            try
            {
                Assert.True(cd.Process());
            }
            finally
            {
                cd.Deactivate();
                screen.Dispose();
            }

            Assert.True(dev.DataAtPixel(140, 70) < 128, "the black block, halved");
            Assert.True(dev.DataAtPixel(101, 51) < 128 && dev.DataAtPixel(178, 88) < 128);
            Assert.True(dev.DataAtPixel(98, 48) >= 128 && dev.DataAtPixel(182, 92) >= 128 && dev.DataAtPixel(20, 20) >= 128);

            // The pointer at 600, 400 on the screen is drawn into the white area at 300, 200.
            bool pointer = false;
            for (int y = 196; y < 208; y++)
                for (int x = 296; x < 308; x++)
                    pointer |= dev.DataAtPixel(x, y) < 128;
            Assert.True(pointer, "pointer drawn");
        }
    }
}
