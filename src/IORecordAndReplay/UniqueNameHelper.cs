/*
 * Builds a new item name that none of the existing names has, by trying the prefix followed by 1,
 * 2, 3 and so on in turn.
 */
using System.Collections.Generic;

namespace IORecordAndReplay
{
    internal static class UniqueNameHelper
    {
        /// <summary>
        /// Returns the prefix followed by the smallest number from 1 that gives a name none of the existing names has.
        /// </summary>
        internal static string GenerateUniqueName(IEnumerable<string> existingNames, string prefix)
        {
            // The set makes each check constant time, and duplicate existing names do no harm.
            var names = new HashSet<string>(existingNames);
            var number = 1;
            // Example: existing "R1" and "R2" with prefix "R" fail at 1 and 2, so the result is
            // "R3".
            while (names.Contains(prefix + number))
            {
                number++;
            }
            return prefix + number;
        }
    }
}
