using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// UID format of the FIR module, kept in the organisation's page flags.
    /// </summary>
    public class FirUidFormatOptions
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
    }
}
