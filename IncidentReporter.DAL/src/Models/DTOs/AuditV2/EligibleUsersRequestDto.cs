using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// getEligibleUsers payload.
  /// </summary>
  public class EligibleUsersRequestDto
  {
    /// <summary>CategoryId of the audit.</summary>
    public int CategoryId { get; set; }

    /// <summary>
    /// Check id of the user selection check.
    /// </summary>
    public string CheckId { get; set; }

    /// <summary>
    /// Id of an existing audit.
    /// </summary>
    public int? AuditId { get; set; }

    /// <summary>
    /// From date.
    /// </summary>
    public JToken FromDate { get; set; }

    /// <summary>To date. Optional.</summary>
    public JToken ToDate { get; set; }

    /// <summary>The audited site.</summary>
    public int? SiteId { get; set; }

    /// <summary>Search text filter.</summary>
    public string SearchText { get; set; }

    /// <summary>
    /// Eligibility role ids.
    /// </summary>
    public List<int> EligibilityRoleIds { get; set; }

    /// <summary>
    /// Department ids.
    /// </summary>
    public List<int> DepartmentIds { get; set; }
  }

  /// <summary>
  /// getEligibleUsers response.
  /// </summary>
  public class EligibleUsersResponseDto
  {
    /// <summary>
    /// Starts empty. TotalCount is separate, so it can count more users than this list holds.
    /// </summary>
    public List<EligibleUserDto> Users { get; set; } = new List<EligibleUserDto>();
    public int TotalCount { get; set; }
  }
}
