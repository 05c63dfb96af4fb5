/*
 * Adds three check payloads typed as object, so each serializes in whatever shape is assigned to
 * it.
 */
namespace IncidentReporter.DAL.Models.DTOs.KikenYochiTraining
{
    public class KikenYochiTrainingResponseDto : BaseKikenYochiTrainingResponseDto
    {
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
