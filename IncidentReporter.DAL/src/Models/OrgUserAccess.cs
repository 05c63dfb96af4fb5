/*
 * Bundles a list of sites with a list of field staff, and holds a separate category id and name
 * pair.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class OrgUserAccess
    {
        public List<IncidentSitesDBO> Sites { get; set; }
        public List<FieldStaffDBO> FieldStaff { get; set; }
    }

    public class CategoryDropDownDTO
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
    }
}
