/*
 * Wraps the user32 and gdi32 display calls behind one shared instance and addresses each display
 * by its enumeration index. Count, DisplayDeviceAtIndex and QueryDisplaySettingsForDeviceAtIndex
 * each enumerate afresh, so an index only holds until the set of devices changes. A copy first
 * looks up the display's current mode to learn where it sits on the desktop. It then reads from
 * the desktop window's device context at that position into a bitmap.
 */
using System;

namespace ctlwincs {
    /// <summary>
    /// Lists the display devices, reads their current settings and copies their contents into
    /// bitmaps through the Win32 display calls.
    /// </summary>
    class DisplayDeviceMediator 
    {
        /// <summary>
        /// Only one bit is named; because this is a [Flags] enum, any other bits the system sets in
        /// StateFlags are kept as unnamed values.
        /// </summary>
        [Flags]
        public enum DisplayDeviceStateFlags : int
        {
            AttachedToDesktop = 0x1,
        }

        /// <summary>
        /// These codes are passed unchanged as BitBlt's last argument; the overload without a rop
        /// uses SRCCOPY.
        /// </summary>
        public enum TernaryRasterOperations : uint
        {
            SRCCOPY = 0x00CC0020,
            SRCINVERT = 0x00660046,
            CAPTUREBLT = 0x40000000,
        }

        /// <summary>
        /// Sequential Unicode layout with fixed-length inline strings, so the marshalled size is
        /// what EnumDisplayDevices expects; callers store that size in cb before each call.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct DISPLAY_DEVICE
        {
            public Int32 cb;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public DisplayDeviceStateFlags StateFlags;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        public struct POINTL
        {
            public Int32 x;
            public Int32 y;
        }

        // DEVMODEW with the display branch of its union.
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct DEVMODE
        {
            /// <summary>
            /// Field order and sizes follow the native structure, so Marshal.SizeOf yields the
            /// value written into dmSize; moving or resizing a field shifts every offset that
            /// EnumDisplaySettings fills in.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public Int16 dmSpecVersion;
            public Int16 dmDriverVersion;
            public Int16 dmSize;
            public Int16 dmDriverExtra;
            public Int32 dmFields;
            public POINTL dmPosition;
            public Int32 dmDisplayOrientation;
            public Int32 dmDisplayFixedOutput;
            public Int16 dmColor;
            public Int16 dmDuplex;
            public Int16 dmYResolution;
            public Int16 dmTTOption;
            public Int16 dmCollate;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public Int16 dmLogPixels;
            public Int32 dmBitsPerPel;
            public Int32 dmPelsWidth;
            public Int32 dmPelsHeight;
            public Int32 dmDisplayFlags;
            public Int32 dmDisplayFrequency;
            public Int32 dmICMMethod;
            public Int32 dmICMIntent;
            public Int32 dmMediaType;
            public Int32 dmDitherType;
            public Int32 dmReserved1;
            public Int32 dmReserved2;
            public Int32 dmPanningWidth;
            public Int32 dmPanningHeight;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool EnumDisplayDevices(string lpDevice, UInt32 iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, UInt32 dwFlags);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string deviceName, Int32 modeNum, ref DEVMODE devMode);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern IntPtr GetDesktopWindow();

        [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern bool DeleteDC(IntPtr hdc);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern bool BitBlt(IntPtr hdc, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, TernaryRasterOperations dwRop);

        /// <summary>
        /// Passing this as the mode number asks EnumDisplaySettings for the mode in use now rather
        /// than an entry in the mode list.
        /// </summary>
        const Int32 ENUM_CURRENT_SETTINGS = -1;

        /// <summary>
        /// Created on first use of the class and shared by all callers; the class has no instance
        /// fields, so sharing carries no state between calls.
        /// </summary>
        private static DisplayDeviceMediator _s_instance = new DisplayDeviceMediator();

        public static DisplayDeviceMediator Instance {
            get {
                return _s_instance;
            }
        }

        /// <summary>
        /// Asks for index 0, 1, 2 and so on until EnumDisplayDevices fails, so the result is the
        /// first index with no device; the struct is reused because only cb must stay set.
        /// </summary>
        public int Count {
            get {
                var dd = new DISPLAY_DEVICE();
                dd.cb = System.Runtime.InteropServices.Marshal.SizeOf(dd);
                int count = 0;
                while (EnumDisplayDevices(null, (UInt32)count, ref dd, 0))
                    count++;
                return count;
            }
        }

        /// <summary>
        /// The negative check runs first because casting -1 to UInt32 would give a huge index; any
        /// index without a device throws rather than returning an empty struct.
        /// </summary>
        public DISPLAY_DEVICE DisplayDeviceAtIndex(int index) {
            var dd = new DISPLAY_DEVICE();
            dd.cb = System.Runtime.InteropServices.Marshal.SizeOf(dd);
            if (index < 0 || !EnumDisplayDevices(null, (UInt32)index, ref dd, 0))
                throw new InvalidOperationException("No display device at index " + index);
            return dd;
        }

        public DEVMODE QueryDisplaySettingsForDeviceAtIndex(int index) {
            DISPLAY_DEVICE dd = DisplayDeviceAtIndex(index);
            var dm = new DEVMODE();
            // EnumDisplaySettings reads dmSize to learn how much of the structure it may fill, so
            // dmSize must be set before the call.
            dm.dmSize = (Int16)System.Runtime.InteropServices.Marshal.SizeOf(dm);
            if (!EnumDisplaySettings(dd.DeviceName, ENUM_CURRENT_SETTINGS, ref dm))
                throw new InvalidOperationException("No display settings for " + dd.DeviceName);
            return dm;
        }

        public bool CopyScreenBitmapFromDeviceAtIndex(int index, ref System.Drawing.Bitmap bitmap, System.Drawing.Point srcPoint, System.Drawing.Rectangle targetRect) {
            return CopyScreenBitmapFromDeviceAtIndex(index, ref bitmap, srcPoint, targetRect, TernaryRasterOperations.SRCCOPY);
        }

        /// <summary>
        /// Copies the display's area at srcPoint, relative to that display's origin, into bitmap
        /// at targetRect. Returns BitBlt's result.
        /// </summary>
        public bool CopyScreenBitmapFromDeviceAtIndex(int index, ref System.Drawing.Bitmap bitmap, System.Drawing.Point srcPoint, System.Drawing.Rectangle targetRect, TernaryRasterOperations rop) {
            // Querying first means an invalid index throws before a bitmap is created or a device
            // context is taken.
            DEVMODE dm = QueryDisplaySettingsForDeviceAtIndex(index);

            // A new bitmap runs from 0,0 to the rectangle's far corner, so targetRect fits inside
            // it. For example, 10,20,400,240 gives 410x260. The caller receives the bitmap through
            // ref.
            if (bitmap == null)
                bitmap = new System.Drawing.Bitmap(targetRect.Right, targetRect.Bottom, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            bool result;
            using (var gDesktop = System.Drawing.Graphics.FromHwnd(GetDesktopWindow()))
            using (var gTarget = System.Drawing.Graphics.FromImage(bitmap)) {
                // Both device contexts stay held until ReleaseHdc, and they are released before
                // the using blocks dispose their Graphics objects.
                var hDesktop = gDesktop.GetHdc();
                var hTarget = gTarget.GetHdc();
                // srcPoint is relative to the display, so the display's desktop position is added.
                // A display at 1920,0 with srcPoint 100,50 reads from desktop point 2020,50.
                result = BitBlt(hTarget, targetRect.X, targetRect.Y, targetRect.Width, targetRect.Height,
                                hDesktop, dm.dmPosition.x + srcPoint.X, dm.dmPosition.y + srcPoint.Y, rop);
                gTarget.ReleaseHdc(hTarget);
                gDesktop.ReleaseHdc(hDesktop);
            }
            return result;
        }
    }
}
