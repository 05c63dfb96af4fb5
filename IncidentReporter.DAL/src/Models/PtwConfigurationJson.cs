/*
 * Object model for the JSON body of a permit configuration: each Section holds ranked Checks, and
 * each check may carry selectable options, signature and check settings, and a parent check id.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class MatrixValue
    {
        public int X { get; set; }
        public int Y { get; set; }
        public object Val { get; set; }
    }

    public class CheckOption
    {
        public int OptionId { get; set; }
        public string OptionText { get; set; }
    }

    public class Checks
    {
        public int Id { get; set; }

        [JsonProperty("Check")]
        public string Check { get; set; }
        public string CreatedOn { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Typed as object, so Newtonsoft keeps whatever JSON shape the check's value has, either a
        /// primitive or a JSON token, instead of forcing one type.
        /// </summary>
        public object Value { get; set; }
        public int IsMandatory { get; set; }
        public int Rank { get; set; }
        public List<CheckOption> CheckOptions { get; set; }
        public SignatureConfiguration SignatureConfiguration { get; set; }
        public CheckConfiguration CheckConfiguration { get; set; }
        public int ParentCheckId { get; set; }
    }

    public class Section
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string SectionType { get; set; }
        public string CreatedOn { get; set; }
        public int Status { get; set; }
        public int Rank { get; set; }
        public bool AllowAttachments { get; set; }
        public Dictionary<string, bool> FileUploadControl { get; set; }
        public List<Checks> Checks { get; set; }
        public int MandatoryChecksCount { get; set; }
        /// <summary>
        /// Starts as an empty list, so a section built in code, or read from JSON that lacks this
        /// key, still has a non-null file list.
        /// </summary>
        public List<FileDetail> SectionFiles { get; set; } = new List<FileDetail>();
    }
}
