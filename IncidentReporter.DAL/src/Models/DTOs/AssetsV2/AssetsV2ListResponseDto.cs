/*
 * Returns one batch of AssetsV2 records with a TotalRecords count that is set separately from the
 * list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AssetsV2
{
    public class AssetsV2ListResponseDto
    {
        public List<AssetsV2ResponseDto> AssetsV2List { get; set; }
        public int TotalRecords { get; set; }
    }
}
