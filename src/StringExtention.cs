using System.Linq;

namespace Imperial_Export
{
    internal static class StringExtention
    {
        private static readonly char[] NotInWindowsFileName = "\\/:*?\"<>|".ToCharArray();

        /// <summary>
        /// Turns a subject into a file-name base: drops what a Windows file name can't hold.
        /// </summary>
        public static string clean(this string text)
        {
            return new string(text.Where(c => !char.IsControl(c) && !NotInWindowsFileName.Contains(c)).ToArray());
        }
    }
}

namespace BelviVel
{
    internal static class StringExtention
    {
        public static string clean(this string text) => Imperial_Export.StringExtention.clean(text);
    }
}
