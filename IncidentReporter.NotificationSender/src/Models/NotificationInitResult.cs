/*
 * Plain property bags with no logic or validation: a work-permit context with names, uid, footer
 * and link, an initialisation result carrying a module id, footer, link and approvers, and a Hira
 * context with users, user ids and template arguments.
 */
using System.Collections.Generic;

namespace IncidentReporter.NotificationSender.Models
{
    public class WorkPermitNotificationContext
    {
        public long OrgId { get; set; }

        public int WorkPermitId { get; set; }

        public string? OrganisationName { get; set; }

        public string? SiteName { get; set; }

        public string? CreatedByUserName { get; set; }

        public string? WorkPermitUid { get; set; }

        public string? EmailFooter { get; set; }

        public string? Link { get; set; }
    }

    public class NotificationInitResult
    {
        public int MimetoModuleId { get; set; }

        public string? EmailFooter { get; set; }

        public string? Link { get; set; }

        public List<IncidentReporter.DAL.Models.UserDBO>? ApproversInfo { get; set; }
    }

    public class HiraNotificationContext
    {
        public long OrgId { get; set; }
        public long HiraId { get; set; }
        public int ModuleId { get; set; }
        public List<IncidentReporter.DAL.Models.UserDBO>? Users { get; set; }
        public List<int>? UserIds { get; set; }
        /// <summary>
        /// Typed object, so any shape can be passed and nothing here checks it.
        /// </summary>
        public object? TemplateArgs { get; set; }
        public string? Link { get; set; }
    }
}
