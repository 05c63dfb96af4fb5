using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// The asset form's "data" field (POST Organisations/{orgId}/Assets and the asset update): the asset's own fields,
    /// the sites it stands at (IncidentLocations) and its feature attribute values, FeatureIds[i] paired with
    /// AttributeValues[i].
    /// </summary>
    public class AssetDTO
    {
        public int Id { get; set; }
        public string UniqueAssetId { get; set; }
        public string Name { get; set; }
        public string Brand { get; set; }
        public string Model { get; set; }
        public string Description { get; set; }
        public int? AssetTypeId { get; set; }
        public string AssetType { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? CompanyId { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Location { get; set; }
        public List<int> IncidentLocations { get; set; }
        public List<int> FeatureIds { get; set; }
        public List<string> AttributeValues { get; set; }
    }

    /// <summary>An organisation's asset type (asset_types) with its form configuration.</summary>
    public class AssetTypesDBO
    {
        public int Id { get; set; }
        public string AssetType { get; set; }
        public int? OrganisationId { get; set; }
        public bool IsDefault { get; set; }
        public JToken Configuration { get; set; }
        public int Status { get; set; }
    }
}
