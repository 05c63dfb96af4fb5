/*
 * Describes one actor rule of a workflow transition: an actor type with an optional role, user,
 * dynamic or static key, and a stage order.
 */
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
  public class ActorRuleDto
  {
    public int Id { get; set; }
    public ActorType ActorType { get; set; }
    public int? RoleId { get; set; }
    public int? UserId { get; set; }

    // ✅ Dynamic actor key
    public string DynamicActorKey { get; set; }

    // ✅ Static actor key
    public string StaticActorKey { get; set; }

    public int StageOrder { get; set; }
  }
}
