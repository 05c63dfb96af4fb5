/*
 * Reads and writes contractor company data in MySQL through Dapper. The data covers company
 * records, their key contacts, permit job types, site links, attachments, and user-to-company and
 * user-to-organisation mappings, plus read-only lookups of incidents and permits tied to a
 * company. Apart from GetTypeOfPermitByCompanyId and the private ReturnDBColumnName, each method
 * that reaches the database follows one pattern: call OpenConnection, run its statements on the
 * shared _conn, and pass the flag OpenConnection returned to CloseConnection in a finally block.
 * Most queries filter on an organisation id and on RecordStatus.Active, but the job-type,
 * site-link and key-contact delete methods filter only on the company id. No method here opens a
 * transaction, so a delete followed by an insert runs as two separate statements unless the caller
 * wraps them.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Each method opens the shared connection only if it was not already open, and closes it only
    /// in that case, so callers can run several calls on one open connection.
    /// </summary>
    public class ContractorRepo : BaseRepo
    {
        /// <summary>
        /// Passes an existing connection to BaseRepo. Every query in this class then runs on _conn,
        /// so one open connection can serve a sequence of calls.
        /// </summary>
        public ContractorRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Passes a connection string to BaseRepo instead of an existing connection; the query
        /// methods below behave the same way with either constructor.
        /// </summary>
        public ContractorRepo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Company lookups and writes here are always scoped to an organisation id, so one tenant's
        /// data is not read or changed through another tenant's id.
        /// </summary>
        public CompanyDBO GetCompanyRecordById(int companyId, int orgId)
        {
            // These queries do not require a transaction as they are simple select queries
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Status is passed as the RecordStatus enum itself. Dapper sends an enum parameter
                // as its underlying integer, so this has the same effect as the (int) casts used
                // in other methods of this class.
                var parameters = new
                {
                    CompanyId = companyId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active
                };
                // Each column is aliased to a CompanyDBO property name so Dapper can map by name;
                // for example short_code fills CompanyShortCode.
                string query = @"SELECT 
                                    id AS Id,
                                    company_name AS CompanyName,
                                    short_code AS CompanyShortCode,
                                    organisation_id AS OrganisationId,
                                    company_type_id AS CompanyTypeId,
                                    is_active As IsActive,
                                    status AS Status,
                                    address AS Address,
                                    website AS Website,
                                    other_details AS OtherDetails,
                                    created_on AS CreatedOn,
                                    updated_on AS UpdatedOn,
                                    created_by AS CreatedBy,
                                    updated_by AS UpdatedBy
                                 FROM 
                                     ptw_companies
                                 WHERE 
                                     id = @CompanyId AND
                                     status = @Status AND
                                     organisation_id = @OrganisationId";

                // Only active companies in the given organisation are returned; otherwise the
                // result is null.
                return _conn.QueryFirstOrDefault<CompanyDBO>(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Writes only the status column and updated_on. A company set to status 0 here drops out
        /// of every query in this class that filters on status being Active. The method returns
        /// nothing, so a company id from another organisation goes unnoticed.
        /// </summary>
        public void UpdateCompanyStatus(bool newStatus, int companyId, int organisationId)
        {
            // isOpened starts false so that if anything throws before OpenConnection returns, the
            // finally block passes false and does not close a connection this method did not open.
            bool isOpened = false;
            try
            {
                // true becomes the RecordStatus.Active value and false becomes 0, so no other
                // status can be written through this method. The timestamp comes from the
                // application clock in UTC, not from the database clock.
                var parameters = new
                {
                    NewStatus = newStatus ? (int)RecordStatus.Active : 0,
                    CompanyId = companyId,
                    OrganisationId = organisationId,
                    UpdatedOn = DateTime.UtcNow
                };
                isOpened = OpenConnection();
                string updateQuery = @"
                                UPDATE ptw_companies
                                SET 
                                    status = @NewStatus,
                                    updated_on = @UpdatedOn
                                WHERE 
                                    id = @CompanyId AND 
                                    organisation_id = @OrganisationId";
                // The organisation_id condition means an id belonging to another organisation
                // matches no row. The statement then changes nothing, and Execute's row count is
                // discarded.
                _conn.Execute(updateQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns true when at least one active company in the organisation has exactly this name.
        /// No id is excluded, so checking a company's own unchanged name during an edit would count
        /// the company itself; GetDuplicateCompanyByNameForUpdate covers that case.
        /// </summary>
        public bool IsCompanyNameDuplicate(string companyName, int orgId)
        {
            bool isOpened = false;
            try
            {
                // Companies whose status is not Active are not counted, so the name of a
                // deactivated company can be reused.
                string query = @"SELECT COUNT(id) 
                        FROM ptw_companies 
                        WHERE company_name = @CompanyName AND
                        status = @Status
                        AND organisation_id = @OrganisationId";
                var parameters = new
                {
                    CompanyName = companyName,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                // The name is compared with the column's collation, so whether case or trailing
                // spaces count as a match depends on the database.
                return _conn.ExecuteScalar<int>(query, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only Id and CompanyName are selected, so the other CompanyDBO properties keep their
        /// default values. If two active companies in the organisation share the name, for example
        /// ids 14 and 9, ORDER BY id LIMIT 1 returns id 9. The result is null when none match.
        /// </summary>
        public CompanyDBO GetCompanyByName(string companyName, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"SELECT id AS Id, company_name AS CompanyName
                    FROM ptw_companies
                    WHERE company_name = @CompanyName
                      AND status = @Status
                      AND organisation_id = @OrganisationId
                    ORDER BY id
                    LIMIT 1";
                var parameters = new
                {
                    CompanyName = companyName,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active
                };
                return _conn.QueryFirstOrDefault<CompanyDBO>(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Prefix search over active company names in the organisation, returning at most 25 rows
        /// ordered by name. Each row also carries IsLinkedToSite, which shows whether the company
        /// is already linked to the given site.
        /// </summary>
        public async Task<List<CompanySearchResultDto>> SearchCompaniesByName(int orgId, string searchTerm, int? siteId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // LEFT(name, CHAR_LENGTH(term)) = term is a prefix test. For the term 'Ab', the
                // first two characters are compared, so 'Abacus Ltd' matches and 'Lab Co' does
                // not. Unlike LIKE, a '%' or '_' in the term is compared literally. An empty term
                // matches every name, and a null term matches none. When @SiteId is null, the CASE
                // yields 0 for every row. A company must be linked to at least one active site of
                // the organisation to appear at all.
                const string query = @"SELECT DISTINCT
                        pc.id AS CompanyId,
                        pc.company_name AS CompanyName,
                        CASE WHEN @SiteId IS NOT NULL AND EXISTS (
                            SELECT 1 FROM incident_location_companies selected_ilc
                            WHERE selected_ilc.company_id = pc.id
                              AND selected_ilc.incident_location_id = @SiteId
                        ) THEN 1 ELSE 0 END AS IsLinkedToSite
                    FROM ptw_companies pc
                    WHERE pc.organisation_id = @OrganisationId
                      AND pc.status = @Active
                      AND pc.is_active = @Active
                      AND LEFT(pc.company_name, CHAR_LENGTH(@SearchPattern)) = @SearchPattern
                      -- Search across active sites; the selected site does not filter the results.
                      AND EXISTS (
                          SELECT 1
                          FROM incident_location_companies ilc
                          INNER JOIN incident_locations il
                              ON il.id = ilc.incident_location_id
                          WHERE ilc.company_id = pc.id
                            AND il.organisation_id = @OrganisationId
                            AND il.status = @Active
                            AND il.is_active = @Active
                      )
                    ORDER BY pc.company_name
                    LIMIT 25";
                // A null siteId is sent as SQL NULL, and the CASE expression checks for that
                // before it looks for a link.
                var parameters = new
                {
                    OrganisationId = orgId,
                    SearchPattern = searchTerm,
                    SiteId = siteId,
                    Active = (int)RecordStatus.Active
                };

                // QueryAsync runs on the connection that OpenConnection opened synchronously, and
                // the finally block closes it only after the awaited query has finished.
                return (await _conn.QueryAsync<CompanySearchResultDto>(query, parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true only when the site exists in this organisation and both its status and
        /// is_active equal the Active value. An inactive site or one from another organisation
        /// gives false.
        /// </summary>
        public bool IsActiveSiteInOrganisation(int siteId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"SELECT COUNT(1)
                    FROM incident_locations
                    WHERE id = @SiteId
                      AND organisation_id = @OrganisationId
                      AND status = @Active
                      AND is_active = @Active";
                var parameters = new
                {
                    SiteId = siteId,
                    OrganisationId = orgId,
                    Active = (int)RecordStatus.Active
                };

                return _conn.ExecuteScalar<int>(query, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts at most one row. The row count from ExecuteAsync is discarded, so the caller
        /// cannot tell whether a link was added, was already present, or was refused because the
        /// site or company failed a check.
        /// </summary>
        public async Task LinkCompanyToSite(int companyId, int siteId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The site and the company must both belong to the organisation and be active. If
                // either check fails, the SELECT yields no row and nothing is inserted, without
                // raising an error.
                const string query = @"INSERT INTO incident_location_companies
                        (incident_location_id, company_id)
                    SELECT @SiteId, pc.id
                    FROM ptw_companies pc
                    INNER JOIN incident_locations il
                        ON il.id = @SiteId
                    WHERE pc.id = @CompanyId
                      AND pc.organisation_id = @OrganisationId
                      AND pc.status = @Active
                      AND il.organisation_id = @OrganisationId
                      AND il.status = @Active
                      AND il.is_active = @Active
                      -- Keep link requests safe to retry without duplicating the association.
                      AND NOT EXISTS (
                          SELECT 1 FROM incident_location_companies existing
                          WHERE existing.incident_location_id = @SiteId
                            AND existing.company_id = pc.id
                      )";
                var parameters = new
                {
                    SiteId = siteId,
                    CompanyId = companyId,
                    OrganisationId = orgId,
                    Active = (int)RecordStatus.Active
                };

                await _conn.ExecuteAsync(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The result is read as int? so that an empty result becomes null through FirstOrDefault.
        /// Read as int, it would become 0, which could not be told apart from a real id.
        /// </summary>
        public int? GetFirstCompanyTypeIdByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();
                const string query = @"SELECT id 
                         FROM organisation_company_types 
                         WHERE organisation_id = @OrganisationId 
                         AND status = @Status 
                         ORDER BY id ASC 
                         LIMIT 1";
                // Returns the lowest active company type id for the organisation, or null if it
                // has none.
                return _conn.Query<int?>(query, parameters, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks for an active company in the organisation that uses exactly this short code,
        /// compared under the column's collation. No id is excluded, so checking the short code of
        /// the company being edited against itself would report a clash;
        /// GetDuplicateCompanyShortCodeForUpdate handles edits.
        /// </summary>
        public string GetDuplicateCompanyShortCode(string CompanyShortCode, int orgId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    CompanyShortCode = CompanyShortCode,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                // Returns the matching short code, or null when no active company in the
                // organisation uses it.
                return _conn.Query<string>(@"SELECT c.short_code
                                        from ptw_companies as c
                                where c.short_code = @CompanyShortCode AND
                                      c.status = @Status  AND
                                      c.organisation_id = @OrganisationId", parameters, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts one company and returns its new id. Dapper binds each @ name to the CompanyDBO
        /// property of the same name. The company's Id is not part of the insert, and Status and
        /// IsActive are taken from the object as given, so nothing here forces a new company to be
        /// active.
        /// </summary>
        public int CreateCompanyRecord(CompanyDBO company)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                string query = @"INSERT INTO ptw_companies
                        (company_name, organisation_id, is_active, status, address, website, 
                        other_details, created_on, created_by, updated_on, updated_by, short_code, 
                        company_type_id)
                        VALUES (@CompanyName, @OrganisationId, @IsActive, @Status, @Address, 
                        @Website, @OtherDetails, @CreatedOn, @CreatedBy, @UpdatedOn, @UpdatedBy, 
                        @CompanyShortCode, @CompanyTypeId);
                        SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID() is kept per session, so it returns the id generated by the
                // INSERT just run on this connection, even when other sessions insert at the same
                // time. ExecuteScalar reads it as the result of the command.
                return _conn.ExecuteScalar<int>(query, company);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Updates the editable fields of a company. Status, created_on and created_by are not
        /// written. OrganisationId is only used in the WHERE clause, so this method cannot move a
        /// company to another organisation.
        /// </summary>
        public bool UpdateCompanyRecord(CompanyDBO company)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                string query = @"UPDATE ptw_companies
                                 SET company_name = @CompanyName, 
                                     short_code = @CompanyShortCode,
                                     company_type_id = @CompanyTypeId,
                                     is_active = @IsActive, 
                                     updated_on = @UpdatedOn, 
                                     updated_by = @UpdatedBy,
                                     address = @Address,
                                     website = @Website,
                                     other_details = @OtherDetails
                                 WHERE id = @Id AND organisation_id = @OrganisationId";

                int rowAffected = _conn.Execute(query, company);
                // False means no row matched this id within the organisation.
                return rowAffected > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Adds key contacts without removing existing ones. To replace the set, call
        /// DeleteKeyContactsForCompany and then this method. contractorId is written to the
        /// company_id column.
        /// </summary>
        public void InsertKeyContactsForCompany(int contractorId, int orgId, List<int> keyContactUserIds)
        {
            // A null or empty list returns before any connection is opened, and before any SQL is
            // built, since an empty VALUES list would be invalid.
            if (keyContactUserIds == null || !keyContactUserIds.Any())
            {
                return;
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Build bulk insert query
                var valuesList = new List<string>();
                var parameters = new DynamicParameters();

                // Each user id gets its own numbered parameter, for example UserId0 and UserId1,
                // while the contractor and organisation ids are shared by all rows.
                for (int i = 0; i < keyContactUserIds.Count; i++)
                {
                    // Example: for user ids [7, 9] the values become "(@ContractorId, @UserId0,
                    // @OrgId), (@ContractorId, @UserId1, @OrgId)", with UserId0 = 7 and UserId1 =
                    // 9. The statement grows by one tuple for each contact.
                    valuesList.Add($"(@ContractorId, @UserId{i}, @OrgId)");
                    parameters.Add($"UserId{i}", keyContactUserIds[i]);
                }
                // The shared ContractorId and OrgId are added once, after the loop, because every
                // tuple refers to the same two names.
                parameters.Add("ContractorId", contractorId);
                parameters.Add("OrgId", orgId);

                // Sends all contacts in one multi-row INSERT. If a (company, user) row already
                // clashes with a unique key, the row is kept and only org_id is rewritten, so
                // repeat calls do not fail on duplicates.
                string query = @"INSERT INTO company_key_contacts
                        (company_id, user_id, org_id)
                            VALUES " + string.Join(", ", valuesList) +
                            " ON DUPLICATE KEY UPDATE org_id = VALUES(org_id)";

                _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes every key contact row for the company id, whatever its org_id. The caller is
        /// responsible for the company belonging to the expected organisation.
        /// </summary>
        public void DeleteKeyContactsForCompany(int contractorId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                string query = @"DELETE FROM company_key_contacts 
                            WHERE company_id = @ContractorId";
                var parameters = new
                {
                    ContractorId = contractorId
                };
                _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// The inner join with users leaves out contact rows whose user id has no users row. No
        /// user status is checked, so inactive users are still returned. The result is an empty
        /// list when the company has no contacts.
        /// </summary>
        public List<UserDBO> GetKeyContactsForCompany(int contractorId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new
                {
                    ContractorId = contractorId,
                    OrgId = orgId
                };
                string query = @"SELECT 
                    u.id AS Id, 
                    u.first_name AS FirstName, 
                    u.last_name AS LastName, 
                    u.display_name AS DisplayName, 
                    u.email AS Email, 
                    u.country_code AS CountryCode, 
                    u.mobile_number AS MobileNumber,
                    u.user_uid AS UserUid
                FROM 
                    users u
                INNER JOIN 
                    company_key_contacts kc ON u.id = kc.user_id
                WHERE 
                    kc.company_id = @ContractorId 
                    AND kc.org_id = @OrgId";
                return _conn.Query<UserDBO>(query, parameters, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Reads user ids straight from company_key_contacts without joining users. Unlike
        /// GetKeyContactsForCompany, the result can include ids that have no users row.
        /// </summary>
        public List<int> GetKeyContactUserIdsForCompany(int contractorId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new
                {
                    ContractorId = contractorId,
                    OrgId = orgId
                };
                string query = @"SELECT 
                    user_id 
                FROM 
                    company_key_contacts 
                WHERE 
                    company_id = @ContractorId 
                    AND org_id = @OrgId";
                return _conn.Query<int>(query, parameters, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Finds another active company in the organisation with this name, leaving out the company
        /// being edited. Example: editing company 12 to the name 'Acme' while active company 30 is
        /// also named 'Acme' returns a CompanyDBO with Id 30. With no such company, the result is
        /// null.
        /// </summary>
        public CompanyDBO GetDuplicateCompanyByNameForUpdate(string companyName, int orgId, int companyId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT id AS Id, company_name AS CompanyName
                FROM ptw_companies 
                WHERE company_name = @CompanyName 
                AND organisation_id = @OrganisationId
                AND status = @Status
                AND id != @CompanyId
                ORDER BY id
                LIMIT 1";
                var parameters = new
                {
                    CompanyName = companyName,
                    OrganisationId = orgId,
                    CompanyId = companyId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<CompanyDBO>(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the clashing short code string rather than the other company's id, so callers
        /// learn only whether a clash exists.
        /// </summary>
        public string GetDuplicateCompanyShortCodeForUpdate(string CompanyShortCode, int orgId, int companyId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    CompanyShortCode = CompanyShortCode,
                    OrganisationId = orgId,
                    CompanyId = companyId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                // The company being edited is excluded, so keeping its own short code is not
                // reported as a duplicate.
                return _conn.Query<string>(@"SELECT short_code
                         FROM ptw_companies 
                         WHERE short_code = @CompanyShortCode 
                         AND organisation_id = @OrganisationId
                         AND status = @Status
                         AND id != @CompanyId", parameters, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Maps a sort key supplied by a caller onto a fixed SQL expression. Anything not listed
        /// returns an empty string, which the caller treats as meaning "do not sort by this".
        /// </summary>
        private string ReturnDBColumnName(string sortColumn)
        {
            string dbColumnName = string.Empty;
            // The checks are separate if statements rather than else-if. Because sortColumn can
            // equal at most one literal, at most one assignment happens. C# string == is ordinal
            // and case-sensitive, so 'companyname' maps to nothing.
            if (sortColumn == "CompanyName")
            {
                dbColumnName = "pc.company_name";
            }
            if (sortColumn == "CompanyType")
            {
                // oct is the organisation_company_types alias from the LEFT JOIN in
                // GetAllContractorsRecords. Companies without a type have NULL here, and MySQL
                // puts NULLs first when sorting in ascending order.
                dbColumnName = "oct.company_type";
            }
            if (sortColumn == "CompanyShortCode")
            {
                dbColumnName = "pc.short_code";
            }
            if (sortColumn == "Address")
            {
                dbColumnName = "pc.address";
            }
            if (sortColumn == "Website")
            {
                dbColumnName = "pc.website";
            }
            if (sortColumn == "OtherDetails")
            {
                dbColumnName = "pc.other_details";
            }
            if (sortColumn == "CreatedOn")
            {
                dbColumnName = "pc.created_on";
            }
            if (sortColumn == "UpdatedOn")
            {
                dbColumnName = "pc.updated_on";
            }
            if (sortColumn == "TypeOfPermits")
            {
                dbColumnName = "TypeOfPermitsString";
            }
            if (sortColumn == "IsActive")
            {
                // Orders by the label text, so ascending puts "Active" before "Inactive".
                dbColumnName = "CASE WHEN pc.is_active = 1 THEN 'Active' ELSE 'Inactive' END";
            }
            return dbColumnName;
        }
        /// <summary>
        /// Builds one SELECT from filterParams, appending each filter, ORDER BY and LIMIT only when
        /// its input is present. It then reads FOUND_ROWS() on the same connection for the total.
        /// Values from the caller are bound as parameters. Only fixed strings and mapped column
        /// names are concatenated into the SQL.
        /// </summary>
        public async Task<ContractorListDTO> GetAllContractorsRecords(int orgId, ContractorsFilterParam filterParams)
        {
            bool isOpened = false;
            try
            {
                var queryBuilder = new StringBuilder();
                if (filterParams.PageNumber > 0 || filterParams.PageLimit > 0)
                {
                    // SQL_CALC_FOUND_ROWS makes MySQL count every matching row as if there were no
                    // LIMIT, so the FOUND_ROWS() call after the main query returns the full
                    // filtered total rather than the page size. It is added when either PageNumber
                    // or PageLimit is positive, although LIMIT is only appended when both are.
                    queryBuilder.Append("SELECT DISTINCT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    queryBuilder.Append("SELECT DISTINCT ");
                }
                // DISTINCT is needed because the LEFT JOIN to incident_location_companies yields
                // one row per site link, so a company linked to three sites would otherwise appear
                // three times. All selected columns come from pc or oct, so duplicates collapse to
                // one row per company. TypeOfPermitsString and TotalRecordCount come back as ''
                // and 0, and the total is returned separately in TotalRecords.
                queryBuilder.Append(@"
                        pc.id AS Id,
                        pc.company_name AS CompanyName,
                        pc.company_type_id AS CompanyTypeId,
                        oct.company_type AS CompanyType,
                        pc.short_code AS CompanyShortCode,
                        pc.organisation_id AS OrganisationId,
                        pc.address AS Address,
                        pc.website AS Website,
                        pc.other_details AS OtherDetails,
                        pc.status AS Status,
                        pc.is_active AS IsActive,
                        pc.created_on AS CreatedOn,
                        pc.updated_on AS UpdatedOn,
                        pc.created_by AS CreatedBy,
                        pc.updated_by AS UpdatedBy,
                        '' AS TypeOfPermitsString,
                        0 AS TotalRecordCount
                        FROM 
                            ptw_companies AS pc
                        LEFT JOIN 
                            organisation_company_types oct ON pc.company_type_id = oct.id
                        LEFT JOIN 
                            incident_location_companies ilc ON pc.id = ilc.company_id
                        WHERE 
                            pc.organisation_id = @OrgId AND pc.status = @Status");

                // The date filter is applied only when both dates are set; one date alone adds no
                // condition. BETWEEN includes both ends, and ToDate is sent as that day followed
                // by 23:59:59, so the whole last day is included. FromDate is sent unchanged, so a
                // time of day on it excludes earlier rows from that day.
                if (filterParams.FromDate != null && filterParams.ToDate != null)
                {
                    queryBuilder.Append(" AND pc.created_on BETWEEN @FromDate AND @ToDate ");
                }
                if (filterParams.CompanyTypeIds != null && filterParams.CompanyTypeIds.Any())
                {
                    // Dapper expands "IN @CompanyTypeIds" into one parameter per list element.
                    // This is why the filter is only added for a non-empty list.
                    queryBuilder.Append(" AND pc.company_type_id IN @CompanyTypeIds ");
                }
                // A null IsActive leaves out this condition, so both active and inactive companies
                // are listed. Status is still required to be Active.
                if (filterParams.IsActive != null)
                {
                    queryBuilder.Append(" AND pc.is_active = @IsActive ");
                }
                if (filterParams.SiteIds != null && filterParams.SiteIds.Any())
                {
                    // Because site links are left-joined, filtering on incident_location_id drops
                    // companies that have no matching site link.
                    queryBuilder.Append(" AND ilc.incident_location_id IN @SiteIds ");
                }
                // A search term made only of whitespace counts as no search. Otherwise the term
                // may match anywhere in the name, short code, creation or update time, or the
                // company's job type names.
                if (!string.IsNullOrWhiteSpace(filterParams.SearchTerm))
                {
                    // LIKE with '%' on both sides matches the term anywhere, and any '%' or '_'
                    // inside the term also acts as a wildcard. created_on and updated_on are
                    // compared as text, so a term such as a year or a day of month matches them.
                    // The GROUP_CONCAT subquery joins all of the company's job type names. For a
                    // company with no job types it is NULL, and NULL LIKE is never true.
                    queryBuilder.Append(@" AND (pc.company_name LIKE CONCAT('%', @SearchTerm, '%') 
                        OR pc.short_code LIKE CONCAT('%', @SearchTerm, '%') 
                        OR pc.created_on LIKE CONCAT('%', @SearchTerm, '%') 
                        OR pc.updated_on LIKE CONCAT('%', @SearchTerm, '%') 
                        OR (SELECT GROUP_CONCAT(ptw_job_types.job_type SEPARATOR ', ') 
                            FROM ptw_job_types 
                            JOIN ptw_job_type_companies ON ptw_job_types.id = ptw_job_type_companies.ptw_job_type_id 
                            WHERE ptw_job_type_companies.company_id = pc.id) 
                        LIKE CONCAT('%', @SearchTerm, '%'))");
                }
                // Sorting is used only when both lists are non-null and non-empty. Otherwise the
                // fixed order by company name applies.
                if (filterParams.SortingColumn != null && 
                    filterParams.SortingOrder != null && 
                    filterParams.SortingColumn.Count > 0 &&
                    filterParams.SortingOrder.Count > 0)
                {
                    var orderByClauses = new List<string>();
                    for (int i = 0; i < filterParams.SortingColumn.Count; i++)
                    {
                        // Sort columns and sort orders are paired by index. Extra entries in the
                        // longer of the two lists are ignored.
                        if (i < filterParams.SortingColumn.Count && i < filterParams.SortingOrder.Count)
                        {
                            string sortOrder = filterParams.SortingOrder[i];
                            // Only "Asc" and "Desc" are accepted, in any letter case; any other
                            // value falls back to ASC. This keeps free text out of the ORDER BY
                            // clause.
                            if (!string.Equals(sortOrder, "Asc", StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(sortOrder, "Desc", StringComparison.OrdinalIgnoreCase))
                            {
                                sortOrder = "ASC";
                            }
                            else
                            {
                                // A valid order is upper-cased, so 'desc' becomes 'DESC'. Only
                                // 'ASC' or 'DESC' ever reaches the SQL.
                                sortOrder = sortOrder.ToUpper();
                            }
                            string dbColumnToSort = ReturnDBColumnName(filterParams.SortingColumn[i]);
                            // Unknown column names map to an empty string and are skipped, so only
                            // names from the fixed list in ReturnDBColumnName are ever
                            // concatenated into the SQL.
                            if (!string.IsNullOrEmpty(dbColumnToSort))
                            {
                                // Example: SortingColumn ['CompanyType', 'Foo'] with SortingOrder
                                // ['desc', 'Asc'] gives the single clause 'oct.company_type DESC'.
                                // 'Foo' maps to nothing and is dropped.
                                orderByClauses.Add($"{dbColumnToSort} {sortOrder}");
                            }
                        }
                    }
                    if (orderByClauses.Count > 0)
                    {
                        queryBuilder.Append(" ORDER BY ");
                        queryBuilder.Append(string.Join(", ", orderByClauses));
                    }
                    else
                    {
                        // When sort lists were given but none of their column names is known, the
                        // fallback is newest first. This differs from the name order used when no
                        // sort lists are given at all.
                        queryBuilder.Append(" ORDER BY pc.created_on DESC ");
                    }
                }
                else
                {
                    queryBuilder.Append(" ORDER BY pc.company_name ASC ");
                }
                // Paging is only applied when both PageNumber and PageLimit are positive;
                // otherwise every matching row is returned.
                if (filterParams.PageNumber > 0 && filterParams.PageLimit > 0)
                {
                    // MySQL's "LIMIT offset, count" form: the first placeholder is the number of
                    // rows to skip, the second the page size.
                    queryBuilder.Append(@" LIMIT @PageOffset, @PageLimit");
                }
                // The connection is opened only after the SQL text is complete, so an exception
                // while building the query never leaves a connection open.
                isOpened = OpenConnection();
                // PageOffset example: PageNumber 3 with PageLimit 20 gives (3 − 1) × 20 = 40, so
                // rows 41 to 60 are returned. When ToDate is null, it is sent as an empty string,
                // but the date condition is only in the SQL when both dates are set.
                var parameters = new
                {
                    OrgId = orgId,
                    FromDate = filterParams.FromDate,
                    ToDate = filterParams.ToDate?.ToString("yyyy-MM-dd 23:59:59") ?? string.Empty,
                    SearchTerm = filterParams.SearchTerm,
                    IsActive = filterParams.IsActive,
                    SiteIds = filterParams.SiteIds,
                    CompanyTypeIds = filterParams.CompanyTypeIds,
                    PageOffset = filterParams.PageNumber > 0 ? (filterParams.PageNumber - 1) * filterParams.PageLimit : 0,
                    PageLimit = filterParams.PageLimit,
                    Status = RecordStatus.Active
                };

                ContractorListDTO contractorList = new ContractorListDTO();

                // The rows map onto CompanyDBO by the column aliases; CompanyType and
                // TypeOfPermitsString are filled from the joined and constant columns.
                contractorList.Contractors = (await _conn.QueryAsync<CompanyDBO>(queryBuilder.ToString(), parameters)).ToList();
                // FOUND_ROWS() reads the count from the previous statement on the same session, so
                // it must run on this connection straight after the list query, with nothing in
                // between. Without SQL_CALC_FOUND_ROWS it returns the number of rows the previous
                // statement returned.
                contractorList.TotalRecords = await _conn.ExecuteScalarAsync<int>("SELECT FOUND_ROWS();");
                return contractorList;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns every user id mapped to the company in the organisation in user_companies, with
        /// no membership check and no DISTINCT. GetUserIdsByCompanyIds adds the check against
        /// user_organisation.
        /// </summary>
        public async Task<List<int>> GetUserIdsByCompanyAndOrgAsync(int orgId, int companyId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new { OrgId = orgId, CompanyId = companyId };
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<int>(@"SELECT user_id FROM user_companies 
                        WHERE organisation_id = @OrgId AND ptw_company_id = @CompanyId", parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// The parameter order is (companyId, orgId), the reverse of
        /// GetUserIdsByCompanyAndOrgAsync. Both are int, so swapped arguments still compile and
        /// silently query the wrong ids.
        /// </summary>
        public List<int> GetUserIdsByCompanyIds(int companyId, int orgId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    CompanyId = companyId,
                };
                // Joining user_organisation drops company users who have no membership row in the
                // same organisation. DISTINCT removes repeats caused by several membership rows.
                string query = @"SELECT DISTINCT pt.user_id
                                        FROM user_companies pt
                                        JOIN user_organisation uo 
                                            ON pt.user_id = uo.user_id 
                                            AND pt.organisation_id = uo.organisation_id
                                        WHERE pt.organisation_id = @OrgId
                                        AND pt.ptw_company_id = @CompanyId 
                                        ORDER BY pt.user_id ASC;";
                return _conn.Query<int>(query, parameters, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists active incidents in the organisation in which any of the given users is the owner,
        /// the assignee or the reporter. Reporter details are hidden for incidents reported
        /// anonymously. An incident that matches on more than one role is still returned once,
        /// because the user ids are combined with OR in one WHERE clause.
        /// </summary>
        public List<IncidentDBO> GetIncidentsByUserIdsAndOrgId(List<int> userIds, int orgId)
        {
            bool isOpened = false;
            try
            {
                var queryBuilder = new StringBuilder();
                queryBuilder.Append("SELECT ");
                // For an anonymous incident, UserId, ReportedBy and MobileNumber come back null,
                // and IncidentOwnerPicture comes back as an empty string, so the reporter cannot
                // be read from the result. SimilarIncidentsCount counts active duplicate_incidents
                // rows in which this incident appears on either side.
                queryBuilder.Append(@"i.id as Id, 
                             i.image_count as ImageCount, 
                             i.location as Location,
                             i.longitude as Longitude,
                             i.latitude as Latitude,
                             i.organisation_id as OrganisationId,
                             if(i.anonymously_reported,null,i.user_id) as UserId,
                             i.incident_description as IncidentDescription, 
                             i.status as Status,
                             i.incident_uid as IncidentUid,
                             i.division_id as DivisionId,
                             i.anonymously_reported as AnonymouslyReported,
                             i.created as CreatedOn,
                             i.modified as ModifiedOn,
                             i.resolved_on as ResolvedOn,
                             i.severity as Severity,
                             i.target_date as TargetDate,
                             if(i.anonymously_reported,null,u2.display_name) as ReportedBy,
                             if(i.anonymously_reported,null,u2.mobile_number) as MobileNumber,
                             o.organisation_name as OrganisationName,
                             o.can_resolve_incidents as CanResolveIncidents,
                             od.division_name as DivisionName,
                             i.incident_status as IncidentStatus,
                             i.incident_status_id AS IncidentStatusId,
                             ts.name AS IncidentStatusName,
                             i.comments as Comments,
                             i.assigned_to as AssignedToID,
                             u1.display_name as AssignedToName,
                             if(u2.mobile_number,null,u2.user_uid) as UserUid,
                             l.location_name as LocationName,
                             l.id as LocationId,
                             if(i.anonymously_reported,'',u2.photo) as IncidentOwnerPicture,
                             i.others_involved as OthersInvolved,
                             (SELECT COUNT(*) from duplicate_incidents 
                                WHERE (incident_id = i.id OR duplicate_incident_id = i.id) 
                                AND status=1) as SimilarIncidentsCount
                             from incidents as i 
                             INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id 
                                AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                             left join incident_locations l on i.location_id = l.id AND
                                l.status = @Status AND l.is_active = @Status
                             left join users u on i.user_id=u.id
                             left join organisations o on i.organisation_id=o.id
                             left join organisation_divisions od on i.division_id=od.id
                             left join users u1 on i.assigned_to=u1.id
                             left join users u3 on i.resolved_by=u3.id
                             left join users u2 on i.owner_id=u2.id");
                // The inner join with incident_statuses above already drops incidents whose status
                // row is missing, inactive or from another organisation. The WHERE clause narrows
                // the list further.
                queryBuilder.Append(" where i.organisation_id = @OrgId ");
                // These WHERE conditions on the left-joined division and location tables drop
                // incidents whose division or location is missing or inactive, so those joins
                // behave like inner joins.
                queryBuilder.Append(@" AND i.status = @Status 
                                AND od.status = @Status 
                                AND l.status = @Status ");
                // An incident is included if any of the given users owns it, is assigned it, or
                // reported it. The list must not be empty, because Dapper turns an empty IN list
                // into a condition that matches nothing.
                queryBuilder.Append(@" AND (i.owner_id IN @UserIds OR i.assigned_to 
                                IN @UserIds OR i.user_id IN @UserIds);");

                // UserIds is expanded by Dapper into one parameter per element, and the same list
                // is reused for all three IN conditions.
                var parameters = new { OrgId = orgId, UserIds = userIds, Status = RecordStatus.Active };
                isOpened = OpenConnection();
                return _conn.Query<IncidentDBO>(queryBuilder.ToString(), parameters, buffered: true).ToList();
                
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists the company's permits in the organisation, one row per permit. GROUP BY p.id
        /// collapses the job-type join, and GROUP_CONCAT joins the job type names with ", ". A
        /// permit with no job types gets a null JobType. The inner joins keep only permits whose
        /// company and site both have status and is_active equal to Active.
        /// </summary>
        public async Task<List<PTWListItem>> GetPtwsByCompanyAndOrgAsync(int orgId, int companyId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new { OrgId = orgId, CompanyId = companyId, Status = RecordStatus.Active };
                isOpened = OpenConnection();
                const string query = @"SELECT
                                    p.id AS PtwId,
                                    p.ptw_uid AS PtwUid,
                                    p.ptw_start_date AS FromDate,
                                    p.ptw_end_date AS ToDate,
                                    il.location_name AS Site,
                                    GROUP_CONCAT(DISTINCT ptwjt.job_type SEPARATOR ', ') AS JobType,
                                    pc.company_name AS PtwCompanyName,
                                    u.display_name AS RequestedByName,
                                    p.ptw_status AS Status,
                                    ps.display_name AS StatusName
                                FROM permit_to_work p
                                LEFT JOIN users u ON p.requested_by = u.id
                                LEFT JOIN permit_to_work_job_types ptwjt_map 
                                    ON ptwjt_map.permit_to_work_id = p.id
                                LEFT JOIN ptw_job_types ptwjt ON ptwjt.id = ptwjt_map.job_type_id
                                JOIN ptw_companies pc ON pc.id = p.company_id AND
                                     pc.status = @Status AND pc.is_active = @Status
                                JOIN incident_locations il ON il.id = p.site_id AND
                                    il.status = @Status AND il.is_active = @Status
                                LEFT JOIN ptw_statuses ps ON p.ptw_status = ps.id
                                WHERE p.organisation_id = @OrgId AND p.company_id = @CompanyId
                                GROUP BY p.id;";
                return (await _conn.QueryAsync<PTWListItem>(query, parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Runs on _conn as it is, without OpenConnection or CloseConnection, so the caller must
        /// already have the connection open.
        /// </summary>
        public List<TypeOfPermitDTO> GetTypeOfPermitByCompanyId(int companyId)
        {
            var parameters = new { CompanyId = companyId };
            // Returns an empty list when the company has no job types. Job types are not filtered
            // by any status.
            return (_conn.Query<TypeOfPermitDTO>(@"SELECT ptw_job_types.id AS JobTypeId, 
                            ptw_job_types.job_type AS JobTypeName
                            FROM ptw_job_types
                            JOIN ptw_job_type_companies 
                            ON ptw_job_types.id = ptw_job_type_companies.ptw_job_type_id
                            WHERE ptw_job_type_companies.company_id = @CompanyId", parameters, buffered: true)).ToList();
        }
        public void InsertJobTypesForCompany(int companyId, List<TypeOfPermitDTO> typeOfPermits)
        {
            bool isOpened = false;
            try
            {
                // Returns before building SQL so that an empty list never produces an INSERT with
                // no rows. The connection is never opened in that case, and CloseConnection
                // receives false.
                if (typeOfPermits == null || !typeOfPermits.Any())
                {
                    return;
                }
                var valuesList = new List<string>();
                var parameters = new DynamicParameters();
                int index = 0;
                foreach (var permit in typeOfPermits)
                {
                    // Example: for company 5 and permits with JobTypeId 4 and 8, the values become
                    // "(@CompanyId0, @JobTypeId0), (@CompanyId1, @JobTypeId1)", with CompanyId0 =
                    // CompanyId1 = 5. Unlike the key-contact insert, the company id is numbered
                    // per row here.
                    string valuePlaceholder = $"(@CompanyId{index}, @JobTypeId{index})";
                    valuesList.Add(valuePlaceholder);

                    parameters.Add($"CompanyId{index}", companyId);
                    parameters.Add($"JobTypeId{index}", permit.JobTypeId);

                    index++;
                }
                // This insert has no duplicate check, so inserting the same job type twice for a
                // company depends on the table's own constraints. DeleteJobTypesForCompany clears
                // the existing rows so the full set can be written again.
                string query = $@"INSERT INTO ptw_job_type_companies (company_id, ptw_job_type_id)
                                 VALUES {string.Join(", ", valuesList)};";
                // The connection is opened only after the SQL and parameters are built.
                isOpened = OpenConnection();
                _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes every job type link of the company, with no organisation filter. Together with
        /// InsertJobTypesForCompany, this is how a company's job types are replaced.
        /// </summary>
        public void DeleteJobTypesForCompany(int companyId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new { CompanyId = companyId };
                isOpened = OpenConnection();
                _conn.Execute(@"DELETE FROM ptw_job_type_companies 
                        WHERE company_id = @CompanyId;", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the ids of every site the company is linked to, including inactive sites,
        /// because incident_locations is not joined. GetSiteNamesByCompanyIds, by contrast, keeps
        /// only sites whose is_active matches.
        /// </summary>
        public List<int> GetSiteIdsByCompanyId(int companyId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new { CompanyId = companyId };
                return _conn.Query<int>(@"SELECT incident_location_id 
                    FROM incident_location_companies 
                    WHERE company_id = @CompanyId", parameters, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// A null or empty list returns before the try block, so no connection is touched. Nothing
        /// here checks that the sites belong to the company's organisation or are active, as
        /// LinkCompanyToSite does, so any such check must happen before the call.
        /// </summary>
        public async Task InsertSiteIdsForCompanyAsync(int companyId, List<int> siteIds)
        {
            if (siteIds == null || !siteIds.Any())
            {
                return;
            }
            bool isOpened = false;
            try
            {
                var valuesList = new List<string>();
                var parameters = new DynamicParameters();
                int index = 0;

                foreach (int siteId in siteIds)
                {
                    // Example: siteIds [3, 6] give "(@SiteId0, @CompanyId), (@SiteId1,
                    // @CompanyId)", with SiteId0 = 3 and SiteId1 = 6.
                    string valuePlaceholder = $"(@SiteId{index}, @CompanyId)";
                    valuesList.Add(valuePlaceholder);
                    parameters.Add($"SiteId{index}", siteId);
                    // CompanyId is the same for every row, so it is re-added with the same value
                    // on each pass. Only the site id parameter is numbered per row.
                    parameters.Add("CompanyId", companyId);
                    index++;
                }
                // Plain INSERT with no NOT EXISTS guard, unlike LinkCompanyToSite. Calling this
                // twice with the same site ids relies on the table to reject or accept the
                // repeats.
                string query = @"INSERT INTO incident_location_companies (incident_location_id, company_id)
                                    VALUES " + string.Join(", ", valuesList);
                isOpened = OpenConnection();
                await _conn.ExecuteAsync(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Only the companies are filtered here; the site id is inserted as given, without checking
        /// its organisation or whether it is active. pc.is_active is compared with the literal 1,
        /// while pc.status uses RecordStatus.Active.
        /// </summary>
        public int InsertActiveCompanyAssociationsForSite(int siteId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Links every active company in the organisation to the site, skipping companies
                // already linked. The return value is the number of links newly added, which is
                // zero when all were already present.
                const string query = @"INSERT INTO incident_location_companies
                                            (incident_location_id, company_id)
                                        SELECT @SiteId, pc.id
                                        FROM ptw_companies pc
                                        WHERE pc.organisation_id = @OrgId
                                          AND pc.status = @Status
                                          AND pc.is_active = @IsActive
                                          AND NOT EXISTS (
                                              SELECT 1
                                              FROM incident_location_companies ilc
                                              WHERE ilc.incident_location_id = @SiteId
                                                AND ilc.company_id = pc.id)";
                var parameters = new
                {
                    SiteId = siteId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    IsActive = 1
                };

                return _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes every site link of the company, for active and inactive sites alike, with no
        /// organisation filter.
        /// </summary>
        public async Task DeleteAllSiteIdsForCompanyAsync(int companyId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new { CompanyId = companyId };
                await _conn.ExecuteAsync(@"DELETE FROM incident_location_companies 
                    WHERE company_id = @CompanyId", parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts attachment rows one by one through a MySqlCommand built directly, rather than
        /// through Dapper, and returns the total rows affected. An empty list opens and closes the
        /// connection and returns 0. A null list throws when Count is read, inside the try block,
        /// so the connection is still closed.
        /// </summary>
        public int InsertContractorAttachments(List<ContractorAttachmentDTO> attachments)
        {
            bool isOpened = false;
            MySqlCommand cmd = null;
            int rowInserted = 0;
            try
            {
                // The connection is opened once, before the loop, and every row's insert reuses
                // it.
                isOpened = OpenConnection();
                string query = @"INSERT INTO attachments(
                                        entity_type,
                                        entity_id,
                                        attachment_type,
                                        path,
                                        created,
                                        created_by,
                                        file_name)
                                        VALUES(
                                           @EntityType,
                                           @EntityId,
                                           @AttachmentType,
                                           @Path,
                                           @Created,
                                           @CreatedBy,
                                           @FileName);";
                // A single command is reused for every attachment, and its parameters are cleared
                // before each row so values from the previous row do not carry over. Each row is a
                // separate statement, with no transaction, so a failure partway leaves the earlier
                // rows inserted.
                cmd = new MySqlCommand
                {
                    CommandText = query
                };
                for (int i = 0; i < attachments.Count; i++)
                {
                    cmd.Parameters.Clear();
                    // EntityType is nullable here, and .Value throws when an attachment has none.
                    cmd.Parameters.AddWithValue("EntityType", attachments[i].EntityType.Value);
                    cmd.Parameters.AddWithValue("EntityId", attachments[i].EntityId);
                    // The AttachmentType column receives AttachmentTypeName from the DTO, not an
                    // id.
                    cmd.Parameters.AddWithValue("AttachmentType", attachments[i].AttachmentTypeName);
                    cmd.Parameters.AddWithValue("Path", attachments[i].Path);
                    cmd.Parameters.AddWithValue("Created", attachments[i].Created);
                    cmd.Parameters.AddWithValue("CreatedBy", attachments[i].CreatedBy);
                    cmd.Parameters.AddWithValue("FileName", attachments[i].FileName);
                    // The connection is assigned before each execute, and it is the same _conn on
                    // every pass.
                    cmd.Connection = _conn;
                    int resultAffected = cmd.ExecuteNonQuery();
                    rowInserted += resultAffected;
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
            // The total is the sum of the rows affected across all the inserts, which is normally
            // one per attachment.
            return rowInserted;
        }

        /// <summary>
        /// All three values must match, so an attachment id that belongs to another entity or
        /// entity type deletes nothing and returns 0. The return value is the number of rows
        /// deleted.
        /// </summary>
        public int DeleteAttachments(int id, int entity_id, EntityType entityType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    id = id,
                    entity_id = entity_id,
                    entityType = entityType
                };
                string query = @"DELETE FROM attachments WHERE id = @id 
                    and entity_type = @entityType and entity_id = @entity_id;";
                int rowsAffected = _conn.Execute(query, param);
                return rowsAffected;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every attachment for this entity id and entity type, whatever the
        /// attachment_type. There is no ORDER BY, so the order is whatever the database returns.
        /// </summary>
        public async Task<List<ContractorAttachmentDTO>> GetContractorAttachments(int contractorId, EntityType entityType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // EntityType is sent as the enum's name text, produced by ToString, rather than as
                // its number.
                var parameters = new
                {
                    ContractorId = contractorId,
                    EntityType = entityType.ToString()
                };
                string query = @"SELECT 
                                    id AS Id,
                                    entity_type AS EntityType,
                                    entity_id AS EntityId,
                                    attachment_type AS AttachmentType,
                                    path AS Path,
                                    file_name AS FileName,
                                    created_by AS CreatedBy,
                                    created AS Created
                                FROM 
                                    attachments
                                WHERE 
                                    entity_id = @ContractorId
                                    AND entity_type = @EntityType";
                return (await _conn.QueryAsync<ContractorAttachmentDTO>(query, parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Adds a user-to-company mapping only when the same user, organisation and company row is
        /// not already present. It does not check that the user belongs to the organisation;
        /// CheckUserExistsInOrganisation is a separate call.
        /// </summary>
        public void InsertUserCompanyMapping(int userId, int orgId, int companyId)
        {
            bool isOpened = false;
            try
            { 
                var parameters = new 
                { 
                    UserId = userId, 
                    OrgId = orgId, 
                    CompanyId = companyId 
                };
                isOpened = OpenConnection();
                // Check if mapping already exists
                string checkQuery = @"SELECT COUNT(1) 
                              FROM user_companies 
                              WHERE user_id = @UserId 
                                AND organisation_id = @OrgId 
                                AND ptw_company_id = @CompanyId";
                // Check-then-insert keeps user_companies free of repeated mappings for sequential
                // calls. Two concurrent calls could both see zero unless the table has a unique
                // key.
                int count = _conn.ExecuteScalar<int>(checkQuery, parameters);

                if (count == 0)
                {
                    string insertQuery = @"INSERT INTO user_companies 
                                   (user_id, organisation_id, ptw_company_id) 
                                   VALUES (@UserId, @OrgId, @CompanyId)";
                    _conn.Execute(insertQuery, parameters);
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true for any user_organisation row pairing this user with the organisation,
        /// regardless of role, status or is_active. IsPortalUser applies those extra conditions.
        /// </summary>
        public bool CheckUserExistsInOrganisation(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                string query = @"SELECT COUNT(1) 
                         FROM user_organisation 
                         WHERE user_id = @UserId AND organisation_id = @OrgId";
                var parameters = new
                {
                    UserId = userId,
                    OrgId = orgId
                };
                return _conn.ExecuteScalar<int>(query, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes every matching mapping row. When none exist it changes nothing and reports
        /// nothing.
        /// </summary>
        public void DeleteUserCompanyMapping(int userId, int orgId, int companyId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    CompanyId = companyId
                };
                isOpened = OpenConnection();
                string query = @"DELETE FROM user_companies 
                         WHERE user_id = @UserId 
                           AND organisation_id = @OrgId 
                           AND ptw_company_id = @CompanyId";
                _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the users mapped to the company whose membership in the same organisation has
        /// role_id equal to AdminRoleId, status Active and is_active set. GROUP BY puc.user_id
        /// returns each user once, even when the joins produce several rows.
        /// </summary>
        public List<int> GetContractorUserIdsByCompanyId(int orgId, int companyId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    CompanyId = companyId,
                    AdminRoleId = 2,
                    Status = (int)RecordStatus.Active,
                    IsActive = true
                };
                isOpened = OpenConnection();
                string query = @"
            SELECT puc.user_id
            FROM user_companies puc
            INNER JOIN user_organisation uo 
                ON puc.user_id = uo.user_id 
               AND puc.organisation_id = uo.organisation_id
            WHERE puc.organisation_id = @OrgId 
              AND puc.ptw_company_id = @CompanyId
              AND uo.role_id = @AdminRoleId
              AND uo.status = @Status
              AND uo.is_active = @IsActive
              GROUP BY puc.user_id";
                return _conn.Query<int>(query, parameters, buffered: true).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Applies the same role, status and is_active conditions as
        /// GetContractorUserIdsByCompanyId, for one user and without the company, and returns true
        /// when a matching membership row exists.
        /// </summary>
        public bool IsPortalUser(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    AdminRoleId = 2,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();
                string query = @"SELECT COUNT(1)
                         FROM user_organisation 
                         WHERE user_id = @UserId 
                           AND organisation_id = @OrgId 
                           AND role_id = @AdminRoleId 
                           AND status = @Status 
                           AND is_active = 1";
                return _conn.ExecuteScalar<int>(query, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a membership row with no duplicate check, unlike InsertUserCompanyMapping.
        /// Calling it twice for the same user and organisation therefore relies on the table's own
        /// constraints.
        /// </summary>
        public void InsertUserOrganisationMapping(UserOrganisationDBO userOrg)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    UserId = userOrg.UserId,
                    OrganisationId = userOrg.OrganisationId,
                    RoleId = userOrg.Role.HasValue ? (int?)userOrg.Role.Value : null,
                    Status = userOrg.Status,
                    IsActive = userOrg.IsActive,
                    UserType = userOrg.UserType,
                    CreatedAt = userOrg.CreatedAt,
                    ModifiedAt = userOrg.ModifiedAt
                };
                isOpened = OpenConnection();
                string query = @"INSERT INTO user_organisation 
                        (user_id, organisation_id, role_id, status, is_active, user_type, 
                        created_at, modified_at) 
                        VALUES (@UserId, @OrganisationId, @RoleId, @Status, @IsActive, 
                        @UserType, @CreatedAt, @ModifiedAt)";
                _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns every company in the organisation whose status and is_active both equal Active,
        /// ordered by name, with no paging or filters. Only Id, CompanyName and CompanyShortCode
        /// are filled, and TotalRecords keeps its default value.
        /// </summary>
        public async Task<ContractorListDTO> GetAllContractors(int orgId)
        {
            bool isOpened = false;
            try
            {
                var queryBuilder = new StringBuilder();
                queryBuilder.Append(@"SELECT 
                        pc.id AS Id,
                        pc.company_name AS CompanyName,
                        pc.short_code AS CompanyShortCode
                        FROM 
                            ptw_companies AS pc
                        WHERE 
                            pc.organisation_id = @OrgId AND pc.status = @Status
                            AND pc.is_active = @Status ORDER BY pc.company_name ASC;");
                isOpened = OpenConnection();
                var parameters = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };
                ContractorListDTO contractorList = new ContractorListDTO();
                contractorList.Contractors = (await _conn.QueryAsync<CompanyDBO>(queryBuilder.ToString(), parameters)).ToList();
                return contractorList;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Loads the job types of several companies in one query and groups them by company id.
        /// Example: rows (5, 1, 'A'), (5, 2, 'B') and (9, 1, 'A') give {5: [1, 2], 9: [1]}. An
        /// empty companyIds list matches no rows, so the result is an empty dictionary.
        /// </summary>
        public async Task<Dictionary<int, List<TypeOfPermitDTO>>> GetTypeOfPermitByCompanyIds(List<int> companyIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new { CompanyIds = companyIds };
                var result = await _conn.QueryAsync<CompanyJobTypeMapDTO>(@"
                        SELECT pj.company_id AS CompanyId, 
                               p.id AS JobTypeId, 
                               p.job_type AS JobTypeName
                        FROM ptw_job_types AS p
                        JOIN ptw_job_type_companies AS pj ON p.id = pj.ptw_job_type_id
                        WHERE pj.company_id IN @CompanyIds", parameters);
                // Companies with no job types are absent from the dictionary rather than mapped to
                // an empty list, so callers must handle a missing key.
                return result
                    .GroupBy(x => x.CompanyId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => new TypeOfPermitDTO
                        {
                            JobTypeId = x.JobTypeId,
                            JobTypeName = x.JobTypeName
                        }).ToList()
                    );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
       
        /// <summary>
        /// Returns one flat row per link between a company and a site whose is_active equals the
        /// Active value. A company with three such sites appears three times, so callers group by
        /// CompanyId themselves. The sites' status column is not checked.
        /// </summary>
        public async Task<List<CompanySiteDTO>> GetSiteNamesByCompanyIds(List<int> companyIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new { CompanyIds = companyIds, Status = RecordStatus.Active };
                return (await _conn.QueryAsync<CompanySiteDTO>(@"SELECT 
                                    ilc.company_id AS CompanyId,
                                    il.id AS SiteId,
                                    il.location_name AS SiteName
                                FROM incident_location_companies ilc
                                JOIN incident_locations il
                                    ON ilc.incident_location_id = il.id
                                WHERE ilc.company_id IN @CompanyIds
                                  AND il.is_active = @Status", parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// The name is trimmed before comparing, so ' Acme ' finds 'Acme'; GetCompanyByName does
        /// not trim. Returns the matching id, or null when no row matches, because the result is
        /// read as int?.
        /// </summary>
        public int? GetCompanyIdByName(string companyName, int organisationId)
        {
            bool isOpened = false;
            try
            {
                // A null companyName throws here, before OpenConnection is called, so the finally
                // block passes false and closes nothing.
                var parameters = new
                {
                    CompanyName = companyName.Trim(),
                    OrgId = organisationId
                };
                isOpened = OpenConnection();
                const string query = @"
                                SELECT id 
                                FROM ptw_companies
                                WHERE company_name = @CompanyName
                                  AND organisation_id = @OrgId
                                  AND status = 1
                                LIMIT 1;";
                return _conn.Query<int?>(query, parameters, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the companies the user is mapped to in user_companies within the organisation.
        /// The join also requires the mapping's organisation to equal the company's. Only status
        /// must be Active, and is_active is not filtered, so companies with is_active off are still
        /// returned.
        /// </summary>
        public async Task<List<CompanyDBO>> GetCompaniesByUserAndOrgAsync(int orgId, int userId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    OrganisationId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                const string query = @"
                SELECT
                    pc.id AS Id,
                    pc.company_name AS CompanyName,
                    pc.short_code AS CompanyShortCode,
                    pc.organisation_id AS OrganisationId,
                    pc.company_type_id AS CompanyTypeId,
                    pc.is_active AS IsActive,
                    pc.status AS Status,
                    pc.address AS Address,
                    pc.website AS Website,
                    pc.other_details AS OtherDetails,
                    pc.created_on AS CreatedOn,
                    pc.updated_on AS UpdatedOn,
                    pc.created_by AS CreatedBy,
                    pc.updated_by AS UpdatedBy
                FROM ptw_companies pc
                INNER JOIN user_companies uc
                    ON uc.ptw_company_id = pc.id
                    AND uc.organisation_id = pc.organisation_id
                WHERE
                    uc.organisation_id = @OrganisationId
                    AND uc.user_id = @UserId
                    AND pc.status = @Status
                    AND pc.organisation_id = @OrganisationId";
                return (await _conn.QueryAsync<CompanyDBO>(query, parameters)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
