/*
 * Returns an overall allowed flag and one result per rule, each with its index, whether it was met
 * and a message.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
  public class ValidateDependencyRulesResponseDto
  {
    public bool IsAllowed { get; set; }
    public List<DependencyRuleResultDto> RuleResults { get; set; } = new List<DependencyRuleResultDto>();
  }

  public class DependencyRuleResultDto
  {
    public int Index { get; set; }
    public bool IsMet { get; set; }

    /// <summary>
    /// Include forces Message into the JSON even when it is null.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Include)]
    public string Message { get; set; }
  }
}
