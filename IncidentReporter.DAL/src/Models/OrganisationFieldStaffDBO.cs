/*
 * Extends UserDBO with a list of FieldStaffDBO divisions and a UserId kept separately from the
 * inherited Id.
 */
using System.Collections.Generic;


namespace IncidentReporter.DAL.Models
{
    public class OrganisationFieldStaffDBO : UserDBO
    {  
        public List<FieldStaffDBO> ResponsibleDivisions { get; set; }
        public int? UserId { get; set; }
    }
}
