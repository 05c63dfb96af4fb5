using Dapper;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {
        /// <summary>
        /// Stores one active status of an organisation in a module's status table (incident_statuses,
        /// moc_organisation_statuses, pssr_organisation_statuses: the columns the three have in common).
        /// </summary>
        public Task<int> InsertOrganisationStatusAsync(string statusTable, int orgId, string name, string pastTenseName, int position)
        {
            return ExecuteAsync("INSERT INTO " + statusTable + @" (organisation_id, name, past_tense_name, position, status)
                VALUES (@OrgId, @Name, @PastTenseName, @Position, 1);",
                new { OrgId = orgId, Name = name, PastTenseName = pastTenseName, Position = position });
        }
    }
}
