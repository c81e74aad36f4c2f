using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QLog
{
    internal static class Extensions
    {
        /// <summary>
        /// Sorts by a key whose digit runs compare as numbers: every run is padded with zeros to the
        /// longest run in the source, so "log.9" sorts before "log.10".
        /// </summary>
        internal static IEnumerable<T> OrderByNatural<T>(this IEnumerable<T> source, Func<T, string> selector, IComparer<string> comparer = null)
        {
            var items = source.ToList();
            int max = items.SelectMany(i => Regex.Matches(selector(i), @"\d+").Select(m => m.Length)).DefaultIfEmpty(0).Max();
            return items.OrderBy(i => Regex.Replace(selector(i), @"\d+", m => m.Value.PadLeft(max, '0')), comparer ?? StringComparer.CurrentCulture);
        }
    }
}
