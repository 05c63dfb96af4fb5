using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Per-table column names of the state-machine modules, keyed by table name. The names are
    /// those each module's repository writes when it inserts a record.
    /// </summary>
    public static class ModuleAssociationConstants
    {
        /// <summary>
        /// Table name to the column holding the record's current state name.
        /// </summary>
        public static readonly Dictionary<string, string> STATUS_COLUMN_MAP =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "activities_v2",                "activities_v2_state" },
                { "assets_v2",                    "assets_v2_state" },
                { "breakdown_maintenance",        "breakdown_maintenance_state" },
                { "consequence_management",       "consequence_management_state" },
                { "contractor_lifecycle",         "contractor_lifecycle_state" },
                { "customer_complaints",          "complaint_state" },
                { "environment_management_v2",    "environment_management_state" },
                { "health_requests_v2",           "health_state" },
                { "hira_v2",                      "hira_state" },
                { "inspections_v2",               "inspection_state" },
                { "inventory",                    "inventory_state" },
                { "kiken_yochi_training",         "kiken_yochi_training_state" },
                { "last_minute_risk_assessment",  "last_minute_risk_assessment_state" },
                { "loto_devices",                 "loto_devices_state" },
                { "loto_execution",               "loto_execution_state" },
                { "moc_v2",                       "moc_state" },
                { "non_conformance_report",       "non_conformance_report_state" },
                { "pmc_v2",                       "pmc_state" },
                { "ppe_issuance_v2",              "ppe_issuance_v2_state" },
                { "ppe_items",                    "ppe_items_state" },
                { "pre_startup_safety_reviews",   "pssr_state" },
                { "preventive_maintenance",       "maintenance_state" },
                { "quality_management_v2",        "quality_management_state" },
                { "r5",                           "r5_state" },
                { "r6",                           "r6_state" },
                { "r7",                           "r7_state" },
                { "r8",                           "r8_state" },
                { "r9",                           "r9_state" },
                { "r10",                          "r10_state" },
                { "r11",                          "r11_state" },
                { "r12",                          "r12_state" },
                { "reports_v2",                   "reports_v2_state" },
                { "safety_committee_meeting",     "safety_committee_meeting_state" },
                { "toolbox_talk",                 "toolbox_talk_state" },
                { "training_tni_v2",              "tni_state" },
                { "visitor_management",           "visitor_state" },
                { "work_permits_v2",              "work_permit_state" },
            };

        /// <summary>
        /// Table name to the column holding the state type id of the record's current state.
        /// </summary>
        public static readonly Dictionary<string, string> STATE_TYPE_COLUMN_MAP =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "activities_v2",                "activities_v2_state_type_id" },
                { "assets_v2",                    "assets_v2_state_type_id" },
                { "breakdown_maintenance",        "breakdown_maintenance_state_type_id" },
                { "consequence_management",       "consequence_management_state_type_id" },
                { "contractor_lifecycle",         "contractor_lifecycle_state_type_id" },
                { "customer_complaints",          "complaint_state_type_id" },
                { "environment_management_v2",    "environment_management_state_type_id" },
                { "health_requests_v2",           "health_state_type_id" },
                { "hira_v2",                      "hira_state_type_id" },
                { "inspections_v2",               "inspection_state_type_id" },
                { "inventory",                    "inventory_state_type_id" },
                { "kiken_yochi_training",         "kiken_yochi_training_state_type_id" },
                { "last_minute_risk_assessment",  "last_minute_risk_assessment_state_type_id" },
                { "loto_devices",                 "loto_devices_state_type_id" },
                { "loto_execution",               "loto_execution_state_type_id" },
                { "moc_v2",                       "moc_state_type_id" },
                { "non_conformance_report",       "non_conformance_report_state_type_id" },
                { "pmc_v2",                       "pmc_state_type_id" },
                { "ppe_issuance_v2",              "ppe_issuance_v2_state_type_id" },
                { "ppe_items",                    "ppe_items_state_type_id" },
                { "pre_startup_safety_reviews",   "pssr_state_type_id" },
                { "preventive_maintenance",       "maintenance_state_type_id" },
                { "quality_management_v2",        "quality_management_state_type_id" },
                { "r5",                           "r5_state_type_id" },
                { "r6",                           "r6_state_type_id" },
                { "r7",                           "r7_state_type_id" },
                { "r8",                           "r8_state_type_id" },
                { "r9",                           "r9_state_type_id" },
                { "r10",                          "r10_state_type_id" },
                { "r11",                          "r11_state_type_id" },
                { "r12",                          "r12_state_type_id" },
                { "reports_v2",                   "reports_v2_state_type_id" },
                { "safety_committee_meeting",     "safety_committee_meeting_state_type_id" },
                { "toolbox_talk",                 "toolbox_talk_state_type_id" },
                { "training_tni_v2",              "tni_state_type_id" },
                { "visitor_management",           "visitor_state_type_id" },
                { "work_permits_v2",              "work_permit_state_type_id" },
            };

        /// <summary>
        /// A section's list-module key (its V2ListModuleKey, or "action-tracker-v2" when only
        /// AllowTaskListPageIntegrationV2 is set) to the mimeto module name it lists.
        /// </summary>
        public static readonly Dictionary<string, string> V2_LIST_MODULE_KEY_MAP =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "action-tracker-v2", "Action Trackers" },
            };

        /// <summary>
        /// Table name to the portal route of one of its records; {orgId} and {id} are filled in
        /// per record. These are the routes the modules' own links point at.
        /// </summary>
        public static readonly Dictionary<string, string> PORTAL_ROUTE_MAP =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "audits_v2",                    "#/audit-v2/view/{orgId}/{id}" },
                { "environment_management_v2",    "#/environment-management/edit-environment-management/{id}?dlType=viewRecord&orgId={orgId}" },
                { "fir",                          "#/fir-v2/view/{orgId}/{id}?dlType=viewRecord&orgId={orgId}" },
                { "health_requests_v2",           "#/health-v2/edit-health-v2/{id}?dlType=viewRecord&orgId={orgId}" },
                { "hira_v2",                      "#/hira-v2/edit-hira-v2/{id}?dlType=viewRecord&orgId={orgId}" },
                { "inspections_v2",               "#/inspection-v2/edit/{id}?dlType=viewRecord&orgId={orgId}" },
                { "investigations",               "#/investigation-v2/edit/{id}?dlType=viewRecord&orgId={orgId}" },
                { "kiken_yochi_training",         "#/kiken-yochi-training/edit/{id}?dlType=viewRecord&orgId={orgId}" },
                { "last_minute_risk_assessment",  "#/last-minute-risk-assessment/edit/{id}?dlType=viewRecord&orgId={orgId}" },
                { "libraries",                    "#/library-v2/edit-library-v2/{id}" },
                { "moc_v2",                       "#/moc-v2/edit-moc-v2/{id}?dlType=viewRecord&orgId={orgId}" },
                { "preventive_maintenance",       "#/preventive-maintenance/edit-preventive-maintenance/{id}?dlType=viewRecord&orgId={orgId}" },
                { "quality_management_v2",        "#/quality-management/edit-quality-management/{id}?dlType=viewRecord&orgId={orgId}" },
                { "safety_kaizen_v2",             "#/kaizen-v2/edit-kaizen-v2/{id}?dlType=viewRecord&orgId={orgId}" },
                { "work_permits_v2",              "#/work-permit-v2/view-work-permit/{orgId}/{id}?dlType=viewRecord&orgId={orgId}" },
            };
    }
}
