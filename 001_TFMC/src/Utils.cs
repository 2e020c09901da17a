/*
 * String extension helpers that repeat a string, either back to back or joined by a separator.
 */
using System.Linq;
using TFlib;
using OpenTK;

namespace TFMC
{
    static class Utils
    {
        internal static string Repeat(this string Str, int Times)
        {
            return string.Concat(Enumerable.Repeat(Str, Times).ToArray());
        }

        /// <summary>
        /// For example, "a" with ", " and 3 gives "a, a, a".
        /// </summary>
        internal static string Repeat(this string Str, string Separator, int Times)
        {
            return string.Join(Separator, Enumerable.Repeat(Str, Times).ToArray());
        }
    }
}
