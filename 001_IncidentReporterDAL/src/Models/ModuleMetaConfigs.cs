using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// The category table of each module by its name, shared by the flows that list a module's
    /// categories (IncidentsBLL, UsersBLL).
    /// </summary>
    public static class ModuleMetaConfigs
    {
        /// <summary>
        /// Module names match without regard to case. Each entry names the category table and its
        /// id, name and organisation columns. Assets uses org_id where the others use
        /// organisation_id.
        /// </summary>
        public static readonly Dictionary<string, ModuleMetaConfig> ByModuleName
            = new Dictionary<string, ModuleMetaConfig>(
                    StringComparer.OrdinalIgnoreCase)
                {
                    { "Incident Management", new ModuleMetaConfig {
                          Table  = "incident_management_incident_categories",
                          IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } },

                    { "Work Permit", new ModuleMetaConfig {
                          Table  = "work_permit_categories",
                          IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } },

                    { "Inspections", new ModuleMetaConfig {
                          Table  = "inspection_types",
                          IdCol  = "id", NameCol = "inspection_type", OrgCol = "organisation_id" } },

                    { "Audit Management", new ModuleMetaConfig {
                          Table  = "audit_types",
                          IdCol  = "id", NameCol = "name", OrgCol = "organisation_id" } },

                    { "MOC", new ModuleMetaConfig {
                          Table  = "moc_categories",
                          IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } },

                    { "Safety Kaizen", new ModuleMetaConfig {
                          Table  = "safety_kaizen_categories",
                          IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } },

                    { "HIRA", new ModuleMetaConfig {
                          Table  = "risk_assessment_types",
                          IdCol  = "id", NameCol = "name", OrgCol = "organisation_id" } },

                    { "Health", new ModuleMetaConfig { 
                          Table  = "health_type", 
                          IdCol  = "id", NameCol = "health_type_name", OrgCol = "organisation_id" } },

                    { "Assets", new ModuleMetaConfig {
                          Table  = "asset_types",
                          IdCol  = "id", NameCol = "asset_type", OrgCol = "org_id" } },

                    { "Tasks", new ModuleMetaConfig { 
                          Table  = "task_categories", 
                          IdCol = "id", 
                          NameCol = "name", 
                          OrgCol = "organisation_id" } },

                    { "Tickets", new ModuleMetaConfig {
                          Table  = "organisation_divisions", 
                          IdCol = "id", 
                          NameCol = "division_name", 
                          OrgCol = "organisation_id" } },

                    { "Library", new ModuleMetaConfig {
                          Table  = "library_categories",
                          IdCol  = "id", NameCol = "name", OrgCol = "organisation_id" } },

                    { "Investigation", new ModuleMetaConfig {
                          Table  = "incident_management_investigation_category", 
                          IdCol  = "id", NameCol = "category_name", OrgCol = "organisation_id" } }
                };
    }
}
