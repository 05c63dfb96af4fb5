/*
 * Describes an organisation, division and location by id and name, together with a list of
 * checklists; the ids are nullable.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ProductSupportDBO
    {
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public int? DivisionId { get; set; }
        public string DivisionName { get; set; }
        public int? LocationId { get; set; }
        public string LocationName { get; set; }
        public List<CheckListDBO> Checklists { get; set; }
    }
}
