/*
 * These repository methods read and write the link between users, organisations and companies in
 * user_companies, together with the job designations recorded in ptw_user_job_designations. The
 * two site-and-company lookups run six queries: issuer, approver and reviewer, each asked once
 * with a wide company filter and once with a narrow one. The other methods run single queries or
 * inserts through Dapper on the shared _conn. Each method wraps its work in try/finally and hands
 * the flag from OpenConnection to CloseConnection. InsertInPtwUserCompanies calls
 * GetDefaultCompanyId once for each record before inserting it.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        /// <summary>
        /// Fills the six flags on the caller's data object and returns that same instance, so the
        /// caller and the result share state. A flag is true when at least one distinct user id
        /// comes back for that designation.
        /// </summary>
        public UserExistsInSiteAndCompanyDBO UserExistsInSiteAndCompany(int siteId, int companyId, int orgId, UserExistsInSiteAndCompanyDBO data)
        {
            var opened = false;
            try
            {
                // The text ends at "job_designation_id = " so that a parameter name can be added
                // to it. Each of the three queries below differs only in which designation it
                // filters on. The IN list accepts users whose company is either the organisation's
                // default company or companyId. If default_company_id is NULL, the subquery yields
                // NULL, so IN can match only companyId.
                var sql = @"SELECT DISTINCT(ptj.user_id)
                                    FROM ptw_user_job_designations AS ptj
                                    JOIN user_companies AS pu ON pu.user_id = ptj.user_id
                                    JOIN incident_locations AS il ON il.organisation_id = ptj.organisation_id AND
                                        il.status = @Status AND il.is_active = @Status
                                    JOIN incident_sites AS isi ON isi.user_id = ptj.user_id AND isi.incident_location_id = il.id
                                    WHERE ptj.organisation_id = @orgId 
                                    AND isi.incident_location_id = @siteId 
                                    AND pu.ptw_company_id IN ((SELECT default_company_id FROM organisations WHERE id = @orgId), @companyId)
                                    AND ptj.job_designation_id = ";
                // Appending "@Issuer;" completes the comparison, giving "... job_designation_id =
                // @Issuer;". The approver and reviewer strings are built the same way.
                var paramsIssuer = sql + "@Issuer;";
                var paramsApprover = sql + "@Approver;";
                var paramsReviewer = sql + "@Reviewer;";
                // One parameter object serves all six queries. Status fills both il.status and
                // il.is_active, so a location counts only when both columns equal
                // RecordStatus.Active.
                var param = new
                {
                    Issuer = PTWJobDesignation.Issuer,
                    Approver = PTWJobDesignation.Approver,
                    Reviewer = PTWJobDesignation.Reviewer,
                    siteId,
                    companyId,
                    orgId,
                    Status = RecordStatus.Active
                };

                opened = OpenConnection();

                // The three queries run one after another on the same connection. Each list holds
                // the distinct user ids for one designation at the site.
                var issuers = _conn.Query<int>(paramsIssuer, param).ToList();
                var approvers = _conn.Query<int>(paramsApprover, param).ToList();
                var reviewers = _conn.Query<int>(paramsReviewer, param).ToList();

                data.IssuerExists = issuers.Count() > 0;
                data.ApproverExists = approvers.Count() > 0;
                data.ReviewerExists = reviewers.Count() > 0;

                // Same joins as above, but the company must equal companyId exactly. Every id
                // found here also meets the wider IN filter, so a "same company" flag can be true
                // only when the matching site-wide flag is also true. Example: default company 5,
                // companyId 9. A reviewer whose row has ptw_company_id 5 sets ReviewerExists but
                // not ReviewerExistsInSameCompany.
                var sqlSameCompany = @"SELECT DISTINCT(ptj.user_id)
                                        FROM ptw_user_job_designations AS ptj
                                        JOIN user_companies AS pu ON pu.user_id = ptj.user_id
                                        JOIN incident_locations AS il ON il.organisation_id = ptj.organisation_id AND
                                            il.status = @Status AND il.is_active = @Status
                                        JOIN incident_sites AS isi ON isi.user_id = ptj.user_id AND isi.incident_location_id = il.id
                                        WHERE ptj.organisation_id = @orgId 
                                        AND isi.incident_location_id = @siteId 
                                        AND pu.ptw_company_id = @companyId 
                                        AND ptj.job_designation_id = ";

                // The variables are reused with the narrow base text, and the parameter suffixes
                // stay the same.
                paramsIssuer = sqlSameCompany + "@Issuer;";
                paramsApprover = sqlSameCompany + "@Approver;";
                paramsReviewer = sqlSameCompany + "@Reviewer;";

                var issuersSameCompany = _conn.Query<int>(paramsIssuer, param).ToList();
                var approversSameCompany = _conn.Query<int>(paramsApprover, param).ToList();
                var reviewersSameCompany = _conn.Query<int>(paramsReviewer, param).ToList();

                data.IssuerExistsInSameCompany = issuersSameCompany.Count() > 0;
                data.ApproverExistsInSameCompany = approversSameCompany.Count() > 0;
                data.ReviewerExistsInSameCompany = reviewersSameCompany.Count() > 0;

                return data;
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Runs the same six queries as UserExistsInSiteAndCompany but returns the user ids instead
        /// of flags. The results are added to the lists inside the two tuples: Item1 gets issuers,
        /// Item2 approvers and Item3 reviewers. The tuples themselves are never replaced, so all
        /// six lists must be non-null before the call.
        /// </summary>
        public void GetUserExistsInSiteAndCompany(int siteId, int companyId, int orgId, ref Tuple<List<int>, List<int>, List<int>> assignersInSite, ref Tuple<List<int>, List<int>, List<int>> assignersInSiteAndCompany)
        {
            var opened = false;
            try
            {
                var sql = @"SELECT DISTINCT(ptj.user_id)
                                    FROM ptw_user_job_designations AS ptj
                                    JOIN user_companies AS pu ON pu.user_id = ptj.user_id
                                    JOIN incident_locations AS il ON il.organisation_id = ptj.organisation_id AND
                                        il.status = @Status AND il.is_active = @Status
                                    JOIN incident_sites AS isi ON isi.user_id = ptj.user_id AND isi.incident_location_id = il.id
                                    WHERE ptj.organisation_id = @orgId 
                                    AND isi.incident_location_id = @siteId 
                                    AND pu.ptw_company_id IN ((SELECT default_company_id FROM organisations WHERE id = @orgId), @companyId)
                                    AND ptj.job_designation_id = ";
                var paramsIssuer = sql + "@Issuer;";
                var paramsApprover = sql + "@Approver;";
                var paramsReviewer = sql + "@Reviewer;";
                var param = new
                {
                    Issuer = PTWJobDesignation.Issuer,
                    Approver = PTWJobDesignation.Approver,
                    Reviewer = PTWJobDesignation.Reviewer,
                    siteId,
                    companyId,
                    orgId,
                    Status = RecordStatus.Active
                };

                opened = OpenConnection();

                var issuers = _conn.Query<int>(paramsIssuer, param).ToList();
                var approvers = _conn.Query<int>(paramsApprover, param).ToList();
                var reviewers = _conn.Query<int>(paramsReviewer, param).ToList();

                // AddRange appends, so ids already in the lists stay. Calling the method twice
                // with the same tuples leaves each id in the list twice.
                assignersInSite.Item1.AddRange(issuers);
                assignersInSite.Item2.AddRange(approvers);
                assignersInSite.Item3.AddRange(reviewers);

                var sqlSameCompany = @"SELECT DISTINCT(ptj.user_id)
                                        FROM ptw_user_job_designations AS ptj
                                        JOIN user_companies AS pu ON pu.user_id = ptj.user_id
                                        JOIN incident_locations AS il ON il.organisation_id = ptj.organisation_id AND
                                            il.status = @Status AND il.is_active = @Status
                                        JOIN incident_sites AS isi ON isi.user_id = ptj.user_id AND isi.incident_location_id = il.id
                                        WHERE ptj.organisation_id = @orgId 
                                        AND isi.incident_location_id = @siteId 
                                        AND pu.ptw_company_id = @companyId 
                                        AND ptj.job_designation_id = ";

                paramsIssuer = sqlSameCompany + "@Issuer;";
                paramsApprover = sqlSameCompany + "@Approver;";
                paramsReviewer = sqlSameCompany + "@Reviewer;";

                var issuersSameCompany = _conn.Query<int>(paramsIssuer, param).ToList();
                var approversSameCompany = _conn.Query<int>(paramsApprover, param).ToList();
                var reviewersSameCompany = _conn.Query<int>(paramsReviewer, param).ToList();

                // The second tuple receives ids from the company-only query. Each of its lists is
                // therefore a subset of the matching list added to assignersInSite in this call.
                assignersInSiteAndCompany.Item1.AddRange(issuersSameCompany);
                assignersInSiteAndCompany.Item2.AddRange(approversSameCompany);
                assignersInSiteAndCompany.Item3.AddRange(reviewersSameCompany);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Returns the user id when the user has a user_companies row and a
        /// ptw_user_job_designations row with jobId in the same organisation. When no row matches,
        /// FirstOrDefault on int yields 0.
        /// </summary>
        public int GetUserInPtwUserCompanies(int userId, int orgId, PTWJobDesignation jobId)
        {
            var opened = false;
            try
            {
                // Joining on both organisation_id and user_id keeps a designation held in another
                // organisation from matching.
                var sql = @"SELECT puc.user_id
                                FROM user_companies puc
                                JOIN ptw_user_job_designations puj
                                ON puj.organisation_id = puc.organisation_id
                                AND puj.user_id = puc.user_id
                                where puc.organisation_id = @orgId
                                AND puc.user_id = @userId
                                AND puj.job_designation_id = @jobId";
                var param = new
                {
                    userId,
                    orgId,
                    jobId
                };

                return _conn.Query<int>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Finds the active company in orgId whose company_name equals the organisation's
        /// organisation_name. Reading int? makes FirstOrDefault return null when no company
        /// matches, so callers can tell "none" apart from an id. If several rows match, the first
        /// one returned is used.
        /// </summary>
        public int? GetDefaultCompanyId(int orgId)
        {
            var opened = false;
            try
            {
                var sql = @"SELECT pc.id
                                FROM ptw_companies pc 
                                JOIN organisations o
                                ON pc.organisation_id = o.id
                                WHERE pc.organisation_id = @orgId 
                                AND pc.company_name = o.organisation_name AND 
                                    pc.status = @Status AND pc.is_active = @Status";
                // The literal 1 fills both pc.status and pc.is_active.
                var param = new
                {
                    orgId,
                    Status = 1
                };

                return _conn.Query<int?>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Lists every organisation that has a default company set. The column aliases match the
        /// PtwOrganisationCompanyDBO property names that Dapper maps them to.
        /// </summary>
        public List<PtwOrganisationCompanyDBO> GetOrganisationsByDefaultCompany()
        {
            var opened = false;
            try
            {
                var sql = @"SELECT id AS OrganisationId,
                                        default_company_id AS DefaultCompanyId
                                FROM organisations 
                                WHERE default_company_id IS NOT NULL";
                return _conn.Query<PtwOrganisationCompanyDBO>(sql).ToList();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Returns one row for each designation the user holds in the organisation, or an empty
        /// list when there are none.
        /// </summary>
        public List<PtwUserJobDesignationDBO> GetUserJobDesignationByOrgIdAndUserId(int orgId, int userId)
        {
            var opened = false;
            try
            {
                var sql = @"SELECT pjd.user_id AS UserId,
                                        pjd.organisation_id AS OrganisationId,
                                        pjd.job_designation_id AS JobDesignationId
                                        FROM ptw_user_job_designations AS pjd
                                        WHERE pjd.organisation_id = @OrgId AND pjd.user_id = @UserId;";
                var param = new
                {
                    OrgId = orgId,
                    UserId = userId
                };
                return _conn.Query<PtwUserJobDesignationDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Looks up the user's company link by user and organisation only. FirstOrDefault gives the
        /// type's default when no row exists, and the first row when more than one exists.
        /// </summary>
        public PTWUserCompanyDBO GetExistingUserByOrgIdCompanyIdUserId(int userId, int orgId)
        {
            var opened = false;
            try
            {
                var sql = @"SELECT user_id AS UserId,
                                        organisation_id AS OrganisationId,
                                        ptw_company_id AS CompanyId
                                    FROM user_companies WHERE user_id = @UserId AND organisation_id = @OrgId";
                var param = new
                {
                    UserId = userId,
                    OrgId = orgId
                };
                return _conn.Query<PTWUserCompanyDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Runs the same lookup as GetExistingUserByOrgIdCompanyIdUserId with the same parameters
        /// and the same result.
        /// </summary>
        public PTWUserCompanyDBO GetExistingUserByOrgIdUserId(int userId, int orgId)
        {
            var opened = false;
            try
            {
                var sql = @"SELECT user_id AS UserId,
                                        organisation_id AS OrganisationId,
                                        ptw_company_id AS CompanyId
                                    FROM user_companies WHERE user_id = @UserId AND organisation_id = @OrgId; ";
                var param = new
                {
                    UserId = userId,
                    OrgId = orgId
                };
                return _conn.Query<PTWUserCompanyDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(opened);
            }
        }
        /// <summary>
        /// Changes the company on the user_companies row for the user and organisation. Returns the
        /// count that Execute reports, which is 0 when no such row exists. No row is inserted in
        /// that case; InsertInPtwUserCompany does the inserting.
        /// </summary>
        public int UpdateCompanyRecord(PTWUserCompanyDBO userCompany)
        {
            var opened = false;
            try
            {
                var sql = @"UPDATE user_companies u
                                        SET u.ptw_company_id=@CompanyId
                                    WHERE u.user_id=@UserId AND u.organisation_id=@OrganisationId";
                // Property names carry over as UserId, OrganisationId and CompanyId, matching the
                // placeholders in the SQL.
                var param = new
                {
                    userCompany.UserId,
                    userCompany.OrganisationId,
                    userCompany.CompanyId
                };
                opened = OpenConnection();
                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Inserts one user_companies row for each record, using its organisation's default company
        /// found by name. Records whose organisation has no such company are skipped. Each record
        /// must have an OrganisationId, because .Value throws InvalidOperationException on a null.
        /// Returns the total rows inserted. Example: three records, one in an organisation with no
        /// matching company, gives 1 + 1 = 2.
        /// </summary>
        public int InsertInPtwUserCompanies(List<PtwUserJobDesignationDBO> filtered)
        {
            var opened = false;
            try
            {
                var sql = @"INSERT INTO user_companies (user_id, organisation_id, ptw_company_id)
                                 VALUES (@UserId, @OrgId, @CompanyId)";
                var result = 0;
                foreach (var record in filtered)
                {
                    // This is a separate query for each record, so a list with the same
                    // organisation repeated looks up that company once per entry.
                    var companyId = GetDefaultCompanyId(record.OrganisationId.Value);
                    if (companyId != null)
                    {
                        var param = new
                        {
                            record.UserId,
                            OrgId = record.OrganisationId,
                            CompanyId = companyId
                        };
                        // Execute returns the rows affected by this insert, and it is added to the
                        // running total.
                        result = result + _conn.Execute(sql, param);
                    }

                }
                return result;

            }
            finally
            {
                CloseConnection(opened);
            }
        }

        public int InsertInPtwUserCompany(PTWUserCompanyDBO userCompany)
        {
            var opened = false;
            try
            {
                var sql = @"INSERT INTO user_companies (user_id, organisation_id, ptw_company_id)
                                 VALUES (@UserId, @OrgId, @CompanyId)";
                var param = new
                {
                    userCompany.UserId,
                    OrgId = userCompany.OrganisationId,
                    userCompany.CompanyId
                };
                return _conn.Execute(sql, param);

            }
            finally
            {
                CloseConnection(opened);
            }
        }

        /// <summary>
        /// Reads default_company_id straight from the organisation row, and only when its status is
        /// 1. This differs from GetDefaultCompanyId, which matches the company to the organisation
        /// by name. ExecuteScalar&lt;int&gt; returns the first column of the first row as an int.
        /// </summary>
        public int GetDefaultCompany(int orgId)
        {
            var opened = false;
            try
            {
                var sql = @"SELECT default_company_id
                                 FROM organisations
                                 WHERE organisations.id = @orgId
                                 AND status = 1;";
                var param = new
                {
                    orgId
                };
                opened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql, param);

            }
            finally
            {
                CloseConnection(opened);
            }
        }
    }
}
