using System;
using System.Linq;
using System.Text;

namespace Peldenor.Core
{
    /// <summary>
    /// Search and replace on strings with a chosen comparison.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Replaces every occurrence of each value, in the order given, with the replacement.
        /// </summary>
        public static string ReplaceAll(this string text, string replacement, StringComparison comparison, params string[] values)
        {
            foreach (string value in values.Where(v => !string.IsNullOrEmpty(v)))
            {
                var builder = new StringBuilder();
                int start = 0;
                int index;
                while ((index = text.IndexOf(value, start, comparison)) >= 0)
                {
                    builder.Append(text, start, index - start).Append(replacement);
                    start = index + value.Length;
                }
                text = builder.Append(text, start, text.Length - start).ToString();
            }
            return text;
        }

        public static bool ContainsAny(this string text, StringComparison comparison, params string[] values)
        {
            return values.Any(v => !string.IsNullOrEmpty(v) && text.IndexOf(v, comparison) >= 0);
        }
    }
}
