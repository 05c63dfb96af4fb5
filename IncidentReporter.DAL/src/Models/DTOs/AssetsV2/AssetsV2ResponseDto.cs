/*
 * Extends the base AssetsV2 record with three check payloads typed as object, so each can hold any
 * value.
 */
namespace IncidentReporter.DAL.Models.DTOs.AssetsV2
{
    public class AssetsV2ResponseDto : BaseAssetsV2ResponseDto
    {
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
