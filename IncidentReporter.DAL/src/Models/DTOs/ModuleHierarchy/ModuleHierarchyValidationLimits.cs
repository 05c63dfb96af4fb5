namespace IncidentReporter.DAL.Models.DTOs.ModuleHierarchy
{
    /// <summary>
    /// Name lengths are capped at 100 characters for levels and 150 for nodes.
    /// </summary>
    internal static class ModuleHierarchyValidationLimits
    {
        /// <summary>Maximum character length for a user-defined hierarchy level name.</summary>
        public const int LevelNameLength = 100;

        /// <summary>Maximum character length for a hierarchy node name.</summary>
        public const int NodeNameLength = 150;
    }
}
