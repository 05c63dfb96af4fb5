using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// Allocation rules of a users check (skills field + availability switch).
  /// </summary>
  public class AllocationRulesDto
  {
    /// <summary>
    /// Check id of the skills field.
    /// </summary>
    public string SkillsCheckId { get; set; }

    /// <summary>
    /// Whether availability is checked.
    /// </summary>
    public bool CheckAvailability { get; set; }
  }

  /// <summary>
  /// Normalised allocation context of a category.
  /// </summary>
  public class AllocationContext
  {
    /// <summary>
    /// Null when the category has no allocation. HasAllocation depends on this.
    /// </summary>
    public AllocationSettingsDto Settings { get; set; }

    /// <summary>
    /// The settings JSON before it is mapped to Settings.
    /// </summary>
    public Newtonsoft.Json.Linq.JObject RawSettings { get; set; }

    /// <summary>
    /// skills check id → skill requirements.
    /// </summary>
    public Dictionary<string, List<SkillRequirementDto>> SkillsChecks { get; set; } = new Dictionary<string, List<SkillRequirementDto>>();

    /// <summary>
    /// users check id → allocation rules.
    /// </summary>
    public Dictionary<string, AllocationRulesDto> UsersChecks { get; set; } = new Dictionary<string, AllocationRulesDto>();

    /// <summary>
    /// check id → raw skill values token.
    /// </summary>
    public Dictionary<string, Newtonsoft.Json.Linq.JToken> RawSkillValues { get; set; } = new Dictionary<string, Newtonsoft.Json.Linq.JToken>();

    /// <summary>
    /// check id → raw rules object.
    /// </summary>
    public Dictionary<string, Newtonsoft.Json.Linq.JObject> RawRules { get; set; } = new Dictionary<string, Newtonsoft.Json.Linq.JObject>();

    /// <summary>
    /// True only when Settings is set. None of the check dictionaries is looked at.
    /// </summary>
    public bool HasAllocation => Settings != null;
  }

  /// <summary>
  /// Start and end of an audit being allocated.
  /// </summary>
  public class AllocationDates
  {
    /// <summary>
    /// Both ends are nullable, so an audit may be allocated with no dates.
    /// </summary>
    public System.DateTime? StartUtc { get; set; }
    public System.DateTime? EndUtc { get; set; }
  }

  /// <summary>
  /// Module ids used by the allocation look-ups.
  /// </summary>
  public class AllocationModuleIds
  {
    /// <summary>
    /// Module ids passed together to the allocation look-ups.
    /// </summary>
    public int SkillsModuleId { get; set; }
    public int UsersModuleId { get; set; }
    public int AuditModuleId { get; set; }
  }
}
