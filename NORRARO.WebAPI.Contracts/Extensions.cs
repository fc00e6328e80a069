/*
 * Turns an absolute path into one relative to a root folder.
 */
using System;

namespace NORRARO.WebAPI.Contracts
{
    public static class Extensions
    {
        public static string ConvertAbsolutePathToRelativeToRoot(this string absolute, string root)
        {
            // Removes the first place root appears, wherever it is in the string, then strips
            // leading slashes and backslashes. For example, "C:\Games\X\a.txt" with root
            // "C:\Games" gives "\X\a.txt" and then "X\a.txt". If root is not found, IndexOf
            // returns -1 and Remove throws.
            string relative = absolute.Remove(absolute.IndexOf(root), root.Length);
            while (relative.Length > 0 && (relative[0] == '\\' || relative[0] == '/'))
            {
                relative = relative.Remove(0, 1);
            }
            return relative;
        }
    }
}
