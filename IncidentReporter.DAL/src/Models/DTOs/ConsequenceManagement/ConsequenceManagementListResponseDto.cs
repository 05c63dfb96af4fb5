/*
 * Wraps a list of consequence management response records with a separate TotalRecords count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ConsequenceManagement
{
    public class ConsequenceManagementListResponseDto
    {
        public List<ConsequenceManagementResponseDto> ConsequenceManagementList { get; set; }
        public int TotalRecords { get; set; }
    }
}
