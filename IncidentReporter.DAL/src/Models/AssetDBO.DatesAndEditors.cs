using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>The asset members AssetsBLL fills for an asset's detail and stores from the asset form.</summary>
    public partial class AssetDBO
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
    }
}
