using IncidentReporter.DAL.Models;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Repositories
{
    public partial class MocRepo
    {
        /// <summary>The organisation's active MOC categories (id and name), as the dashboard reports name them.</summary>
        public List<MocCategoryDBO> GetMocCategoriesByOrgId(int orgId)
        {
            return QueryList<MocCategoryDBO>(@"SELECT id AS Id, category_name AS CategoryName, organisation_id AS OrganisationId, status AS Status
                FROM moc_categories WHERE organisation_id = @OrgId AND status = @Status ORDER BY category_name",
                new { OrgId = orgId, Status = (int)RecordStatus.Active });
        }
    }
}
