using System.Collections.Generic;

namespace HostToolkit
{
    /// <summary>
    /// The short names the newer files call for Localizer. Both names read and write Localizer's one
    /// language state.
    /// </summary>
    internal static class L
    {
        public static int Lang { get => Localizer.Lang; set => Localizer.Lang = value; }
        public static System.Action Changed { get => Localizer.Changed; set => Localizer.Changed = value; }
        public static string[] Codes => Localizer.Codes;
        public static string[] Names => Localizer.Names;
        public static void Set(int lang) => Localizer.Set(lang);
        public static string T(string zh) => Localizer.Translate(zh);
        public static string F(string zh, params object[] args) => Localizer.Format(zh, args);
        public static string[] TA(string[] zh) => Localizer.TranslateAll(zh);
        public static IEnumerable<string> AllText(int lang) => Localizer.AllText(lang);
    }
}
