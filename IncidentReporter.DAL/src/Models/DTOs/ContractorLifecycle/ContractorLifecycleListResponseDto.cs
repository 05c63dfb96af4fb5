/*
 * Pairs a list of contractor lifecycle response records with a separate TotalRecords count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ContractorLifecycle
{
    public class ContractorLifecycleListResponseDto
    {
        public List<ContractorLifecycleResponseDto> ContractorLifecycleList { get; set; }
        public int TotalRecords { get; set; }
    }
}
