/*
 * Holds a check's signature setup, labels and declaration, and who signed it, with their role id,
 * mobile number and sign time.
 */
namespace IncidentReporter.DAL.Models
{
    using System;

    public class MocCheckSignatureConfiguration
    {
        public string Labels { get; set; }
        public string Declaration { get; set; }
        public Int32 SignedUserId { get; set; }
        public string SignedUserName { get; set; }
        public DateTime? SignedDateAndTime { get; set; }
        public int SignedMimetoRoleId { get; set; }
        public string SignedMobileNumber { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays distinct from false.
        /// </summary>
        public bool? IsRejected { get; set; }
    }
}
