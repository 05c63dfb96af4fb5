/*
 * Pairs a list of LotoExecution response records with a separate TotalRecords count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.LotoExecution
{
    public class LotoExecutionListResponseDto
    {
        public List<LotoExecutionResponseDto> LotoExecutionList { get; set; }
        public int TotalRecords { get; set; }
    }
}
