using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// UID format options: attribute and optional attribute lists, a separator, a minimum serial
    /// number held as text, and a standard short code count.
    /// </summary>
    public class QualityManagementV2UidFormatOptions
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public string SerialNumberMin { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
    }
}
