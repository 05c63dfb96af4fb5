/*
 * Maps section names to module ids regardless of case. The lookup is built once at construction,
 * and every query is answered from it. ResolveExact does a single lookup. ResolveLoose retries
 * that lookup with a trimmed spelling and with plural and singular spellings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Resolves a case-insensitive string section name to a <see cref="DependencyRuleMimetoModuleRow.Id"/>.
    /// When several modules share a name, the lowest id wins.
    /// </summary>
    public class MimetoModuleNameResolver
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "Tasks" and "tasks" share one entry.
        /// </summary>
        private readonly Dictionary<string, int> _idByName;

        public MimetoModuleNameResolver(IEnumerable<DependencyRuleMimetoModuleRow> modules)
        {
            // Null input, null rows and rows with a null or empty name are dropped. Rows (7,
            // "Tasks") and (3, "tasks") collapse into one key mapped to 3.
            _idByName = (modules ?? Enumerable.Empty<DependencyRuleMimetoModuleRow>())
                .Where(m => m != null && !string.IsNullOrEmpty(m.Name))
                .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.Min(m => m.Id),
                    StringComparer.OrdinalIgnoreCase);
        }

        public int? ResolveExact(string name)
        {
            if (!string.IsNullOrEmpty(name) && _idByName.TryGetValue(name, out var id))
            {
                return id;
            }

            return null;
        }

        /// <summary>
        /// Tolerates client plural/singular variants (e.g. "DGField" vs "DGFields") by
        /// also probing trim/plural/singular spellings. Never introduces a synthetic name.
        /// </summary>
        public int? ResolveLoose(string name)
        {
            // A whitespace-only name returns null here, before trimming is attempted.
            var exact = ResolveExact(name);
            if (exact.HasValue || string.IsNullOrWhiteSpace(name))
            {
                return exact;
            }

            var trimmed = name.Trim();
            var trimmedId = ResolveExact(trimmed);
            if (trimmedId.HasValue)
            {
                return trimmedId;
            }

            // Variants are probed in order and the first hit wins. For "DGFields", it tries
            // "DGFieldss", then "DGFieldses", and the "es" strip leaves it unchanged, so last
            // comes "DGField".
            var variants = new[]
            {
                trimmed + "s",
                trimmed + "es",
                StripSuffix(trimmed, "es"),
                StripSuffix(trimmed, "s")
            };

            foreach (var variant in variants)
            {
                // Skips variants that equal the trimmed name, which was already tried, and empty
                // results such as stripping "s" from "s".
                if (string.IsNullOrEmpty(variant) || string.Equals(variant, trimmed, StringComparison.Ordinal))
                {
                    continue;
                }

                var resolved = ResolveExact(variant);
                if (resolved.HasValue)
                {
                    return resolved;
                }
            }

            return null;
        }

        private static string StripSuffix(string value, string suffix)
        {
            // The suffix match ignores case, so "TASKS" loses its final "S".
            return value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? value.Substring(0, value.Length - suffix.Length)
                : value;
        }
    }
}
