namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Filter to get app versions
    /// </summary>
    public class AppVersionsFilter
    {
        /// <summary>
        /// Device type filter
        /// </summary>
        public string DeviceType
        {
            // Null when the caller leaves this field out of the request.
            get;
            set;
        }

        /// <summary>
        /// Version filter
        /// </summary>
        public string Version
        {
            get;
            set;
        }

        /// <summary>
        /// Get only latest version filter
        /// </summary>
        public bool? IsLatestVersion
        {
            // Nullable, so an omitted value stays null and can be told apart from an explicit
            // false.
            get;
            set;
        }
    }
}
