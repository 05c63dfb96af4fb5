/*
 * Gives each application module a fixed integer code from 0 to 91 and a display label held in a
 * System.ComponentModel Description attribute that reflection can read. Every member sets its
 * number explicitly, and the numbers run in declaration order with no gaps. Reordering lines
 * leaves the values unchanged, but editing a number changes the integer seen by any code that
 * casts to or from int. Labels are not always unique and are not always the member name.
 */
using System.ComponentModel;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Code parsing by label must allow for the repeats noted below. Code parsing by name or number
    /// gets exactly one member, since both are unique.
    /// </summary>
    public enum ModuleNameEnum
    {
        /// <summary>
        /// Dashboard is 0, so a ModuleNameEnum field that is never assigned, or
        /// default(ModuleNameEnum), reads as Dashboard.
        /// </summary>
        [Description("Dashboard")]
        Dashboard = 0,
        [Description("Organisations")]
        Organisations = 1,
        [Description("Assets")]
        Assets = 2,
        [Description("Sites")]
        Sites = 3,
        [Description("Reports")]
        Reports = 4,
        [Description("Users")]
        Users = 5,
        [Description("Setup")]
        Setup = 6,
        [Description("Notifications")]
        Notifications = 7,
        [Description("Support")]
        Support = 8,
        [Description("Heatmap")]
        Heatmap = 9,
        [Description("Appointments")]
        Appointments = 10,
        /// <summary>
        /// This label reads Zones although the member is Tickets. Zones (67) carries the same
        /// label, so looking up by label text cannot tell 11 from 67.
        /// </summary>
        [Description("Zones")]
        Tickets = 11,
        [Description("Training")]
        Training = 12,
        [Description("PermitToWork")]
        PermitToWork = 13,
        [Description("Roles")]
        Roles = 14,
        [Description("Attendance")]
        Attendance = 15,
        [Description("Tasks")]
        Tasks = 16,
        [Description("Companies")]
        Companies = 17,
        [Description("Inspection")]
        Inspection = 18,
        [Description("Sections")]
        Sections = 19,
        [Description("Projects")]
        Projects = 20,
        [Description("Departments")]
        Departments = 21,
        [Description("PPEIssuance")]
        PPEIssuance = 22,
        [Description("HIRA")]
        HIRA = 23,
        [Description("Library")]
        Library = 24,
        [Description("MOC")]
        MOC = 25,
        [Description("Audit Management")]
        AuditManagement = 26,
        [Description("PSSR")]
        PSSR = 27,
        [Description("Taltetor")]
        Taltetor = 28,
        [Description("Payments")]
        Payments = 29,
        [Description("Integrations")]
        Integrations = 30,
        [Description("KPI")]
        KPI = 31,
        [Description("Incident Management")]
        IncidentManagement = 32,
        [Description("BrirovelChatbot")]
        BrirovelChatbot = 33,
        [Description("Visitor Management")]
        VisitorManagement = 34,
        [Description("Health")]
        Health = 35,
        [Description("Work Permit")]
        WorkPermit = 36,
        [Description("Courses")]
        Courses = 37,
        [Description("Training Register")]
        TrainingRegister = 38,
        [Description("My Training")]
        MyTraining = 39,
        [Description("TNI")]
        TNI = 40,
        [Description("Training Report")]
        TrainingReport = 41,
        [Description("TNIProgress")]
        TNIProgress = 42,
        [Description("Safety Kaizen")]
        SafetyKaizen = 43,
        [Description("Esg")]
        Esg = 44,
        [Description("Processes")]
        Processes = 45,
        [Description("Employee Recognition")]
        EmployeeRecognition = 46,
        [Description("Periodic Health CheckUp")]
        PeriodicHealthCheckup = 47,
        [Description("Customer Complaints")]
        CustomerComplaints =48,
        [Description("Safety Alerts")]
        SafetyAlerts = 49,
        /// <summary>
        /// The label Serious Incident does not match the member name Fir, so display text and name
        /// give different strings for 50.
        /// </summary>
        [Description("Serious Incident")]
        Fir = 50,
        [Description("Investigations")]
        Investigations = 51,
        [Description("Action Trackers")]
        ActionTrackers = 52,
        /// <summary>
        /// Same label as SafetyKaizen (43). Only the member name or the number 53 tells the two
        /// apart.
        /// </summary>
        [Description("Safety Kaizen")]
        SafetyKaizenV2 = 53,
        [Description("Health V2")]
        HealthV2 = 54,
        [Description("Pre Startup Safety Review")]
        PreStartupSafetyReview = 55,
        [Description("Audit V2")]
        AuditV2 = 56,
        [Description("PMC V2")]
        PmcV2 = 57,
        [Description("Bulk Export")]
        BulkExport = 58,
        [Description("Preventive Maintenance")]
        PreventiveMaintenance = 59,
        [Description("Breakdown Maintenance")]
        BreakdownMaintenance = 60,
        [Description("Inventory")]
        Inventory = 61,
        [Description("Quality Management V2")]
        QualityManagementV2 = 62,
        [Description("TNI V2")]
        TniV2 = 63,
        [Description("Nominations")]
        Nominations = 64,
        [Description("Environment Management V2")]
        EnvironmentManagementV2 = 65,
        [Description("Moc V2")]
        MocV2 = 66,
        [Description("Zones")]
        Zones = 67,
        [Description("Toolbox Talk")]
        ToolboxTalk = 68,
        [Description("Kiken Yochi Training")]
        KikenYochiTraining = 69,
        [Description("Consequence Management")]
        ConsequenceManagement = 70,
        [Description("Reports V2")]
        ReportsV2 = 71,
        /// <summary>
        /// ContractorLifecycle (72) has no Description attribute, unlike its neighbours, so reading
        /// the attribute for this member finds none.
        /// </summary>
        ContractorLifecycle=72,
        [Description("Loto Execution")]
        LotoExecution = 73,
        [Description("Loto Devices")]
        LotoDevices = 74,
        [Description("Non Conformance Report")]
        NonConformanceReport = 75,
        [Description("Safety Committee Meeting")]
        SafetyCommitteeMeeting = 76,
        [Description("PPE Issuance V2")]
        PpeIssuanceV2 = 77,
        [Description("Activities")]
        Activities = 78,
        [Description("PPE Items")]
        PpeItems= 79,
        [Description("Assets V2")]
        AssetsV2 = 80,
        [Description("Precast")]
        Precast = 81,
        [Description("Last Minute Risk Assessment")]
        LastMinuteRiskAssessment = 82,
        [Description("Skills")]
        Skills = 83,
        /// <summary>
        /// None is 84, not 0. An unset value is Dashboard, so checking for "no module" against None
        /// does not catch default values.
        /// </summary>
        [Description("None")]
        None = 84,
        /// <summary>
        /// R6 to R12 take 85 to 91 in order, continuing the run directly after None.
        /// </summary>
        [Description("R6")]
        R6 = 85,
        [Description("R7")]
        R7 = 86,
        [Description("R8")]
        R8 = 87,
        [Description("R9")]
        R9 = 88,
        [Description("R10")]
        R10 = 89,
        [Description("R11")]
        R11 = 90,
        [Description("R12")]
        R12 = 91,
    }
}
