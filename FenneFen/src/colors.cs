/*
 * Loads theme colors and fonts once from the "colors" section through NGColorsini.IniReadValue,
 * passing a fallback string with each key, and exposes them as public static Color and Font
 * fields. The private raw values are all declared first, and the public fields after them combine
 * those values; this works because static initializers run in textual order. Several public colors
 * are built from the same channel triple, so one setting drives several named roles. A malformed
 * or out-of-range setting makes the type initializer throw on first use of the class.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using System.Globalization;

namespace FenneFen
{
	public class colors
	{
		public colors()
		{
		}

		
		/// <summary>
		/// Main theme channels. Convert.ToInt32 rejects non-numeric text, and each value must later
		/// fit 0 to 255 for Convert.ToByte.
		/// </summary>
		private static int intR = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intR", "1"));
		private static int intG = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intG", "116"));
		private static int intB = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intB", "199"));

		/// <summary>
		/// One value used for all three channels, so it yields a gray level; the default 255 gives
		/// white.
		/// </summary>
		private static int intA = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intA", "255"));
		/// <summary>
		/// Also applied to all three channels; the default 0 gives black.
		/// </summary>
		private static int int0 = Convert.ToInt32(NGColorsini.IniReadValue("colors", "int0", "0"));

		private static int intLineR = Convert.ToInt32(NGColorsini.IniReadValue("colors","intLineR","225"));
		private static int intLineG = Convert.ToInt32(NGColorsini.IniReadValue("colors","intLineG","230"));
		private static int intLineB = Convert.ToInt32(NGColorsini.IniReadValue("colors","intLineB","234"));

		/// <summary>
		/// Read only for FORE_COLOR_NOTES_RGB; the defaults equal the main theme channels but can
		/// be set apart.
		/// </summary>
		private static int intNR = Convert.ToInt32(NGColorsini.IniReadValue("colors","intNR","1"));
		private static int intNG = Convert.ToInt32(NGColorsini.IniReadValue("colors","intNG","116"));
		private static int intNB = Convert.ToInt32(NGColorsini.IniReadValue("colors","intNB","199"));
		/// <summary>
		/// Family for every font except the close button, which uses FONT_NAME_CLOSE.
		/// </summary>
		private static string FONT_NAME = NGColorsini.IniReadValue("colors", "FONT_NAME", "Calibri");

        /// <summary>
        /// Parsed with the invariant culture so "9.75" always reads with a dot separator whatever
        /// the user's locale; each size is narrowed to float when its Font is built.
        /// </summary>
        private static double FONT_SIZE = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE", "9.75"), CultureInfo.InvariantCulture);
        private static double FONT_SIZE_HEADER = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE_HEADER", "11.25"), CultureInfo.InvariantCulture);
        private static double FONT_SIZE_TOPBAR = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE_TOPBAR", "12"), CultureInfo.InvariantCulture);


		//prefs
		private static int intPrefR = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefR", "81"));
		/// <summary>
		/// Together with intPrefR these feed BACK_COLOR_PREF_RGB, while the Alt triple below feeds
		/// BACK_COLOR_PREF_ALT_RGB.
		/// </summary>
		private static int intPrefG = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefG", "109"));
		private static int intPrefB = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefB", "143"));

		private static int intPrefAltR = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefAltR", "255"));
		private static int intPrefAltG = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefAltG", "184"));
		private static int intPrefAltB = Convert.ToInt32(NGColorsini.IniReadValue("colors", "intPrefAltB", "0"));

        private static double FONT_SIZE_MENU = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE_MENU", "9.75"), CultureInfo.InvariantCulture);
        private static string FONT_NAME_CLOSE = NGColorsini.IniReadValue("colors", "FONT_NAME_CLOSE", "Lucida Console");
        private static double FONT_SIZE_CLOSE = double.Parse(NGColorsini.IniReadValue("colors", "FONT_SIZE_CLOSE", "12"), CultureInfo.InvariantCulture);

		/// <summary>
		/// Must stay below FONT_NAME and the size fields: moved above them, it would read null and
		/// 0.0 because those initializers would not have run yet.
		/// </summary>
		public static Font FONT_MENU = new Font(FONT_NAME, (float)FONT_SIZE_MENU, FontStyle.Bold);
        public static Font FONT_CLOSE_BTN = new Font(FONT_NAME_CLOSE, (float)FONT_SIZE_CLOSE, FontStyle.Bold);
        public static Font FONT_TOPBAR = new Font(FONT_NAME, (float)FONT_SIZE_TOPBAR, FontStyle.Bold);

		
		/// <summary>
		/// FONT_LABEL and FONT_LABEL_NORMAL differ only in weight. Each field holds one Font object
		/// shared by every control that reads it, so disposing it through one user affects all.
		/// </summary>
		public static Font FONT_LABEL = new Font(FONT_NAME, (float)FONT_SIZE, FontStyle.Bold);
		public static Font FONT_LABEL_HEADER = new Font(FONT_NAME, (float)FONT_SIZE_HEADER, FontStyle.Bold);
		public static Font FONT_LABEL_NORMAL = new Font(FONT_NAME, (float)FONT_SIZE, FontStyle.Regular);

		public static Font FONT_INPUT_CONTROLS = new Font(FONT_NAME, (float)FONT_SIZE, FontStyle.Regular);
		public static Font FONT_INPUT_CONTROLS_HEADER = new Font(FONT_NAME, (float)FONT_SIZE_HEADER, FontStyle.Regular);

		public static Color COLOR_MANDATORY_NORMAL = Color.Black;
		public static Color COLOR_MANDATORY_ERROR = Color.Red;

		/// <summary>
		/// Convert.ToByte throws OverflowException for a channel outside 0 to 255, such as intR set
		/// to 300; FromArgb then builds an opaque color.
		/// </summary>
		public static Color BACK_COLOR_RGB = Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
		public static Color BACK_COLOR_WHITE = Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
		public static Color BACK_COLOR_BLACK = Color.FromArgb(Convert.ToByte(int0), Convert.ToByte(int0), Convert.ToByte(int0));


		/// <summary>
		/// Equal to BACK_COLOR_RGB by construction; Color is a value type, so assigning a new value
		/// to one field leaves the other unchanged.
		/// </summary>
		public static Color FORE_COLOR_RGB = Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
		public static Color FORE_COLOR_WHITE = Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
		public static Color FORE_COLOR_BLACK = Color.FromArgb(Convert.ToByte(int0), Convert.ToByte(int0), Convert.ToByte(int0));


		public static Color BACK_COLOR_PREF_RGB = Color.FromArgb(Convert.ToByte(intPrefR), Convert.ToByte(intPrefG), Convert.ToByte(intPrefB));
		public static Color BACK_COLOR_PREF_ALT_RGB = Color.FromArgb(Convert.ToByte(intPrefAltR), Convert.ToByte(intPrefAltG), Convert.ToByte(intPrefAltB));


		public static Color GRID_BACKGROUNDCOLOR = Color.DimGray;
		/// <summary>
		/// Fixed channels, not read from the settings.
		/// </summary>
		public static Color GRID_COLOR = Color.FromArgb(Convert.ToByte(171), Convert.ToByte(173), Convert.ToByte(179));
		public static Color GRID_SELECTION_BACKCOLOR = Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
		public static Color GRID_SELECTION_FORECOLOR = Color.White;


		/// <summary>
		/// These four take the intA gray on every channel, so they track BACK_COLOR_WHITE rather
		/// than the main theme triple.
		/// </summary>
		public static Color GRID_ROW_DCS_BACKCOLOR = Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
		public static Color GRID_COLHEAD_DCS_SELECTION_BKCOLOR = Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
		public static Color GRID_ROWHEAD_DCS_SELECTION_BKCOLOR = Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
		public static Color GRID_COLHEAD_DCS_SELECTION_FCOLOR = Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
		public static Color GRID_ROWHEAD_DCS_SELECTION_FCOLOR = Color.White;

		
		public static Color GRID_ALT_RDFS_BACKCOLOR = Color.FromArgb(Convert.ToByte(227), Convert.ToByte(233), Convert.ToByte(239));
		public static Color GRID_COLHEAD_BACKCOLOR = Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
		public static Color GRID_ROWHEAD_BACKCOLOR = Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));

		public static Color LINE_COLOR = Color.FromArgb(Convert.ToByte(intLineR), Convert.ToByte(intLineG), Convert.ToByte(intLineB));
		public static Color PANEL_BACK_COLOR_RGB = Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));
		public static Color PANEL_BACK_COLOR_WHITE = Color.FromArgb(Convert.ToByte(intA), Convert.ToByte(intA), Convert.ToByte(intA));
		public static Color PANEL_BACK_COLOR_BLACK = Color.FromArgb(Convert.ToByte(int0), Convert.ToByte(int0), Convert.ToByte(int0));
		/// <summary>
		/// Uses the separate notes triple, not intR, intG and intB.
		/// </summary>
		public static Color FORE_COLOR_NOTES_RGB = Color.FromArgb(Convert.ToByte(intNR), Convert.ToByte(intNG), Convert.ToByte(intNB));

		public static Color BACK_COLOR_CONTROL_BOX_MOUSEOVER = Color.Gray;
		/// <summary>
		/// Equals the main theme color, so after the Gray hover color the control box goes back to
		/// that theme color.
		/// </summary>
		public static Color BACK_COLOR_CONTROL_BOX_MOUSELEAVE = Color.FromArgb(Convert.ToByte(intR), Convert.ToByte(intG), Convert.ToByte(intB));

	}
}
