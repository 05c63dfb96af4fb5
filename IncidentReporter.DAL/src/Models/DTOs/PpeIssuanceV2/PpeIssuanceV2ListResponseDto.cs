/*
 * Returns one batch of PpeIssuanceV2 records with a TotalRecords count that is set separately from
 * the list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.PpeIssuanceV2
{
    public class PpeIssuanceV2ListResponseDto
    {
        public List<PpeIssuanceV2ResponseDto> PpeIssuanceV2List { get; set; }
        public int TotalRecords { get; set; }
    }
}
