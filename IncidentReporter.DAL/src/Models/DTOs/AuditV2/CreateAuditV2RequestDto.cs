/*
 * Carries the data to create an audit: site, category, optional start and end dates, free-form
 * check values as JSON, the required start trigger and actor ids keyed by dimension.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  public class CreateAuditV2RequestDto
  {
    /// <summary>
    /// Required on a non-nullable int never rejects an omitted value, because the default 0 is
    /// still a non-null value.
    /// </summary>
    [Required(ErrorMessage = "Field is required")]
    public int SiteId { get; set; }

    [Required(ErrorMessage = "Field is required")]
    public int CategoryId { get; set; }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    public JToken Checks { get; set; }

    /// <summary>
    /// Workflow state name OR trigger name.
    /// </summary>
    [Required(ErrorMessage = "Field is required")]
    public string StartTrigger { get; set; }

    /// <summary>
    /// actor context per audit dimension
    /// </summary>
    public Dictionary<string, List<int>> ActorContext { get; set; }
  }
}
