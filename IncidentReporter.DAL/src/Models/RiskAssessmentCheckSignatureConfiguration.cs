/*
 * Describes one signature slot: label and declaration text, plus who signed, when, under which
 * role and mobile number, and whether it was rejected.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentCheckSignatureConfiguration
    {
        public string Labels { get; set; }       //Signature type labels

        public string Declaration { get; set; }

        public int? SignedUserId { get; set; }

        public string SignedUserName { get; set; }

        public DateTime? SignedDateAndTime { get; set; }

        public int SignedMimetoRoleId { get; set; }

        public string SignedMobileNumber { get; set; }

        /// <summary>
        /// A nullable bool, so an unset value stays distinct from an explicit false.
        /// </summary>
        public bool? IsRejected { get; set; }
    }
}
