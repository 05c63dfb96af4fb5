using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// A training need identification (TNI) as read by id: its name, the period its batches are scheduled in and
    /// how far their scheduling has gone.
    /// </summary>
    public partial class TrainingNeedIdentificationResponseDTO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public BatchSchedulingStatus BatchSchedulingStatus { get; set; }
    }
}
