/*
 * Pairs a list of KikenYochiTraining response records with a separate TotalRecords count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.KikenYochiTraining
{
    public class KikenYochiTrainingListResponseDto
    {
        public List<KikenYochiTrainingResponseDto> KikenYochiTrainingList { get; set; }
        public int TotalRecords { get; set; }
    }
}
