/*
 * Lookup rows and filter inputs for asset lists, asset dropdowns and asset usage statistics
 * reports.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AssetListDTO
    {
        public int Id { get; set; }
        public string AssetName { get; set; }
    }

    public class AssetDropdownDTO
    {
        public int AssetId { get; set; }
        public string AssetName { get; set; }
        public string UniqueAssetId { get; set; }
    }

    public class AssetDropdownFilter
    {
        /// <summary>
        /// Each id is nullable, so any of them can be left out, and ProjectIds allows several
        /// projects at once.
        /// </summary>
        public int? AssetTypeId { get; set; }
        public int? SiteId { get; set; }
        public int? CompanyId { get; set; }
        public List<int> ProjectIds { get; set; }
    }

    public class AssetsFilter
    {
        /// <summary>
        /// Lists allow several asset types, organisations and locations at once; IsActive is a
        /// nullable bool, so it has a third, unset state besides true and false.
        /// </summary>
        public List<int> AssetTypeId { get; set; }
        public List<int> OrgId { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<int> LocationId { get; set; }
        public Role? Role { get; set; }
        public List<string> Column { get; set; }
        public bool? IsActive { get; set; }
    }

    public class AssetStatReportFilter
    {
        public int? AssetId { get; set; }
        /// <summary>
        /// Months are strings and years are ints, so a range is given as two month and year pairs.
        /// </summary>
        public string StartMonth { get; set; }
        public int StartYear { get; set; }
        public string EndMonth { get; set; }
        public int EndYear { get; set; }
    }
}
