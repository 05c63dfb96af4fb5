/*
 * Outcome of an attachment step: a success flag, an error message, and the resulting attachment
 * records.
 */
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class AttachmentProcessResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public List<IncidentHistoryAttachmentDBO> Data { get; set; }
    }
}
