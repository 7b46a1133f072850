using System;

namespace PstExport
{
    /// <summary>
    /// The program's hidden strings. The original build holds them encoded; they are not part of
    /// this source, so every lookup stops with an error that names the index.
    /// </summary>
    internal static class StringTable
    {
        public static string Get(int index)
        {
            throw new InvalidOperationException("String " + index + " is hidden by the original build and is not part of this source.");
        }

        public static string GetString(int index) => Get(index);
    }
}
