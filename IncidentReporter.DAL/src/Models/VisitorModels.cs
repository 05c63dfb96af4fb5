using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>A kind of visit an organisation receives (visitor_visit_types; a row without an organisation is offered to all).</summary>
    public class VisitorVisitTypeDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? OrganisationId { get; set; }
    }

    /// <summary>A state a visit request can be in (the VisitStatus values).</summary>
    public class VisitorRequestStatusDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A visitor of the organisation (user_organisation_visitors) with the user's and the host's names.</summary>
    public class VisitorListItemDTO : UserOrganisationVisitorDBO
    {
        public string DisplayName { get; set; }
        public string MobileNumber { get; set; }
        public string CountryCode { get; set; }
        public string PersonToVisitName { get; set; }
    }
}
