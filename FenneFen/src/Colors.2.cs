/*
 * Builds the program's shared fonts and colors once, from a "colors" section read through
 * NGColorsini, with a built-in default for every key. The private number and font-size fields are
 * read first, and the public Font and Color fields are then built from them. C#'s top-to-bottom
 * order for static field initializers is what makes this work. A changed setting takes effect only
 * when the type is initialized again, which is on the next program start.
 */
using System;
using System.Drawing;

namespace FenneFen {
    public class Colors {
        /// <summary>
        /// Every member is static, so an instance carries no state.
        /// </summary>
        public Colors() { }
        /// <summary>
        /// Convert.ToInt32 throws on a non-numeric INI value. Inside a static initializer, that
        /// surfaces as a TypeInitializationException on the first use of Colors, and the type stays
        /// unusable for the rest of the run.
        /// </summary>
        private static int intR = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intR", "1"));
        private static int intG = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intG", "116"));
        private static int intB = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intB", "199"));
        private static int intA = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intA", "255"));
        /// <summary>
        /// int0 feeds all three channels of every black color, just as intA feeds all three
        /// channels of every white one.
        /// </summary>
        private static int int0 = Convert.ToInt32(NGColorsini.IniReadValue("colors", "int0", "0"));
        /// <summary>
        /// Defaults of 225, 230 and 234 for the separator line color, used only by LINE_COLOR.
        /// </summary>
        private static int intLineR = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intLineR", "225"));
        private static int intLineG = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intLineG", "230"));
        private static int intLineB = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intLineB", "234"));
        /// <summary>
        /// The notes color has its own keys, although its defaults match the main intR, intG and
        /// intB values.
        /// </summary>
        private static int intNR = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intNR", "1"));
        private static int intNG = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intNG", "116"));
        private static int intNB = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intNB", "199"));
        private static string FONT_NAME = NGColorsini.IniReadValue("colors", "FONT_NAME", "Calibri");
        /// <summary>
        /// InvariantCulture makes "9.75" parse with a dot on every locale. Under a comma-decimal
        /// culture, parsing without it would fail or misread the size.
        /// </summary>
        private static double FONT_SIZE = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE", "9.75"), System.Globalization.CultureInfo.InvariantCulture);
        private static double FONT_SIZE_HEADER = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE_HEADER", "11.25"), System.Globalization.CultureInfo.InvariantCulture);
        private static double FONT_SIZE_TOPBAR = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE_TOPBAR", "12"), System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Defaults of 81, 109 and 143 for the preference background color.
        /// </summary>
        private static int intPrefR = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefR", "81"));
        private static int intPrefG = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefG", "109"));
        private static int intPrefB = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefB", "143"));
        /// <summary>
        /// Defaults of 255, 184 and 0, shared by BACK_COLOR_PREF_ALT_RGB and FORE_COLOR_YELLOW2.
        /// </summary>
        private static int intPrefAltR = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefAltR", "255"));
        private static int intPrefAltG = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefAltG", "184"));
        private static int intPrefAltB = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefAltB", "0"));
        private static double FONT_SIZE_MENU = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE_MENU", "9.75"), System.Globalization.CultureInfo.InvariantCulture);
        private static string FONT_NAME_CLOSE = NGColorsini.IniReadValue("colors", "FONT_NAME_CLOSE", "Lucida Console");
        private static double FONT_SIZE_CLOSE = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE_CLOSE", "12"), System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// The fonts read FONT_NAME and the size fields declared above them. A Font moved above
        /// those fields would see null or 0 instead of the INI values. Each Font is one shared
        /// object, so a control that disposes it breaks every other user.
        /// </summary>
        public static Font FONT_MENU = new Font(FONT_NAME, (float)FONT_SIZE_MENU, FontStyle.Bold);
        public static Font FONT_CLOSE_BTN = new Font(FONT_NAME_CLOSE, (float)FONT_SIZE_CLOSE, FontStyle.Bold);
        public static Font FONT_TOPBAR = new Font(FONT_NAME, (float)FONT_SIZE_TOPBAR, FontStyle.Bold);
        public static Font FONT_LABEL = new Font(FONT_NAME, (float)FONT_SIZE, FontStyle.Bold);
        public static Font FONT_LABEL_HEADER = new Font(FONT_NAME, (float)FONT_SIZE_HEADER, FontStyle.Bold);
        public static Font FONT_LABEL_NORMAL = new Font(FONT_NAME, (float)FONT_SIZE, FontStyle.Regular);
        /// <summary>
        /// Same face, size and style as FONT_LABEL_HEADER, but a separate Font object.
        /// </summary>
        public static Font FONT_LABEL_RESTORE = new Font(FONT_NAME, (float)FONT_SIZE_HEADER, FontStyle.Bold);
        public static Font FONT_INPUT_CONTROLS = new Font(FONT_NAME, (float)FONT_SIZE, FontStyle.Regular);
        public static Font FONT_INPUT_CONTROLS_HEADER = new Font(FONT_NAME, (float)FONT_SIZE_HEADER, FontStyle.Regular);
        public static Color COLOR_MANDATORY_NORMAL = Color.Black;
        public static Color COLOR_MANDATORY_ERROR = Color.Red;
        /// <summary>
        /// Convert.ToByte throws an OverflowException for any INI value outside 0–255. With the
        /// defaults this gives (1, 116, 199). The three-argument FromArgb sets alpha to 255.
        /// </summary>
        public static Color BACK_COLOR_RGB = System.Drawing.Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
        /// <summary>
        /// This is white only while intA is 255, which gives (255, 255, 255). Any other intA gives
        /// a gray.
        /// </summary>
        public static Color BACK_COLOR_WHITE = System.Drawing.Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
        public static Color BACK_COLOR_BLACK = System.Drawing.Color.FromArgb(Convert.ToByte(int0), Convert.ToByte(int0), Convert.ToByte(int0));
        public static Color FORE_COLOR_RGB = System.Drawing.Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
        public static Color FORE_COLOR_WHITE = System.Drawing.Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
        public static Color FORE_COLOR_BLACK = System.Drawing.Color.FromArgb(Convert.ToByte(int0), Convert.ToByte(int0), Convert.ToByte(int0));
        public static Color BACK_COLOR_PREF_RGB = System.Drawing.Color.FromArgb(Convert.ToByte(intPrefR), Convert.ToByte(intPrefG), Convert.ToByte(intPrefB));
        public static Color BACK_COLOR_PREF_ALT_RGB = System.Drawing.Color.FromArgb(Convert.ToByte(intPrefAltR), Convert.ToByte(intPrefAltG), Convert.ToByte(intPrefAltB));
        /// <summary>
        /// Always equal to BACK_COLOR_PREF_ALT_RGB, because both come from the intPrefAlt keys.
        /// </summary>
        public static Color FORE_COLOR_YELLOW2 = System.Drawing.Color.FromArgb(Convert.ToByte(intPrefAltR), Convert.ToByte(intPrefAltG), Convert.ToByte(intPrefAltB));
        public static Color GRID_BACKGROUNDCOLOR = System.Drawing.Color.DimGray;
        /// <summary>
        /// A fixed value that no INI key changes.
        /// </summary>
        public static Color GRID_COLOR = System.Drawing.Color.FromArgb(Convert.ToByte(171), Convert.ToByte(173), Convert.ToByte(179));
        public static Color GRID_SELECTION_BACKCOLOR = System.Drawing.Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
        public static Color GRID_SELECTION_FORECOLOR = Color.White;
        /// <summary>
        /// These grid row and header colors all follow intA, so they are white by default and
        /// change together.
        /// </summary>
        public static Color GRID_ROW_DCS_BACKCOLOR = System.Drawing.Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
        public static Color GRID_COLHEAD_DCS_SELECTION_BKCOLOR = System.Drawing.Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
        public static Color GRID_ROWHEAD_DCS_SELECTION_BKCOLOR = System.Drawing.Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
        public static Color GRID_COLHEAD_DCS_SELECTION_FCOLOR = System.Drawing.Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
        public static Color GRID_ROWHEAD_DCS_SELECTION_FCOLOR = Color.White;
        /// <summary>
        /// A fixed light row color that ignores the INI settings.
        /// </summary>
        public static Color GRID_ALT_RDFS_BACKCOLOR = System.Drawing.Color.FromArgb(Convert.ToByte(227), Convert.ToByte(233), Convert.ToByte(239));
        public static Color GRID_COLHEAD_BACKCOLOR = System.Drawing.Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
        public static Color GRID_ROWHEAD_BACKCOLOR = System.Drawing.Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
        public static Color LINE_COLOR = System.Drawing.Color.FromArgb(Convert.ToByte(intLineR), Convert.ToByte(intLineG), Convert.ToByte(intLineB));
        public static Color PANEL_BACK_COLOR_RGB = System.Drawing.Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
        public static Color PANEL_BACK_COLOR_WHITE = System.Drawing.Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
        public static Color PANEL_BACK_COLOR_BLACK = System.Drawing.Color.FromArgb(Convert.ToByte(int0), Convert.ToByte(int0), Convert.ToByte(int0));
        public static Color FORE_COLOR_NOTES_RGB = System.Drawing.Color.FromArgb(Convert.ToByte(intNR), Convert.ToByte(intNG), Convert.ToByte(intNB));
        public static Color BACK_COLOR_CONTROL_BOX_MOUSEOVER = Color.Gray;
        /// <summary>
        /// Equal to BACK_COLOR_RGB, so leaving a control box returns it from Gray to the main
        /// background.
        /// </summary>
        public static Color BACK_COLOR_CONTROL_BOX_MOUSELEAVE = System.Drawing.Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
    }
}
