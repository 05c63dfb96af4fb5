/*
 * Request, result and database shapes for training attendance taken by scanning a QR code, plus an
 * exception that carries an HTTP status code alongside its message code. Both requests bound their
 * text through public constants that other code can read, so each limit is defined in one place.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class ScanTrainingAttendanceQrRequest
    {
        public const int MaximumPayloadLength = 2048;

        /// <summary>
        /// Required rejects a null, empty or whitespace payload, and the string may hold at most
        /// MaximumPayloadLength, 2048, characters.
        /// </summary>
        [Required]
        [StringLength(MaximumPayloadLength)]
        public string? QrPayload { get; set; }
    }

    public class DecideTrainingAttendanceQrRequest
    {
        public const int MaximumReasonLength = 1000;

        /// <summary>
        /// Accept is nullable so that Required can catch an omitted decision; false is a valid
        /// answer and passes.
        /// </summary>
        [Required]
        public bool? Accept { get; set; }

        [StringLength(MaximumReasonLength)]
        public string? Reason { get; set; }
    }

    public class TrainingAttendanceQrResult
    {
        public int BatchId { get; set; }
        public int ParticipantUserId { get; set; }
        public string? ParticipantName { get; set; }
        public string? Outcome { get; set; }
        public bool IsPresent { get; set; }
        public bool IsDuplicate { get; set; }
        public bool IsAdditionalParticipant { get; set; }
        public int? RequestId { get; set; }
        public string? RequestStatus { get; set; }
        public DateTime ActionOn { get; set; }
    }

    public class TrainingAttendanceQrPendingRequest
    {
        public int Id { get; set; }
        public int ParticipantUserId { get; set; }
        public string? ParticipantName { get; set; }
        public string? Status { get; set; }
        public DateTime RequestedOn { get; set; }
        public int RequestedBy { get; set; }
        public DateTime? DecidedOn { get; set; }
        public int? DecidedBy { get; set; }
        public string? DecisionReason { get; set; }
    }

    public class TrainingAttendanceQrBatchDBO
    {
        public int Id { get; set; }
        public int? SiteId { get; set; }
        public CourseBatchStatus BatchStatus { get; set; }
        public int? TrainingNeedIdentificationId { get; set; }
        public string? CreatedSource { get; set; }
    }

    public class TrainingAttendanceQrUserDBO
    {
        public int Id { get; set; }
        public string? DisplayName { get; set; }
    }

    public class TrainingAttendanceQrException : Exception
    {
        private const int DefaultHttpStatusCode = 500;

        /// <summary>
        /// Constructors chain so that each one ends with a status. The parameterless one uses
        /// QR_ATTENDANCE_FAILED as its message, and a message alone gets 500, so new
        /// TrainingAttendanceQrException("X") has Message X and HttpStatusCode 500.
        /// </summary>
        public TrainingAttendanceQrException() : this("QR_ATTENDANCE_FAILED")
        {
        }

        public TrainingAttendanceQrException(string message) : this(message, DefaultHttpStatusCode)
        {
        }

        public TrainingAttendanceQrException(string message, Exception innerException) : base(message, innerException)
        {
            HttpStatusCode = DefaultHttpStatusCode;
        }

        /// <summary>
        /// HttpStatusCode has no setter, so only the constructors fix its value.
        /// </summary>
        public int HttpStatusCode { get; }

        public TrainingAttendanceQrException(string code, int status) : base(code)
        {
            HttpStatusCode = status;
        }
    }
}
