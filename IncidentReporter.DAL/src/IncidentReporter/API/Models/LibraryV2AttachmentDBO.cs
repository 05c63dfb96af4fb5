/*
 * Attachment row for a library or other entity; nearly every field is nullable, so a partially
 * filled object can be bound.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Models;


namespace IncidentReporter.API.Models
{
    public class LibraryV2AttachmentDBO
    {
        public int? Id { get; set; }

        public EntityType? EntityType { get; set; }

        public int? EntityId { get; set; }

        public int? LibraryId { get; set; }

        public AttachmentTypeDBO? AttachmentType { get; set; }

        public string AttachmentTypeName { get; set; }

        /// <summary>
        /// The error message is a key rather than display text; paths longer than 500 characters
        /// fail validation.
        /// </summary>
        [StringLength(500, ErrorMessage = "ATTACHMENT_URL_MAX_LENGTH_EXCEEDED")]
        public string Path { get; set; }

        public int? CreatedBy { get; set; }

        public DateTime? Created { get; set; }

        public DateTime? CreatedOn { get; set; }

        public int? ModifiedBy { get; set; }

        public DateTime? ModifiedOn { get; set; }

        public int? Status { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// The same checks appear both as parsed JSON and as the raw string, ChecksString, which is
        /// the form a string column maps to.
        /// </summary>
        public JToken Checks { get; set; }

        public string ChecksString { get; set; }
    }
}
