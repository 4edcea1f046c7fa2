/*
 * Extension helpers for formatting byte arrays and sequences, copying part of an array, checking
 * for emptiness, removing a random list element and looking up enum members by name or
 * description.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace OBDEREN.Common.Utils
{
    public static class UtilsExtensions
    {
        public static string ByteArrayToHex(this byte[] bytes)
        {
            // Null gives an empty string; { 0x0A, 0xFF } becomes "0A FF".
            if (bytes == null) return "";
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        public static string ListToString<T>(this IEnumerable<T> list, string separator = ", ")
        {
            // Null gives an empty string; elements are joined by their ToString text.
            if (list == null) return "";
            return string.Join(separator, list);
        }

        public static T[] SubArray<T>(this T[] array, int offset, int count)
        {
            var ret = new T[count];
            // Array.Copy throws when offset or count is negative or offset + count runs past the
            // array.
            Array.Copy(array, offset, ret, 0, count);
            return ret;
        }

        public static bool IsNullOrEmpty<TK, TV>(this IDictionary<TK, TV> dict) => dict == null || dict.Count == 0;

        /// <summary>
        /// Unlike IsNullOrEmpty, a null dictionary throws here.
        /// </summary>
        public static bool IsEmpty<TK, TV>(this IDictionary<TK, TV> dict) => dict.Count == 0;

        public static bool IsListEmpty<T>(this List<T> list) => list.Count == 0;

        /// <summary>Removes a random element and returns it.</summary>
        public static T RandRemove<T>(this List<T> list)
        {
            // The index is drawn from [0, Count); on an empty list Next(0, 0) returns 0 and
            // list[0] throws.
            var i = NumericExtensions.RandIntIE(0, list.Count);
            var ret = list[i];
            list.RemoveAt(i);
            return ret;
        }

        /// <summary>
        /// Parses the name of a member of any of the given enum types (case-insensitive); the
        /// first type that holds it wins.
        /// </summary>
        public static bool TryParseEnum(this string s, Type[] enumTypes, out object value)
        {
            foreach (var t in enumTypes)
            {
                // Names compare without regard to case, so "fast" finds a member named Fast, whose
                // exact name is then passed to Enum.Parse.
                var name = Enum.GetNames(t).FirstOrDefault(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase));
                if (name == null) continue;
                value = Enum.Parse(t, name);
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>The DescriptionAttribute text of an enum member, else its name.</summary>
        public static string Description(this Enum value)
        {
            // A value with no member of its own, such as a combination of flags, has no field of
            // that name, so its ToString text is returned.
            var field = value.GetType().GetField(value.ToString());
            var attr = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return attr?.Description ?? value.ToString();
        }
    }
}
