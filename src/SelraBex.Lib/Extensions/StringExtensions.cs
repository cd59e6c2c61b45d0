/*
 * Substring test that ignores case and uses invariant culture comparison.
 */
using System.Globalization;

namespace SelraBex.Lib.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Contains, ignoring case, culture-invariant.
        /// </summary>
        public static bool InvariantContains(this string source, string value)
        {
            // A null source yields false instead of throwing, and an empty value is found at index
            // zero, so it yields true.
            return source != null && CultureInfo.InvariantCulture.CompareInfo.IndexOf(source, value, CompareOptions.IgnoreCase) >= 0;
        }
    }
}
