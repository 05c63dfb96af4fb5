/*
 * Describes one dependency rule: a module, its status, section and check ids, an optional minimum
 * count and a message.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
  public class DependencyRuleDto
  {
    public int ModuleId { get; set; }
    public List<int> StatusIds { get; set; }
    public List<string> SectionIds { get; set; }
    public List<string> CheckIds { get; set; }
    public int? MinCount { get; set; }
    public string Message { get; set; }
  }
}
