/*
 * Base class for turning captured bitmap areas into device pixel values. UpdatePixelsAtRectangle
 * clips each rectangle, hands it to the overridable conversion step and marks it dirty on the
 * device. Callers then call FlushUpdate once, which runs the final step and wakes the device's
 * output thread.
 */
namespace ctlwincs {
    class ColorQuantizer {
        public enum QuantizerType { Unknown, Binary, FloydSteinberg };
        
        protected QuantizerType _quantizerType;
        protected ChibimoDevice _chibimoDev;

        public ColorQuantizer(ChibimoDevice cdev) {
            _quantizerType = QuantizerType.Unknown;
            _chibimoDev = cdev;

            // This is a virtual call from the base constructor: overrides run before the subclass
            // constructor body, so they cannot rely on fields that body sets.
            _InitializeParams();
        }
        
        public void UpdatePixelsAtRectangle(System.Drawing.Rectangle dstRect, System.Drawing.Bitmap srcbmp, System.Drawing.Point srcPoint) {
            // The rectangle is clipped to the device bounds; nothing outside is written or marked
            // dirty. The source point moves by as much as the clipped corner.
            var dstOrigin = dstRect.Location;
            dstRect.Intersect(System.Drawing.Rectangle.FromLTRB(0, 0, _chibimoDev.Width, _chibimoDev.Height));
            // Example: (-10, 5, 30, 20) on a 400x240 device clips to (0, 5, 20, 20) and moves the
            // source point 10 to the right.
            srcPoint.Offset(dstRect.X - dstOrigin.X, dstRect.Y - dstOrigin.Y);
            if (!dstRect.IsEmpty) {
                _DoUpdatePixelsAtRectangle(dstRect, srcbmp, srcPoint);
                _chibimoDev.AddRectToDirtyRegion(dstRect);
            }
        }

        public void FlushUpdate() {
            _DoFlushUpdate();
            _chibimoDev.FlushDirtyRegionToDevice();
        }

        // Methods below can be overridden
        protected virtual void _InitializeParams() {
            return;
        }

        protected virtual void _DoUpdatePixelsAtRectangle(System.Drawing.Rectangle dstRect, System.Drawing.Bitmap srcbmp, System.Drawing.Point srcPoint) {
            return;
        }

        protected virtual void _DoFlushUpdate() {
            return;
        }

        public virtual string QuantizerString {
            get {
                return "Unknown";
            }
        }

        // Readonly properties below
        public ChibimoDevice ChibimoDevice {
            get {
                return _chibimoDev;
            }
        }
    }
}
