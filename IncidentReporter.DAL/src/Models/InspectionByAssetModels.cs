/*
 * Read shapes for the inspection-by-asset lookup: one inspection summary row, the asset types and
 * processes linked to an inspection type, and the filter for an asset's inspection list. They
 * carry data only.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InspectionByAssetResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public string InspectionType { get; set; }
        public string InspectionStatus { get; set; }
        public string SiteName { get; set; }
        public string RaisedByName { get; set; }
        /// <summary>
        /// This is the value the list is ordered on, newest first.
        /// </summary>
        public DateTime CreatedOn { get; set; }
    }

    public class InspectionTypeAssetTypeDTO
    {
        public int AssetTypeId { get; set; }
        public string AssetTypeName { get; set; }
    }

    public class InspectionTypeProcessDto
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
    }

    /// <summary>
    /// Filter of an asset's inspections (GET Inspections/Asset/{assetId}): at most Top, newest first.
    /// </summary>
    public class InspectionByAssetIdFilterDto
    {
        /// <summary>
        /// This defaults to 0 when the client omits it, and nothing here requires a positive value.
        /// </summary>
        public int Top { get; set; }
    }
}
