/*
 * Request, filter and result shapes for contractor companies: create and update bodies with
 * validation limits, list filters, a list result, and rows that link a company to permit job
 * types, sites, attachments and search results. Validation comes only from DataAnnotations
 * attributes, whose ErrorMessage values are constant codes rather than readable sentences. The
 * update body differs from the create body in that it also carries attachments to delete and
 * contractor users to remove.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Declares no members.
    /// </summary>
    public class ContractorDBO
    {
    }

    public class CreateCompanyDTO
    {
        /// <summary>
        /// StringLength counts characters and treats null as valid, so an omitted name passes,
        /// while a 256-character name fails with COMPANY_NAME_MAX_LENGTH_EXCEEDED.
        /// </summary>
        [StringLength(255, ErrorMessage = "COMPANY_NAME_MAX_LENGTH_EXCEEDED")]
        public string CompanyName { get; set; }

        [StringLength(50, ErrorMessage = "COMPANY_SHORT_CODE_MAX_LENGTH_EXCEEDED")]
        public string CompanyShortCode { get; set; }

        public int CompanyTypeId { get; set; }

        /// <summary>
        /// IsActive is an int rather than a bool, so any integer value binds.
        /// </summary>
        public int IsActive { get; set; }

        [StringLength(200, ErrorMessage = "COMPANY_ADDRESS_MAX_LENGTH_EXCEEDED")]
        public string Address { get; set; }

        [StringLength(200, ErrorMessage = "COMPANY_WEBSITE_MAX_LENGTH_EXCEEDED")]
        public string Website { get; set; }

        [StringLength(1024, ErrorMessage = "COMPANY_OTHERDETAILS_MAX_LENGTH_EXCEEDED")]
        public string OtherDetails { get; set; }
        
        // Type of Permits mapping
        public List<TypeOfPermitDTO> TypeOfPermits { get; set; }
        
        // Site assignments
        public List<int> SiteIds { get; set; }
        
        /// <summary>
        /// Plain id lists; nothing in this class rejects duplicates or an empty list.
        /// </summary>
        public List<int> ContractorUserIds { get; set; }

        public List<int> KeyContactIds { get; set; }
    }

    public class UpdateCompanyDTO
    {
        [StringLength(255, ErrorMessage = "COMPANY_NAME_MAX_LENGTH_EXCEEDED")]
        public string CompanyName { get; set; }

        [StringLength(50, ErrorMessage = "COMPANY_SHORT_CODE_MAX_LENGTH_EXCEEDED")]
        public string CompanyShortCode { get; set; }

        public int CompanyTypeId { get; set; }

        public int IsActive { get; set; }

        [StringLength(200, ErrorMessage = "COMPANY_ADDRESS_MAX_LENGTH_EXCEEDED")]
        public string Address { get; set; }

        [StringLength(200, ErrorMessage = "COMPANY_WEBSITE_MAX_LENGTH_EXCEEDED")]
        public string Website { get; set; }

        [StringLength(1024, ErrorMessage = "COMPANY_OTHERDETAILS_MAX_LENGTH_EXCEEDED")]
        public string OtherDetails { get; set; }
        
        // Type of Permits mapping
        public List<TypeOfPermitDTO> TypeOfPermits { get; set; }
        
        // Site assignments
        public List<int> SiteIds { get; set; }
        
        /// <summary>
        /// The two attachment removal fields are plain strings, unlike the id lists beside them, so
        /// their format is set wherever they are read.
        /// </summary>
        public string DeleteAttachments { get; set; }
        public string DeleteAssociatedAttachments { get; set; }
        public List<int> KeyContactIds { get; set; }
        public List<int> ContractorUserIds { get; set; }
        /// <summary>
        /// Only the update body has a removal list for contractor users.
        /// </summary>
        public List<int> DeleteContractorUserIds { get; set; }
    }

    public class ContractorsFilterParam
    {
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// int? lets the active filter be left out; SiteIds and CompanyTypeIds are lists, so
        /// several values can be chosen at once.
        /// </summary>
        public int? IsActive { get; set; }
        public List<int> SiteIds { get; set; }
        public List<int> CompanyTypeIds { get; set; }
        public bool IsContractorListPage { get; set; }
    }

    public class ContractorListDTO
    {
        /// <summary>
        /// TotalRecords is set separately, not derived from the length of Contractors.
        /// </summary>
        public List<CompanyDBO> Contractors { get; set; }
        public int TotalRecords { get; set; }
    }

    public class ExportContractorsFilter : ContractorsFilterParam
    {
        public List<string> Column { get; set; }
    }

    public class TypeOfPermitDTO
    {
        public int JobTypeId { get; set; }

        /// <summary>
        /// Capped at 100 characters; JobTypeId has no limit or range check.
        /// </summary>
        [StringLength(100, ErrorMessage = "JOB_TYPE_NAME_MAX_LENGTH_EXCEEDED")]
        public string JobTypeName { get; set; }
    }

    public class ContractorAttachmentDTO
    {
        /// <summary>
        /// Every field is nullable, so a partly filled attachment still binds; only Path has a
        /// length cap, of 500 characters.
        /// </summary>
        public int? Id { get; set; }
        public EntityType? EntityType { get; set; }
        public int? EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }

        [StringLength(500, ErrorMessage = "ATTACHMENT_URL_MAX_LENGTH_EXCEEDED")]
        public string Path { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// Flat join rows that pair a company with one job type, or with one site, and repeat that name
    /// on each row.
    /// </summary>
    public class CompanyJobTypeMapDTO
    {
        public int CompanyId { get; set; }
        public int JobTypeId { get; set; }
        public string JobTypeName { get; set; }
    }

    public class CompanySiteDTO
    {
        public int CompanyId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
    }

    public class CompanySearchResultDto
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public bool IsLinkedToSite { get; set; }
    }

    public class CompanyDuplicateDetailsDto
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
    }

    /// <summary>
    /// The body carries only the site id; the company is not part of it.
    /// </summary>
    public class LinkCompanyToSiteRequestDto
    {
        public int SiteId { get; set; }
    }
}
