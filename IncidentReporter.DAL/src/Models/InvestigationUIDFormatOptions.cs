/*
 * Gives options for formatting investigation UIDs: required and optional attribute lists, a
 * separator, a minimum serial number held as text, and a count of standard short codes.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationUIDFormatOptions
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public string SerialNumberMin { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
    }
}
