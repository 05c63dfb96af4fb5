/*
 * Holds a language's display name and code.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class LanguagesDBO
    {
        public string LanguageName { get; set; }
        public string LanguageCode { get; set; }      
    }

}
