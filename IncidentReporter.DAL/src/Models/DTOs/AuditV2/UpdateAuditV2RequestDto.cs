/*
 * Carries an edit to an audit: site, category, optional dates, check values as JSON, a trigger
 * name, comments and actor ids keyed by dimension.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  public class UpdateAuditV2RequestDto
  {
    [Required(ErrorMessage = "Field is required")]
    public int SiteId { get; set; }

    [Required(ErrorMessage = "Field is required")]
    public int CategoryId { get; set; }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    public JToken Checks { get; set; }

    /// <summary>
    /// Trigger has no Required attribute, unlike StartTrigger on the create request, so an update
    /// may leave it null.
    /// </summary>
    public string Trigger { get; set; }

    public string Comments { get; set; }

    public Dictionary<string, List<int>> ActorContext { get; set; }
  }
}
