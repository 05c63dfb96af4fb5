/*
 * Carries the result reported for one trigger execution: a status, config and log ids, an optional
 * target record and a failure reason.
 */
namespace IncidentReporter.DAL.Models.DTOs.ModuleTrigger
{
    public class TriggerCallbackPayloadDto
    {
        public string Status { get; set; }

        public int? TargetRecordId { get; set; }

        public int TriggerConfigId { get; set; }

        public int ExecutionLogId { get; set; }

        public string FailureReason { get; set; }
    }
}
