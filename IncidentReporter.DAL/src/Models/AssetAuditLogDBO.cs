/*
 * Shapes for asset audit entries and asset history: a flat, all-string snapshot of an asset, an
 * asset type with a free-form JSON configuration, and a history comment row with its author's name
 * and picture.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Every field, AssetId and Status included, is a string, so numeric ids and status are held as
    /// text.
    /// </summary>
    public class AuditLogAssetDBO
    {
        public string Sites { get; set; }
        public string Projects { get; set; }
        public string AssetId { get; set; }
        public string Name { get; set; }
        public string Brand { get; set; }
        public string Model { get; set; }
        public string Status { get; set; }
        public string AssetType { get; set; }
        public string Description { get; set; }
    }

    public class AuditLogAssetTypeDto
    {
        public string AssetType { get; set; }
        /// <summary>
        /// JObject accepts any JSON object, so no fixed schema is enforced for the configuration.
        /// </summary>
        public JObject Configuration { get; set; }
    }

    public class AssetHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public AssetEntityType EntityType { get; set; }
        [NoEmoji] public string Comments { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedById { get; set; }
        public string CommentedByDisplayName { get; set; }
        /// <summary>
        /// A plain int here, unlike the RecordStatus enum used by the DBO rows in Asset.cs.
        /// </summary>
        public int Status { get; set; }
        public string CreatedByPicture { get; set; }
    }
}
