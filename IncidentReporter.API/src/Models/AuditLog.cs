/*
 * Data shapes for reading audit logs. AuditLogDTO is the request: it names the entity and carries
 * a timestamp cursor, a page size and a direction. AuditLogResponseDTO is one log entry, holding
 * its old and new values and the changes grouped under string keys. AuditLogBaseResponse wraps any
 * payload with a status, code, message and a PaginationResponse holding the previous and next
 * cursors.
 */
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.API.Models
{
    public class AuditLogDTO
    {
        [Required]
        public int EntityId { get; set; }

        [Required]
        public int EntityTypeId { get; set; }

        /// <summary>
        /// Paging is keyed on a timestamp, and the NextCursor and PrevCursor values returned in
        /// PaginationResponse have the same type.
        /// </summary>
        public DateTime? CursorTimestamp { get; set; } // For pagination
        /// <summary>
        /// The initializer applies only when the request omits PageSize; an explicit 0 stays 0.
        /// </summary>
        public int PageSize { get; set; } = 10; // Default page size
        /// <summary>
        /// Nullable, so a request can leave the direction out.
        /// </summary>
        public KeysetDirection? Direction { get; set; }

    }

    public class AuditLogResponseDTO
    {
        public int Id { get; set; }
        public DateTime Timestamp { get; set; }
        public int EntityTypeId { get; set; }
        public int EntityId { get; set; }
        public int ApplicationId { get; set; }
        public AuditLogUser ChangedBy { get; set; }


        /// <summary>
        /// The change type is written as its enum name, not its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public AuditLogChangeType ChangeType { get; set; }
        public Dictionary<string, object> OldValue { get; set; }
        public Dictionary<string, object> NewValue { get; set; }
        /// <summary>
        /// Each key maps to a list of entries, each with a Path and its old and new values.
        /// </summary>
        public Dictionary<string, List<ChangeResponseDetail>> Changes { get; set; }


    }

    public class ChangeResponseDetail
    {
        public string Path { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
    }


    public class PaginationResponse
    {
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public DateTime? PrevCursor { get; set; }
        public DateTime? NextCursor { get; set; }
    }

    /// <summary>
    /// The constructor takes the status, so every instance is created with one. Data, Pagination
    /// and the other fields are filled in afterwards.
    /// </summary>
    public class AuditLogBaseResponse<T>
    {
        public AuditLogBaseResponse(ResponseStatus status)
        {
            Status = status;
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public ResponseStatus Status { get; set; }
        public T Data { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public PaginationResponse Pagination { get; set; }


    }
}
