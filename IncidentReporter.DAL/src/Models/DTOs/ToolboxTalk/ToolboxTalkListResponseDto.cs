/*
 * Pairs a list of ToolboxTalk response records with a separate TotalRecords count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ToolboxTalk
{
    public class ToolboxTalkListResponseDto
    {
        public List<ToolboxTalkResponseDto> ToolboxTalkList { get; set; }
        public int TotalRecords { get; set; }
    }
}
