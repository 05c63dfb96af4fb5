using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
  /// <summary>
  /// Request to check whether a state may start a workflow. The properties have no defaults, so
  /// each one can arrive null.
  /// </summary>
  public class ValidateStartableStateRequestDto
  {
    /// <summary>
    /// Multi-dimension condition values
    /// </summary>
    public Dictionary<string, string> Dimensions { get; set; }

    /// <summary>
    /// Role ids of logged in user
    /// </summary>
    public List<int> UserRoles { get; set; }

    /// <summary>
    /// Optional target state name
    /// </summary>
    public string StateName { get; set; }
  }
}
