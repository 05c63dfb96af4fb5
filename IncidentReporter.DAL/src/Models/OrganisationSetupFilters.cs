using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Query filter of GET FieldStaff: the organisations, divisions and sites whose field staff
    /// are listed (DivisionsRepo.GetAllFieldStaff).
    /// </summary>
    public class FieldStaffFilter
    {
        public List<int> OrgId { get; set; }
        public List<int> DivisionId { get; set; }
        public List<int?> LocationId { get; set; }
    }

    /// <summary>
    /// Query filter of the organisations' data list: country and package, each optional
    /// (OrganisationRepo.GetOrganisationsData).
    /// </summary>
    public class OrganisationFilter
    {
        public int? CountryId { get; set; }
        public int? PackageId { get; set; }
    }
}
