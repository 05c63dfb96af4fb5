using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// The modules counted by the lagging indicator trend reports, keyed by their mimeto module
    /// name, with the table and columns each count reads. Module ids are not fixed: they are set
    /// once from the mimeto_modules table through InitializeModuleIds, and until then every
    /// ModuleId is 0 and the id lookups find nothing.
    /// </summary>
    public static class LaggingIndicatorModuleRegistry
    {
        private static readonly object _lock = new object();

        public static readonly Dictionary<string, ModuleQueryConfig> ModuleConfigsByName =
            new Dictionary<string, ModuleQueryConfig>(StringComparer.OrdinalIgnoreCase)
            {
                { "Safety Alerts", Config("Safety Alerts", "safety_alerts", "category_id", "site_id", "created_on", "organisation_id", null) },
                { "Incident Management", Config("Incident Management", "incident_management_incidents", "category_id", "site_id", "incident_date_time", "organisation_id") },
                { "HIRA", Config("HIRA", "risk_assessments", "risk_assessment_type_id", "site_id", "created_on", "organisation_id") },
                { "Inspections", Config("Inspections", "inspections", "inspection_type_id", "site_id", "created_on", "organisation_id") },
                { "Tickets", Config("Tickets", "incidents", "division_id", "location_id", "incident_created_on", "organisation_id") },
                { "Tasks", Config("Tasks", "tasks", "category_id", "site_id", "created_on", "organisation_id", null) },
                { "Health", Config("Health", "health_requests", "category_id", "site_id", "created_on", "organisation_id") },
                { "Periodic Health Checkup", Config("Periodic Health Checkup", "user_periodic_health_checkup", "process_id", "site_id", "checkup_date", "org_id") },
                { "Work Permit", Config("Work Permit", "work_permits", "work_permit_category_id", "site_id", "created_on", "organisation_id") },
                { "Safety Kaizen", Config("Safety Kaizen", "safety_kaizen_requests", "category_id", "site_id", "created_on", "organisation_id") },
            };

        private static ModuleQueryConfig Config(string name, string table, string categoryColumn, string siteColumn, string dateColumn, string orgColumn, string departmentColumn = "department_id")
        {
            return new ModuleQueryConfig
            {
                ModuleName = name,
                TableName = table,
                CategoryColumn = categoryColumn,
                SiteColumn = siteColumn,
                DateColumn = dateColumn,
                OrgColumn = orgColumn,
                StatusColumn = "status",
                DepartmentColumn = departmentColumn,
                IsActive = true
            };
        }

        /// <summary>
        /// Sets each module's id from a map of mimeto module name to id; names missing from the
        /// map keep their current id.
        /// </summary>
        public static void InitializeModuleIds(Dictionary<string, int> moduleIdsByName)
        {
            if (moduleIdsByName == null)
                return;
            lock (_lock)
            {
                foreach (var entry in moduleIdsByName)
                {
                    if (ModuleConfigsByName.TryGetValue(entry.Key, out var config))
                        config.ModuleId = entry.Value;
                }
            }
        }

        public static List<ModuleQueryConfig> GetActiveModules()
        {
            return ModuleConfigsByName.Values.Where(c => c.IsActive && c.ModuleId > 0).ToList();
        }

        /// <summary>
        /// The active modules whose ids are in the list; unknown ids are left out.
        /// </summary>
        public static List<ModuleQueryConfig> GetModulesByIds(IEnumerable<int> moduleIds)
        {
            if (moduleIds == null)
                return new List<ModuleQueryConfig>();
            var ids = new HashSet<int>(moduleIds);
            return GetActiveModules().Where(c => ids.Contains(c.ModuleId)).ToList();
        }

        /// <summary>
        /// The module with this id, or null when none has it.
        /// </summary>
        public static ModuleQueryConfig GetModuleConfig(int moduleId)
        {
            return ModuleConfigsByName.Values.FirstOrDefault(c => c.ModuleId > 0 && c.ModuleId == moduleId);
        }
    }
}
