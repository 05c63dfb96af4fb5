/*
 * Wraps a list of permits with a total record count and separate live and pending counts, none of
 * which is derived from the list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Ptw
{
    public class GetPtwListDTO
    {
        public List<GetPtwDetailsDTO> PermitList { get; set; }
        public int RecordCount { get; set; }
        public int LivePtwCount { get; set; }
        public int PendingPtwCount { get; set; }
    }
}
