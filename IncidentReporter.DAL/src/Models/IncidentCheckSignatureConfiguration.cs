/*
 * Holds the signature state of an incident check: label and declaration text, and who signed,
 * when, under which role id and with which mobile number.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class IncidentCheckSignatureConfiguration
    {
        public string Labels { get; set; }
        public string Declaration { get; set; }
        public int? SignedUserId { get; set; }
        public string SignedUserName { get; set; }
        public DateTime? SignedDateAndTime { get; set; }
        public int SignedMimetoRoleId { get; set; }
        public string SignedMobileNumber { get; set; }
        /// <summary>
        /// Nullable, so a check that has not been decided can hold no rejection value.
        /// </summary>
        public bool? IsRejected { get; set; }
    }
}
