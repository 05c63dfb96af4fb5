/*
 * Holds two attribute lists, a separator string and a stored count of standard short codes.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitUIDFormatOptions 
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
        
        
        
    }
}
