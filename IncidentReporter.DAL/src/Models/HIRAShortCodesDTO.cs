/*
 * Short codes and format options for building HIRA identifiers. It holds the organisation, site
 * and type short codes, plus attribute lists, separators and optional attributes for the UID
 * format and the document number format.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class HIRAShortCodesDTO
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get;set; }
        public string HiraTypeShortCode { get;set; }
    }
    public class HiraUIDFormatOptions
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        
        public List<string> OptionalAttributes { get; set; }
        
        public int NumberOfStandardShortCodes { get; set; }
    }

    public class HIRADocumentFormatOptions
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        /// <summary>
        /// Serial number bounds are held as strings, so any numeric comparison needs them parsed
        /// first.
        /// </summary>
        public string SerialNumberMin { get; set; }
        public string SerialNumberMax { get; set; }

        public List<string> OptionalAttributes { get; set; }
        
        public int NumberOfStandardShortCodes { get; set; }
        
        /// <summary>
        /// Typed as int, not bool, so it carries a numeric flag value.
        /// </summary>
        public int IsSerialNumberFixed { get; set; }
    }

    public class HIRAFlag
    {
        public int MimetoModuleId { get; set; }
        public HIRADocumentFormatOptions? HIRADocumentFormatOptions { get; set; }
        
    }
}
