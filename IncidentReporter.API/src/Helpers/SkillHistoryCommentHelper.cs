/*
 * Turns skill-history rows into readable sentences and merges the rows from one save into a single
 * comment entry. GroupBySave runs BuildSentences on each row of a group and joins their sentences
 * in row order.
 */
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Helpers
{
    public static class SkillHistoryCommentHelper
    {
        /// <summary>
        /// Level changes are judged by id, and the level names are only displayed, so a row whose
        /// two ids are equal adds no level sentence. A non-blank note adds its own sentence
        /// regardless, so one row can yield two sentences.
        /// </summary>
        public static List<string> BuildSentences(UserSkillHistoryResponseDto row)
        {
            var list = new List<string>();
            var name = row.SkillName;

            var hadLevel  = row.OldSkillLevelId.HasValue;
            var hasLevel  = row.NewSkillLevelId.HasValue;

            if (!hadLevel && hasLevel)
            {
                list.Add(string.Format("{0} level was set to \"{1}\"", name, row.NewLevelName));
            }
            else if (hadLevel && !hasLevel)
            {
                list.Add(string.Format("{0} was removed (was \"{1}\")", name, row.OldLevelName));
            }
            else if (hadLevel && row.OldSkillLevelId != row.NewSkillLevelId)
            {
                list.Add(string.Format("{0} level has changed from \"{1}\" to \"{2}\"", name, row.OldLevelName, row.NewLevelName));
            }

            if (!string.IsNullOrWhiteSpace(row.Notes))
            {
                list.Add(string.Format("Note for {0} was set to \"{1}\"", name, row.Notes));
            }

            // Fallback: e.g. a "no change" history row
            if (list.Count == 0)
            {
                list.Add(string.Format("{0} was updated", name));
            }

            return list;
        }

        /// <summary>
        /// Rows belong to the same save only when ChangedBy and ChangedOn are exactly equal, so
        /// timestamps one tick apart form separate entries. The display name comes from the group's
        /// first row. Null input gives an empty list, and groups follow the order of their first
        /// rows.
        /// </summary>
        public static List<UserSkillHistoryCommentDto> GroupBySave(IEnumerable<UserSkillHistoryResponseDto> rows)
        {
            return (rows ?? Enumerable.Empty<UserSkillHistoryResponseDto>())
                .GroupBy(r => new { r.ChangedBy, r.ChangedOn })
                .Select(g => new UserSkillHistoryCommentDto
                {
                    ChangedBy     = g.Key.ChangedBy,
                    ChangedByName = g.First().ChangedByName,
                    ChangedOn     = g.Key.ChangedOn,
                    Comments      = g.SelectMany(BuildSentences).ToList()
                })
                .ToList();
        }
    }
}
