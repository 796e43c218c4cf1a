/*
 * Holds one display's configuration and converts it to and from a colon-separated string. The
 * string holds the LCD type, display index, source area and quantizer, then the rectangle as four
 * comma-separated integers. The enabled flag is not part of the string.
 */
namespace ctlwincs {
    class ChibimoSettings {
        public enum LCDType { Unknown, LS027B4DH01 };
        public enum SourceDisplayArea { EntireDisplayArea, TopLeft, Specified };
        public enum ColorQuantizerType { Binary, FloydSteinberg, NoQuantization };

        // General settings
        public bool enabled;

        public ChibimoSettings.LCDType lcdtype;
        public int sourceDisplayIndex;
        public ChibimoSettings.SourceDisplayArea sourceDisplayArea;
        public System.Drawing.Rectangle sourceDisplayRect;
        public ChibimoSettings.ColorQuantizerType quantizerType;

        public ChibimoSettings() {
            sourceDisplayRect = new System.Drawing.Rectangle();
        }

        /// <summary>
        /// Enum.Parse accepts names or numbers, so the example's 1 and 0 read as TopLeft and
        /// Binary, and the name-based SerializedString parses back the same. On any failure only
        /// the rectangle is reset to empty; fields parsed earlier keep their values and later ones
        /// stay at their defaults.
        /// </summary>
        public ChibimoSettings(string serializedString) {
            // e.g. LS027B4DH01:0:1:0:0,0,320,240
            string[] elts = serializedString.Split(':');
            try {
                lcdtype = (LCDType)(System.Enum.Parse(typeof(LCDType), elts[0]));
                sourceDisplayIndex = System.Convert.ToInt32(elts[1]);
                sourceDisplayArea = (SourceDisplayArea)(System.Enum.Parse(typeof(SourceDisplayArea), elts[2]));
                quantizerType = (ColorQuantizerType)(System.Enum.Parse(typeof(ColorQuantizerType), elts[3]));
                string[] rv = elts[4].Split(',');
                int rx = System.Convert.ToInt32(rv[0]);
                int ry = System.Convert.ToInt32(rv[1]);
                int rw = System.Convert.ToInt32(rv[2]);
                int rh = System.Convert.ToInt32(rv[3]);
                sourceDisplayRect = new System.Drawing.Rectangle(rx, ry, rw, rh);
            }
            catch (System.Exception) {
                sourceDisplayRect = new System.Drawing.Rectangle();
            }
        }

        // Properties below are readonly
        public string SerializedString {
            get {
                // Enums are written by name, so the example above comes out as
                // LS027B4DH01:0:TopLeft:Binary:0,0,320,240.
                return string.Format(
                    "{0}:{1}:{2}:{3}:{4},{5},{6},{7}",
                    lcdtype,
                    sourceDisplayIndex,
                    sourceDisplayArea,
                    quantizerType,
                    sourceDisplayRect.X,
                    sourceDisplayRect.Y,
                    sourceDisplayRect.Width,
                    sourceDisplayRect.Height);
            }
        }
    }
}
