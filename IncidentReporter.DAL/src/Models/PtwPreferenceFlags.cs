namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Represents PTW feature preference flags
    /// </summary>
    public class PtwPreferenceFlags
    {
        /// <summary>
        /// Indicates whether auto-close after management approval is enabled
        /// </summary>
        public bool EnableAutoClose { get; set; }

        /// <summary>
        /// Indicates whether auto updates are enabled
        /// </summary>
        public bool EnableAutoUpdates { get; set; }

        /// <summary>
        /// Indicates whether auto suspend is enabled
        /// </summary>
        public bool EnableAutoSuspend { get; set; }

        /// <summary>
        /// Indicates whether manual closure is enabled
        /// </summary>
        public bool IsManualClosure { get; set; }
    }

    /// <summary>
    /// Represents PTW editing permissions
    /// </summary>
    public class PtwEditing
    {
        /// <summary>
        /// Indicates whether contractor company users can edit PTW
        /// </summary>
        public bool AllowToContractorCompany { get; set; }

        /// <summary>
        /// Indicates whether default company users can edit PTW
        /// </summary>
        public bool AllowToDefaultCompany { get; set; }
    }

    /// <summary>
    /// Configuration for re-assigning a PTW to a different person
    /// </summary>
    public class ReassignConfiguration
    {
        /// <summary>
        /// Indicates if re-assigning PTWs is enabled for the Assignor Search Role.
        /// </summary>
        public bool EnabledForAssignor { get; set; }

        /// <summary>
        /// Indicates if the Assignee (designated person/Responsible Person) can reassign.
        /// </summary>
        public bool EnabledForAssignee { get; set; }
    }
}
