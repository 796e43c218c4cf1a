using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ctlwincs.Tests
{
    // A pseudo-terminal: the program opens its slave side as a serial port, the test reads the master side.
    sealed class Pty : IDisposable
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int symlink(string target, string path);
        [DllImport("libc")] static extern int unlink(string path);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        private readonly int _master, _slave;
        public readonly string SlavePath;
        private string _link;

        public Pty()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            grantpt(_master);
            unlockpt(_master);
            SlavePath = Marshal.PtrToStringAnsi(ptsname(_master));
            // Held open so that reading the master side waits rather than failing while the port is closed.
            _slave = open(SlavePath, O_RDWR | O_NOCTTY);
        }

        // Lists the pty among the serial ports, as a USB serial port would be.
        public void LinkAs(string path)
        {
            _link = path;
            unlink(path);
            symlink(SlavePath, path);
        }

        // The first count bytes that arrive within the timeout.
        public byte[] Read(int count, int timeoutMs)
        {
            var data = new System.IO.MemoryStream();
            Task.Run(() =>
            {
                var buf = new byte[4096];
                while (true)
                {
                    int n = (int)read(_master, buf, (IntPtr)buf.Length);
                    if (n <= 0) break;
                    lock (data) data.Write(buf, 0, n);
                    if (data.Length >= count) break;
                }
            }).Wait(timeoutMs);
            lock (data)
            {
                var bytes = data.ToArray();
                Array.Resize(ref bytes, Math.Min(bytes.Length, count));
                return bytes;
            }
        }

        public void Dispose()
        {
            if (_link != null) unlink(_link);
            close(_slave);
            close(_master);
        }
    }
}
