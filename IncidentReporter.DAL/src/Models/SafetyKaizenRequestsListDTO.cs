/*
 * Pairs a list of kaizen responses with a TotalRecords count that is set separately from the
 * list's length.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenRequestsListDTO
    {
        public List<CreateSafetyKaizenResponseDTO> SafetyKaizenRequestList {get;set;}

        public int TotalRecords {get;set;}
    }
}
