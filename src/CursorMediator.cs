using System;

namespace ctlwincs {
    /// <summary>
    /// Gets the current pointer's image and hotspot and caches the last result per cursor handle.
    /// </summary>
    class CursorMediator 
    {
        public struct POINT
        {
            public int x;
            public int y;
        }


        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct ICONINFO
        {
            public bool fIcon;         // Specifies whether this structure defines an icon or a cursor
            public Int32 xHotspot;     // Specifies the x-coordinate of a cursor's hot spot
            public Int32 yHotspot;     // Specifies the y-coordinate of the cursor's hot spot
            public IntPtr hbmMask;     // (HBITMAP) Specifies the icon bitmask bitmap
            public IntPtr hbmColor;    // (HBITMAP) Specifies the icon color bitmap
        }


        public struct CURSORINFO
        {
            public Int32 cbSize;        // Specifies the size, in bytes, of the structure. 
            public Int32 flags;         // Specifies the cursor state
            public IntPtr hCursor;          // Handle to the cursor. 
            public POINT ptScreenPos;       // A POINT structure that receives the screen coordinates of the cursor. 
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool GetCursorInfo(out CURSORINFO pci);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern IntPtr CopyIcon(IntPtr hIcon);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", SetLastError = true)]
        static extern IntPtr SelectObject(
            [System.Runtime.InteropServices.In] IntPtr hdc,
            [System.Runtime.InteropServices.In] IntPtr hgdiobj
        );

        const Int32 CURSOR_SHOWING = 0x00000001;

        public static System.Drawing.Bitmap CaptureCursorShape(ref int x, ref int y) {
            CURSORINFO pci;
            pci = new CURSORINFO();
            pci.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(pci);

            if (!GetCursorInfo(out pci))
                return null;
            
            // Exact comparison: any other flag combination counts as not showing and draws no
            // pointer.
            if (pci.flags != CURSOR_SHOWING)
                return null;

            // Same handle as last time: return the cached bitmap and hotspot without converting
            // again.
            if (pci.hCursor == _s_lastHCursor) {
                x = _s_lastXHotspot;
                y = _s_lastYHotspot;
                return _s_lastBitmap;
            }
            
            // Copy icon so we can obtain x/y
            IntPtr iptrIcon = CopyIcon(pci.hCursor);
            if (iptrIcon == IntPtr.Zero)
                return null;

            ICONINFO iconInfo;
            if (!GetIconInfo(iptrIcon, out iconInfo)) {
                DestroyIcon(iptrIcon);
                return null;
            }

            x = iconInfo.xHotspot;
            y = iconInfo.yHotspot;

            using (var bmpMask = System.Drawing.Image.FromHbitmap(iconInfo.hbmMask)) {
                // FromHbitmap made a copy, so both bitmaps that GetIconInfo created go now.
                DeleteObject(iconInfo.hbmMask);
                DeleteObject(iconInfo.hbmColor);

                // A mask twice as tall as it is wide marks a monochrome cursor: AND mask on top,
                // XOR mask below, with no colour bitmap.
                if (bmpMask.Height == bmpMask.Width * 2) {
                    var bmpMono = new System.Drawing.Bitmap(bmpMask.Width, bmpMask.Width);

                    var gDesktop = System.Drawing.Graphics.FromHwnd(DisplayDeviceMediator.GetDesktopWindow());
                    var hDesktop = gDesktop.GetHdc();
                    var hMemDC = DisplayDeviceMediator.CreateCompatibleDC(hDesktop);
                    var hOldBmp = SelectObject(hMemDC, bmpMask.GetHbitmap());

                    using (var gMono = System.Drawing.Graphics.FromImage(bmpMono)) {
                        var hMonoDC = gMono.GetHdc();
                        // Copies the lower half, then XORs in the upper half, combining both masks
                        // into one image as large as the cursor.
                        DisplayDeviceMediator.BitBlt(hMonoDC, 0, 0, bmpMask.Width, bmpMask.Width, hMemDC, 0, bmpMask.Width, DisplayDeviceMediator.TernaryRasterOperations.SRCCOPY);
                        DisplayDeviceMediator.BitBlt(hMonoDC, 0, 0, bmpMask.Width, bmpMask.Width, hMemDC, 0, 0, DisplayDeviceMediator.TernaryRasterOperations.SRCINVERT);
                        gMono.ReleaseHdc(hMonoDC);
                    }

                    var hNewBmp = SelectObject(hMemDC, hOldBmp);
                    DeleteObject(hNewBmp);
                    DisplayDeviceMediator.DeleteDC(hMemDC);

                    gDesktop.ReleaseHdc(hDesktop);
                    gDesktop.Dispose();
                    DestroyIcon(iptrIcon);

                    // White becomes transparent so only the dark pointer pixels land on the
                    // capture.
                    bmpMono.MakeTransparent(System.Drawing.Color.White);
                    _s_lastBitmap = bmpMono;
                    _s_lastHCursor = pci.hCursor;
                    _s_lastXHotspot = x;
                    _s_lastYHotspot = y;
                    return bmpMono;
                }
            }

            // Colour cursor: the icon converts straight to a bitmap with alpha.
            var cursor = System.Drawing.Icon.FromHandle(iptrIcon);
            var bmp = cursor.ToBitmap();
            DestroyIcon(iptrIcon);
            _s_lastBitmap = bmp;
            _s_lastHCursor = pci.hCursor;
            _s_lastXHotspot = x;
            _s_lastYHotspot = y;
            return bmp;
        }

        private static IntPtr _s_lastHCursor = IntPtr.Zero;
        private static System.Drawing.Bitmap _s_lastBitmap = null;
        private static int _s_lastXHotspot = 0;
        private static int _s_lastYHotspot = 0;
    }
}
