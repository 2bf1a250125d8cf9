using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;

namespace QuaroVex.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Missing or unreadable text gives 0.0, so it still compares as older than any version.
        /// </summary>
        public static Version ToVersion(this string text)
        {
            return Version.TryParse(text, out var version) ? version : new Version(0, 0);
        }

        /// <summary>
        /// Drops the digits, so names that differ only by a version number match.
        /// </summary>
        public static string RemoveNumbers(this string text)
        {
            return text == null ? null : Regex.Replace(text, @"\d", string.Empty);
        }

        public static bool IsValidEmailAddress(this string text)
        {
            return text != null && Regex.IsMatch(text, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static string FirstCharToUpper(this string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text.Substring(1);
        }

        public static string ConvertToUnsecureString(this SecureString secure)
        {
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        /// <summary>
        /// The last <paramref name="count"/> items, in order.
        /// </summary>
        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int count)
        {
            var list = source.ToList();
            return list.Skip(Math.Max(0, list.Count - count));
        }
    }
}
