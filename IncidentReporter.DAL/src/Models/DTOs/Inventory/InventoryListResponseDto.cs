/*
 * Pairs a list of inventory response records with a separate TotalRecords count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Inventory
{
    public class InventoryListResponseDto
    {
        public List<InventoryResponseDto> InventoryList { get; set; }
        public int TotalRecords { get; set; }
    }
}
