using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
  /// <summary>
  /// Request for startable states. The dimensions come from the base type.
  /// </summary>
  public class GetStartableStatesRequestDto : EntityWorkflowMultiDimensionsDictionaryDto
  {
    /// <summary>
    /// Logged-in user id
    /// </summary>
    public int UserId { get; set; }

    /// <summary>
    /// Roles of logged-in user
    /// </summary>
    public List<int> UserRoles { get; set; }
  }
}
