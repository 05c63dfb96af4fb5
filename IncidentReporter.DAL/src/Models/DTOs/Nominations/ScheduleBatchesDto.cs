namespace IncidentReporter.DAL.Models.DTOs.Nominations
{
    /// <summary>
    /// Asks for the batches of a training need identification to be scheduled from its nominations.
    /// </summary>
    public class ScheduleBatchesDto
    {
        public int TrainingNeedIdentificationId { get; set; }
    }
}
