namespace IncidentReporter.DAL.Enums
{
    /// <summary>
    /// The kinds of rule an entity's records are looked up by (TaskManagementRepo.GetEntityStateValueByFlagsAsync).
    /// </summary>
    public static class EntityRules
    {
        public enum EntityRuleType
        {
            /// <summary>The entity's workflow states.</summary>
            EntityState = 1
        }
    }

    /// <summary>
    /// What a notification's recipients are told about: the name is sent as the recipient type.
    /// </summary>
    public enum TaskType
    {
        Task = 1
    }
}
