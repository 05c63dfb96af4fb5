/*
 * Pairs one list of audits with a total record count for paging.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  public class AuditV2ListResponseDto
  {
    public List<AuditV2ResponseDto> AuditList { get; set; }
    public int TotalRecords { get; set; }
  }
}
