using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Site-resolution rules for skills.
    /// </summary>
    public static class SkillSiteHelper
    {
        public const int AllSites = -1;

        /// <summary>No sites ⇒ -1 (All Sites); explicit -1 wins over other IDs.</summary>
        public static List<int> Normalise(IEnumerable<int> requested)
        {
            // Duplicates are dropped; a null request counts as empty.
            var list = requested == null ? new List<int>() : requested.Distinct().ToList();
            return (list.Count == 0 || list.Contains(AllSites))
                ? new List<int> { AllSites }
                : list;
        }

        /// <summary>Requested site IDs (other than -1) that the caller cannot access.</summary>
        public static List<int> NotAccessible(IEnumerable<int> normalised, IEnumerable<int> accessible)
        {
            var allowed = new HashSet<int>(accessible ?? Enumerable.Empty<int>());
            // All Sites is never reported as inaccessible.
            return normalised.Where(id => id != AllSites && !allowed.Contains(id)).ToList();
        }

        /// <summary>
        /// True when a skill tagged with skillSiteIds (from a user) covers a category
        /// tagged with categorySiteIds. All-Sites covers everything; an unassigned
        /// category (null/empty) is only covered by All Sites.
        /// </summary>
        public static bool Covers(IEnumerable<int> skillSiteIds, IEnumerable<int> categorySiteIds)
        {
            var skillSites = new HashSet<int>(skillSiteIds ?? Enumerable.Empty<int>());
            if (skillSites.Contains(AllSites)) return true;

            // Normalising turns an empty category list into All Sites, which the next check
            // rejects, so an unassigned category is only covered by a skill holding All Sites.
            var categorySites = Normalise(categorySiteIds);
            // Every category site must be in the skill's sites; e.g. skill {1,2} covers category
            // {1} but not {1,3}.
            return !categorySites.Contains(AllSites)
                   && categorySites.All(skillSites.Contains);
        }
    }
}
