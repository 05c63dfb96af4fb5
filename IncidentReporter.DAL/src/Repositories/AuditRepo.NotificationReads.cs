/*
 * Reads one audit and the people linked to it through audit_auditors, audit_leads and
 * audit_auditees, plus its latest checks row and a site name. GetAuditById loads the audit with
 * its joined names, then calls the auditor, lead and auditee name readers one after another to
 * fill its text fields. Every query goes through the BaseRepo helpers, which open the shared
 * connection only when it is closed and close it only if they opened it. Link rows count only when
 * their status is 1, and name lists keep the order the rows were added.
 */
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The audit reads the notification sender makes for an audit's creation and submit notices:
    /// the audit, its checks (audit_checks), its internal auditors (audit_auditors), its leads
    /// (audit_leads) and its auditees (audit_auditees).
    /// </summary>
    public partial class AuditRepo
    {
        /// <summary>
        /// Spliced into SQL text with the alias a, so any query using it must name audits as a;
        /// GetBasicAuditsForQuarterAsync reuses it as well.
        /// </summary>
        private const string AuditColumns = @"a.id AS Id, a.uid AS Uid, a.organisation_id AS OrganisationId, a.site_id AS SiteId,
                       a.audit_type_id AS AuditTypeId, a.status_id AS StatusId, a.name AS Name, a.description AS Description,
                       a.scope AS Scope, a.start_date AS StartDate, a.end_date AS EndDate, a.created_on AS CreatedOn,
                       a.created_by AS CreatedBy, a.audit_rating AS AuditRating";

        /// <summary>
        /// Has no organisation or status filter, so any audit id matches; DueDate is simply
        /// end_date read a second time.
        /// </summary>
        public Task<AuditDBO> GetAuditByIdAsync(int auditId)
        {
            return QueryFirstOrDefaultAsync<AuditDBO>($"SELECT {AuditColumns}, a.status AS Status, a.end_date AS DueDate FROM audits a WHERE a.id = @AuditId;",
                new { AuditId = auditId });
        }

        /// <summary>
        /// The audit of the organisation with its type, site, status and creator names and the
        /// names of its auditors, leads and auditees, as the audit export shows them.
        /// </summary>
        public async Task<AuditDTO> GetAuditById(int orgId, int auditId)
        {
            // The joins are LEFT joins, so a missing type, site or creator leaves that name null
            // without dropping the audit.
            var audit = await QueryFirstOrDefaultAsync<AuditDTO>($@"SELECT {AuditColumns},
                       t.name AS AuditTypeName, s.location_name AS SiteName, u.display_name AS CreatedByName
                FROM audits a
                LEFT JOIN audit_types t ON t.id = a.audit_type_id
                LEFT JOIN incident_locations s ON s.id = a.site_id
                LEFT JOIN users u ON u.id = a.created_by
                WHERE a.id = @AuditId AND a.organisation_id = @OrgId;", new { AuditId = auditId, OrgId = orgId });
            // An unknown id, or an audit of another organisation, gives null before any name query
            // runs.
            if (audit == null)
                return null;
            // A status_id outside AuditStatusEnum gives a null StatusName instead of a number
            // rendered as text.
            audit.StatusName = Enum.IsDefined(typeof(AuditStatusEnum), audit.StatusId) ? ((AuditStatusEnum)audit.StatusId).ToString() : null;
            // These three reads run in sequence on the shared connection, each opening and closing
            // it itself; an audit with no linked users gets empty strings.
            audit.AllAuditorNames = await GetInternalAuditorNamesByAuditIdAsync(auditId);
            audit.AllAuditLeadsNames = string.Join(", ", await GetAllAuditLeadsNames(auditId));
            audit.AllAuditeesNames = string.Join(", ", await GetAllAuditeesNames(auditId));
            return audit;
        }

        /// <summary>The audit's stored checks; an audit without a checks row gives empty checks.</summary>
        public async Task<AuditCheckDBO> GetAuditChecks(int auditId)
        {
            return await GetAuditChecksByAuditIdAsync(auditId) ?? new AuditCheckDBO();
        }

        public Task<AuditCheckDBO> GetAuditChecksByAuditIdAsync(int auditId)
        {
            // Of several active rows, the one with the highest id wins; none gives null.
            return QueryFirstOrDefaultAsync<AuditCheckDBO>("SELECT checks AS Checks FROM audit_checks WHERE audit_id = @AuditId AND status = 1 ORDER BY id DESC LIMIT 1;",
                new { AuditId = auditId });
        }

        /// <summary>The display names of the audit's internal auditors (users), comma separated.</summary>
        public async Task<string> GetInternalAuditorNamesByAuditIdAsync(int auditId, IDbTransaction transaction = null)
        {
            // The buffered argument is ignored by QueryListAsync; the transaction lets the read
            // see rows written in the caller's uncommitted work.
            var names = await QueryListAsync<string>(@"SELECT u.display_name FROM audit_auditors aa
                JOIN users u ON u.id = aa.user_id
                WHERE aa.audit_id = @AuditId AND aa.status = 1 ORDER BY aa.id;", new { AuditId = auditId }, true, transaction);
            return string.Join(", ", names);
        }

        public Task<List<int>> GetAuditLeadUserIdsByAuditIdAsync(int auditId)
        {
            // No ORDER BY, so the id order is whatever the database returns.
            return QueryListAsync<int>("SELECT user_id FROM audit_leads WHERE audit_id = @AuditId AND status = 1;", new { AuditId = auditId });
        }

        public Task<List<int>> GetAuditeesUserIdsByAuditIdAsync(int auditId)
        {
            return QueryListAsync<int>("SELECT user_id FROM audit_auditees WHERE audit_id = @AuditId AND status = 1;", new { AuditId = auditId });
        }

        public Task<List<string>> GetAllAuditLeadsNames(int auditId)
        {
            return QueryListAsync<string>(@"SELECT u.display_name FROM audit_leads l JOIN users u ON u.id = l.user_id
                WHERE l.audit_id = @AuditId AND l.status = 1 ORDER BY l.id;", new { AuditId = auditId });
        }

        public Task<List<string>> GetAllAuditeesNames(int auditId)
        {
            return QueryListAsync<string>(@"SELECT u.display_name FROM audit_auditees ae JOIN users u ON u.id = ae.user_id
                WHERE ae.audit_id = @AuditId AND ae.status = 1 ORDER BY ae.id;", new { AuditId = auditId });
        }

        /// <summary>The name of the organisation's site (incident location).</summary>
        public string GetSiteName(int orgId, int siteId)
        {
            // No row, including a site that belongs to another organisation, gives null through
            // FirstOrDefault.
            return QueryList<string>("SELECT location_name FROM incident_locations WHERE id = @SiteId AND organisation_id = @OrgId;",
                new { SiteId = siteId, OrgId = orgId }).FirstOrDefault();
        }
    }
}
