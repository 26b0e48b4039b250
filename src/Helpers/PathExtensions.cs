/*
 * Strips an extended-length prefix from a Windows path, so \\?\C:\data becomes C:\data, then
 * resolves it with Path.GetFullPath; the UNC form is tested first because it also starts with
 * \\?\.
 */
using System;
using System.IO;

namespace RaceAbsViewMvvm.Helpers
{
    public static class PathExtensions
    {
        public static string GetCorrectFullPath(this string path)
        {
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                path = @"\\" + path.Substring(8); // "\\?\UNC\server\share" becomes "\\server\share"
            }
            else if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(4); // get rid of "\\?\" prefix
            }

            return Path.GetFullPath(path);
        }
    }
}
