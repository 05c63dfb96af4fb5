/*
 * Plain data shapes for an inspection's check configuration: InspectionCheckConfig holds
 * InspectionSection items, each section holds InspectionSectionCheck items, and each check can
 * nest more checks through SubChecks, forming a tree of any depth. Sections and checks each carry
 * an integer Rank. None of these types contain logic, so nothing here keeps MandatoryChecksCount
 * in step with Checks.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InspectionCheckConfig
    {
        public List<InspectionSection> Sections { get; set; }
    }

    public class InspectionSection
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string SectionType { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Status { get; set; }
        public int Rank { get; set; }
        public bool AllowAttachments { get; set; }
        public Dictionary<string, bool> FileUploadControl { get; set; }
        public List<InspectionSectionCheck> Checks { get; set; }
        public int MandatoryChecksCount { get; set; }
        public List<FileDetail> SectionFiles { get; set; }
        public bool IsMainSection { get; set; }
        public bool IsMandatoryAttachment { get; set; }
        public bool IsSectionTable { get; set; }
        public bool AllowTaskAssociation { get; set; }
        public TableConfig TableConfig { get; set; }
    }
    public class InspectionSectionCheck
    {
        public int Id { get; set; }
        public string Check { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Typed as object, so its runtime type depends on what was assigned, and readers must test
        /// or cast it before use.
        /// </summary>
        public object Value { get; set; }
        public string FileType { get; set; }
        /// <summary>
        /// An int rather than a bool, so values other than 0 and 1 can be stored; nothing in this
        /// type limits the range.
        /// </summary>
        public int IsMandatory { get; set; }
        /// <summary>
        /// Same type as the parent, so checks nest recursively; code walking the tree must stop on
        /// both null and empty lists.
        /// </summary>
        public List<InspectionSectionCheck> SubChecks { get; set; }
        public List<CheckOptionDTO> CheckOptions { get; set; }
        public InspectionCheckSignatureConfiguration SignatureConfiguration { get; set; }
        public int Rank { get; set; }
        public EquationCheckConfiguration EquationCheckConfiguration { get; set; }
    }
    public class InspectionCheckSignatureConfiguration
    {
        public string Labels { get; set; }
        public string Declaration { get; set; }
        public int SignedUserId { get; set; }
        public string SignedUserName { get; set; }
        /// <summary>
        /// Nullable, unlike CreatedOn on sections, so an unset value stays distinct from
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? SignedDateAndTime { get; set; }
        public int SignedMimetoRoleId { get; set; }
        public int? DepartmentId { get; set; }
        public string SignedMobileNumber { get; set; }
        public bool? IsRejected { get; set; }
        public int? InspectionStatusId { get; set; }
        public string InspectionStatusName { get; set; }
        public bool IsAssignedToMandatory { get; set; }
        public int? AssignedToUserId { get; set; }

    }

}
