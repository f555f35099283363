/*
 * Extension helpers for case-aware substring tests and for spotting characters above the ASCII or
 * Latin-1 ranges.
 */
using System;
using System.Linq;

namespace RenPySaveEditor
{
    public static class StringExtensions
    {
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // A null source makes the lifted comparison false, so it returns false rather than
            // throwing.
            return source?.IndexOf(toCheck, comp) >= 0;
        }
        public static bool ContainsUnicodeCharacter(this string input)
        {
            // Code units above 255 fall outside Latin-1, e.g. 'é' (233) is not counted.
            return input.ToCharArray().Any(c => c > 255);
        }
        public static bool ContainsNonAsciiCharacter(this string input)
        {
            return input.ToCharArray().Any(c => c > 127);
        }
    }
}
