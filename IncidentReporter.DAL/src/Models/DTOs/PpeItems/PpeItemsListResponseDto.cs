/*
 * Returns one batch of PpeItems records with a TotalRecords count that is set separately from the
 * list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.PpeItems
{
    public class PpeItemsListResponseDto
    {
        public List<PpeItemsResponseDto> PpeItemsList { get; set; }
        public int TotalRecords { get; set; }
    }
}
