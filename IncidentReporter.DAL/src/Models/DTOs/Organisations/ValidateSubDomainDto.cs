/*
 * Pairs a sub-domain check request with its response, which reports validity, the matching
 * organisation's id, name and banner, and two captcha flags.
 */
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.Organisations
{
    public class ValidateSubDomainRequestDto
    {
        /// <summary>
        /// Required rejects null, empty or whitespace-only text, and StringLength caps the value at
        /// 255 characters; each failure reports the upper-case code as its message.
        /// </summary>
        [Required(ErrorMessage = "SUB_DOMAIN_IS_REQUIRED")]
        [StringLength(255, ErrorMessage = "SUB_DOMAIN_MAX_LENGTH_EXCEEDED")]
        public string SubDomain { get; set; }
    }

    public class ValidateSubDomainResponseDto
    {
        public int? Id { get; set; }
        public string OrganisationName { get; set; }
        public string OrganisationBanner { get; set; }
        public string SubDomain { get; set; }
        public bool IsValid { get; set; }
        public bool IsCaptchaRequiredForPortal { get; set; }
        public bool IsCaptchaRequiredForApp { get; set; }
    }
}
