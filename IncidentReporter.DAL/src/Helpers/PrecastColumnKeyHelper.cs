/*
 * Turns a free-text column label into a lowercase underscore key, and makes a key unique against
 * keys already in use. The two methods are independent. Feeding a Slugify result into
 * EnsureUniqueKey covers an empty slug through the fallback key.
 */
using System.Collections.Generic;
using System.Text;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Derives machine keys for precast user-defined columns.
    /// </summary>
    public static class PrecastColumnKeyHelper
    {
        private const string FallbackKey = "column";

        /// <summary>
        /// Trims and lowercases the label, keeps letters and digits, and collapses each run of
        /// other characters into one underscore; underscores at either end are then trimmed. For
        /// example "  Casting Date (Plan) " gives casting_date_plan. A blank label gives an empty
        /// string.
        /// </summary>
        public static string Slugify(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            var lastWasUnderscore = false;
            var source = label.Trim().ToLowerInvariant();

            foreach (var ch in source)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(ch);
                    lastWasUnderscore = false;
                }
                else if (!lastWasUnderscore)
                {
                    builder.Append('_');
                    lastWasUnderscore = true;
                }
            }

            return builder.ToString().Trim('_');
        }

        /// <summary>
        /// Returns baseKey if it is unused. Otherwise it tries _2, _3 and so on until a key is
        /// free; with level and level_2 taken, level gives level_3. Membership uses the
        /// collection's own comparer.
        /// </summary>
        public static string EnsureUniqueKey(string baseKey, ICollection<string> existingKeys)
        {
            if (string.IsNullOrEmpty(baseKey))
            {
                baseKey = FallbackKey;
            }

            if (existingKeys == null || !existingKeys.Contains(baseKey))
            {
                return baseKey;
            }

            var suffix = 2;
            string candidate;
            do
            {
                candidate = baseKey + "_" + suffix;
                suffix++;
            }
            while (existingKeys.Contains(candidate));

            return candidate;
        }
    }
}
