using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Every field except Id is nullable, so a record can be saved or sent with only some values
    /// set.
    /// </summary>
    public class AppVersionDBO
    {
        public int Id { get; set; }
        public DeviceType? DeviceType { get; set; }
        public string Version { get; set; }
        public bool? IsDeprecated { get; set; }
        public bool? IsLatestVersion { get; set; }
        public string Description { get; set; }
        public string ReleaseNotes { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        /// <summary>
        /// IsTelmevo starts as false rather than null, so an object built in code always has a value
        /// for it.
        /// </summary>
        public bool? IsTelmevo { get; set; } = false;
    }

    /// <summary>
    /// The device type here is a string, while AppVersionDBO holds it as the DeviceType enum.
    /// </summary>
    public class AppVersionsFilter
    {
        public string DeviceType { get; set; }
        public string Version { get; set; }
        public bool? IsLatestVersion { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// Like the other IsTelmevo flags, this starts as false unless a caller sets it.
        /// </summary>
        public bool? IsTelmevo { get; set; } = false;
    }

    /// <summary>
    /// This has the paging, search and sort fields of AppVersionsFilter, without the device,
    /// version and latest-version filters.
    /// </summary>
    public class FilterAppVersion
    {
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public bool? IsTelmevo { get; set; } = false;
    }
}
