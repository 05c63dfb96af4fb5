/*
 * Plain data holder pairing one incident id with one asset id, plus audit fields, a status and an
 * asset name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Links an incident to an asset.
    /// </summary>
    public class IncidentManagementIncidentAssetDBO
    {
        public int Id { get; set; }
        public int IncidentId { get; set; }
        public int AssetId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// Nullable, unlike the creation pair, so a row may carry no modification data.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string AssetName { get; set; }
    }
}
