using System;
using System.IO;

namespace FenneFen
{
    /// <summary>
    /// The theme INI that colors and Colors read their colours and fonts from: NGColors.ini in the
    /// program's folder. A missing file or key gives the caller's default.
    /// </summary>
    public static class NGColorsini
    {
        private static IniFile oIni = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NGColors.ini"));

        public static string IniReadValue(string Section, string Key, string sDefault)
        {
            return oIni.IniReadValue(Section, Key, sDefault);
        }
    }
}
