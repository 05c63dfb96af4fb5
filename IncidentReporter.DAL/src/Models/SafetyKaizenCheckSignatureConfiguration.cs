/*
 * Signature settings and captured signer details for a check: label and declaration text, signer
 * id, name, role id, mobile number and time, and a nullable rejection flag.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenCheckSignatureConfiguration
    {
        public string Labels { get; set; }
        public string Declaration { get; set; }
        public int SignedUserId { get; set; }
        public string SignedUserName { get; set; }
        public DateTime? SignedDateAndTime { get; set; }
        public int SignedMimetoRoleId { get; set; }
        public string SignedMobileNumber { get; set; }
        public bool? IsRejected { get; set; }
    }
}
