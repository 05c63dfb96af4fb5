/*
 * Turns grouped per-site training query rows into TrainingMetric objects keyed by site id, holding
 * trained counts, headcounts and hours for on-role and off-role staff, plus their average hours
 * per head.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        /// <summary>
        /// Both Completed8Hrs counts are always set to 0 here, whatever the rows contain.
        /// </summary>
        private static Dictionary<int, TrainingMetric> BuildMetricsFromMain(IEnumerable<dynamic> results)
        {
            // A site id seen twice keeps the later row, because the indexer assignment overwrites
            // the earlier entry.
            var dict = new Dictionary<int, TrainingMetric>();
            foreach (dynamic r in results)
            {
                int siteId = (int)r.SiteId;
                int onRolePeople = ToInt(r.OnRoleTrainedCount);
                int offRolePeople = ToInt(r.OffRoleTrainedCount);
                int onRoleTotalPeople = ToInt(r.OnRoleTotalPeople);
                int offRoleTotalPeople = ToInt(r.OffRoleTotalPeople);
                double onRoleHours = ToDouble(r.OnRoleHours);
                double offRoleHours = ToDouble(r.OffRoleHours);

                // Averages divide hours by the site's total headcount, not by people trained, so
                // untrained staff lower the figure: 40 hours over 10 staff gives 4. A zero
                // headcount yields 0 rather than a division by zero.
                dict[siteId] = new TrainingMetric
                {
                    OnRolePeopleTrained = onRolePeople,
                    OnRoleHours = onRoleHours,
                    OnRoleTotalPeople = onRoleTotalPeople,
                    OnRolePeopleCompleted8Hrs = 0,
                    OnRoleAverageHours = onRoleTotalPeople > 0 ? onRoleHours / onRoleTotalPeople : 0,
                    OffRolePeopleTrained = offRolePeople,
                    OffRoleHours = offRoleHours,
                    OffRoleTotalPeople = offRoleTotalPeople,
                    OffRolePeopleCompleted8Hrs = 0,
                    OffRoleAverageHours = offRoleTotalPeople > 0 ? offRoleHours / offRoleTotalPeople : 0
                };
            }
            // An empty input gives an empty dictionary.
            return dict;
        }
    }
}
