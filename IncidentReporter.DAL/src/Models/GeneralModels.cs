/*
 * Describes a MOC form section and its checks. A section holds ranked checks, attachment settings
 * and its files. Each check carries its answer, options and an optional grid and signature
 * configuration. A separate type reports whether an input passed validation, with a message and
 * the category and status names.
 */
namespace IncidentReporter.DAL.Models
{
    using System;
    using System.Collections.Generic;

    public class MocSection
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string SectionType { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Status { get; set; }
        public int Rank { get; set; }
        public bool AllowAttachments { get; set; }
        /// <summary>
        /// Maps a string key to an on/off flag; this class does not fix which keys appear.
        /// </summary>
        public Dictionary<string, bool> FileUploadControl { get; set; }
        public List<MocSectionCheck> Checks { get; set; }
        /// <summary>
        /// Stored as its own property, so it is not recomputed when Checks changes and can disagree
        /// with it.
        /// </summary>
        public int MandatoryChecksCount { get; set; }
        public List<FileDetail> SectionFiles { get; set; }
    }

    public class MocSectionCheck
    {
        public int Id { get; set; }
        public string Check { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Typed as object, so an answer can hold any value shape and readers must inspect or cast
        /// it.
        /// </summary>
        public Object Value { get; set; }
        /// <summary>
        /// An int rather than a bool, so the flag is read by comparing numbers.
        /// </summary>
        public int IsMandatory { get; set; }
        public List<MocCheckOption> CheckOptions { get; set; }
        public MocCheckConfiguration CheckConfiguration { get; set; }
        public MocCheckSignatureConfiguration SignatureConfiguration { get; set; }
    }

    public class MocCheckOption
    {
        public int OptionId { get; set; }
        public string OptionText { get; set; }
    }

    public class MocInputValidation
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public string CategoryName { get; set; }
        public string StatusName { get; set; }
    }
}
