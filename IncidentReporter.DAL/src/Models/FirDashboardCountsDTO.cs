/*
 * Models FIR dashboard counts for one site, for many sites, and in a regrouped form.
 * MultiSiteFirDashboardCountsDTO adds a site id and name to the single-site counts.
 * MultiSiteFirTransformedDTO turns the same four metrics around, holding one list of site and
 * value pairs per metric, each built from SiteValueDTO.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class FirDashboardCountsDTO
    {
        /// <summary>
        /// Starts as an empty dictionary, so callers can add keys without a null check. The keys
        /// are free-form strings that this type does not fix.
        /// </summary>
        public Dictionary<string, int> Counts { get; set; } = new Dictionary<string, int>();

        public int FacOHC { get; set; }

        public int FacHosp { get; set; }

        public int FireOtherIncidents { get; set; }

        public int ReportableInjuries { get; set; }
    }

    public class MultiSiteFirDashboardCountsDTO : FirDashboardCountsDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
    }

    public class MultiSiteFirTransformedDTO
    {
        public List<SiteValueDTO> FacOHC { get; set; }
        public List<SiteValueDTO> FacHosp { get; set; }
        public List<SiteValueDTO> ReportableInjuries { get; set; }
        public List<SiteValueDTO> FireOtherIncidents { get; set; }   
    }

    /// <summary>
    /// One site's value for a single metric, such as its FacHosp count.
    /// </summary>
    public class SiteValueDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int Value { get; set; }
    }
}
