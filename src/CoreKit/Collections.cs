/*
 * Provides small helpers: a list of strings written as one delimited string, a URL list filtered
 * by extension, an int reader with a fallback, and extensions for ICollection and for ordinal
 * case-insensitive string tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// A list of strings that is written as one string, joined by its delimiter.
    /// </summary>
    public class StringList : List<string>
    {
        public char Delimiter { get; private set; }

        public StringList(char delimiter)
        {
            Delimiter = delimiter;
        }

        public StringList(string list, char delimiter) : this(delimiter)
        {
            // A null or empty string gives an empty list rather than one empty item; "a;;b" still
            // gives three items, the middle one empty.
            if (!String.IsNullOrEmpty(list))
            {
                AddRange(list.Split(delimiter));
            }
        }

        /// <summary>
        /// Items given as a sequence use ';' as the delimiter for ToString.
        /// </summary>
        public StringList(IEnumerable<string> items) : this(';')
        {
            AddRange(items);
        }

        public override string ToString()
        {
            return String.Join(Delimiter.ToString(), this);
        }
    }

    public class UrlList : List<IUrl>
    {
        public UrlList(IEnumerable<IUrl> urls) : base(urls)
        {
        }

        public UrlList FindFilesWithExtensionIn(string extensionList)
        {
            // Returns a new list in the same order and leaves this one unchanged;
            // Url.HasExtensionIn decides each match.
            return new UrlList(this.Where(u => u.HasExtensionIn(extensionList)));
        }
    }

    public static class Value
    {
        /// <summary>The value as an int, or defaultValue when it is not one.</summary>
        public static int GetIntValue(object value, int defaultValue)
        {
            if (value is int)
            {
                return (int)value;
            }
            int result;
            // Any other value is read through its ToString, trimmed, with the invariant culture: "
            // 42 " gives 42, while "4.2", "" and null give defaultValue.
            return value != null && Int32.TryParse(value.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }
    }

    public static class CoreCollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            // The items are copied to a list first, so adding a collection to itself does not
            // change it while it is being enumerated.
            foreach (T item in items.ToList())
            {
                collection.Add(item);
            }
        }

        public static void AddUnique<T>(this ICollection<T> collection, T item)
        {
            // Membership uses the collection's own Contains, so for a list it rests on the item's
            // Equals.
            if (!collection.Contains(item))
            {
                collection.Add(item);
            }
        }

        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            yield return item;
        }
    }

    public static class CoreStringExtensions
    {
        public static bool EqualsIgnoreCase(this string s, string other)
        {
            return String.Equals(s, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool ContainsIgnoreCase(this string s, string part)
        {
            return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool StartsWithIgnoreCase(this string s, string start)
        {
            return s.StartsWith(start, StringComparison.OrdinalIgnoreCase);
        }

        public static string ReplaceLastOccurrence(this string s, string find, string replace)
        {
            int index = s.LastIndexOf(find, StringComparison.Ordinal);
            // The search is ordinal, and with no match the string comes back unchanged: "a.b.c"
            // with "." and "_" gives "a.b_c".
            return index < 0 ? s : s.Remove(index, find.Length).Insert(index, replace);
        }
    }
}
