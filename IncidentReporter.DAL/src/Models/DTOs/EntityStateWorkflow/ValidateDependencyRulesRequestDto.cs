/*
 * Asks to check a list of dependency rules, optionally against one record, since RecordId may be
 * null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
  public class ValidateDependencyRulesRequestDto
  {
    public int? RecordId { get; set; }

    [Required(ErrorMessage = "Field is required")]
    public List<DependencyRuleDto> Rules { get; set; }
  }
}
