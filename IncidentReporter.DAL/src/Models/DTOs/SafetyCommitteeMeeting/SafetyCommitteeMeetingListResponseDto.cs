/*
 * Returns one batch of SafetyCommitteeMeeting records together with a TotalRecords count that is
 * set separately from the list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyCommitteeMeeting
{
    public class SafetyCommitteeMeetingListResponseDto
    {
        public List<SafetyCommitteeMeetingResponseDto> SafetyCommitteeMeetingList { get; set; }
        public int TotalRecords { get; set; }
    }
}
