/*
 * Reads and writes an organisation's API tokens and its media and file size settings, lists
 * organisations with owner, country, package and invoice dates, links field staff to
 * organisations, and offers the id lookups and deletes that together clear an organisation's
 * permit, course and company records one table at a time. Every method runs the same cycle on the
 * shared _conn: the isOpened flag starts false, OpenConnection returns the flag, one Dapper
 * statement runs, and a finally block passes the flag to CloseConnection even when the statement
 * throws. The lookup methods return id lists that the delete methods take as input. A caller must
 * therefore gather child ids before it deletes the rows those ids are read from. No method here
 * begins a transaction itself.
 */
namespace IncidentReporter.DAL.Repositories
{
    #region Namespaces
    using Dapper;
    using IncidentReporter.DAL.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Text;
    #endregion

    public partial class OrganisationRepo : BaseRepo
    {
        #region Public methods
        /// <summary>
        /// Create Api tokens for an organisation
        /// </summary>
        /// <param name="apiToken"></param>
        /// <returns></returns>
        public int InsertAPITokens(APITokenDBO apiToken)
        {
            #region  Local variables
            // Starts false so that if anything throws before OpenConnection returns, the finally
            // block passes false to CloseConnection.
            var isOpened = false;
            #endregion

            try
            {
                #region Initialize variables
                // Stamps the caller's object in place, so after the call the passed APITokenDBO
                // holds the UTC creation time and Active status that were written to the row.
                apiToken.CreatedOn = DateTime.UtcNow;
                apiToken.Status = RecordStatus.Active;
                #endregion

                #region Local variables
                // Two statements run in one command. The INSERT yields no result set, so the
                // scalar is read from SELECT LAST_INSERT_ID(), MySQL's auto-increment id from this
                // connection's last insert. Dapper binds each @name to the APITokenDBO property of
                // the same name.
                string sql = @"INSERT INTO api_tokens(organisation_id,token,created,
                                                            created_by,status)
                                                        VALUES(@OrganisationId,@Token,@CreatedOn,@CreatedBy,@Status);
                                                        SELECT LAST_INSERT_ID();";
                #endregion

                #region Database activity
                isOpened = OpenConnection();


                // ExecuteScalar<int> converts the returned id to int. Storing it in an object
                // boxes it, and the cast on return unboxes it back to int.
                object id = _conn.ExecuteScalar<int>(sql, apiToken);
                #endregion

                #region Return result
                return (int)id;//if succesfull then it will return id of the collection which has been inserted.
                #endregion
            }
            finally
            {
                // Runs after a successful return and after an exception alike, with whatever flag
                // OpenConnection produced, or false if it never returned.
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get Api token for list of organisations
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<APITokenDBO> GetAPITokens(List<int> orgId)
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Local variables
                // Both joins are inner joins, so a token is listed only when its organisation row
                // and its creating user row both exist. OrganisationName and CreatedByName come
                // from those joined tables, not from api_tokens.
                string sql = @"SELECT ap.id as Id, 
                                    org.id as OrganisationId, 
                                    org.organisation_name as OrganisationName,
                                    ap.token as Token,
                                    u.display_name as CreatedByName,
                                    ap.status as Status,
                                    ap.created as CreatedOn                                   
                                    from organisations as org                                    
                                    join api_tokens as ap on org.id=ap.organisation_id
                                    join users as u on u.id=ap.created_by
                                where ap.organisation_id IN @orgId";
                // Dapper expands @orgId into one parameter per list element; for example [4, 9]
                // becomes IN (@orgId1, @orgId2).
                var props = new { orgId };
                #endregion

                #region Database activity
                isOpened = OpenConnection();

                // buffered: true reads every row into memory before returning, so the list is
                // complete before the finally block runs CloseConnection.
                var result = _conn.Query<APITokenDBO>(sql, props, buffered: true).ToList();
                #endregion

                #region Return result
                return result;
                #endregion
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fills only Id and Token on the returned object and returns null when the organisation
        /// has no token row. With several rows and no ORDER BY, the database decides which row
        /// comes first.
        /// </summary>
        public APITokenDBO CheckAPITokensExists(int orgId)
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Local variables
                string sql = @"SELECT ap.id as Id,                                    
                                    ap.token as Token                                                                       
                                    from api_tokens as ap
                                where ap.organisation_id=@orgId";
                var props = new { orgId };
                #endregion

                #region Database activity
                isOpened = OpenConnection();

                // FirstOrDefault on the buffered result takes the first row or gives null for an
                // empty result, so callers must check for null before reading Token.
                var result = _conn.Query<APITokenDBO>(sql, props, buffered: true).FirstOrDefault();
                #endregion

                #region Return result
                return result;
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to validate organisation UID
        /// </summary>
        /// <param name="orgUid"></param>
        /// <returns></returns>
        public bool VerifyWhetherOrganisationUIDExists(string orgUid)
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Unlike the methods above, the connection opens before the SQL string is built;
                // the order has no effect because the string is not used until the query runs.
                isOpened = OpenConnection();
                string sql = @"SELECT COUNT(1) 
                                        FROM organisations o
                                 WHERE o.organisation_uid = @orgUid";

                // COUNT(1) returns a number and ExecuteScalar<bool> converts it, so a count of 0
                // gives false and any other count gives true; for example, two rows with the same
                // organisation_uid still give true.
                object id = _conn.ExecuteScalar<bool>(sql, new { orgUid });
                #endregion

                #region Set Returning values
                return (bool)id;
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to create an organisation settings
        /// </summary>
        /// <param name="orgSettings"></param>
        /// <returns></returns>
        public int CreateOrganisationSettings(OrganisationSettings orgSettings)
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Initialize variables
                // Each timestamp comes from its own DateTime.UtcNow call, so CreatedOn and
                // ModifiedOn can differ by a tick. Both are written back onto the caller's object.
                orgSettings.CreatedOn = DateTime.UtcNow;
                orgSettings.ModifiedOn = DateTime.UtcNow;
                #endregion

                #region Database activity
                isOpened = OpenConnection();
                // additional_settings is not among the inserted columns. It is written only by
                // UpdateAdditionalOrganisationSettings, which matches rows by organisation_id. The
                // trailing SELECT LAST_INSERT_ID() returns the new settings row id, as in
                // InsertAPITokens.
                string sql = @"INSERT INTO organisation_settings(organisation_id, audio_duration, video_duration, audio_size, 
                                                                    video_size, image_size, file_size, created, modified)
                                 VALUES(@OrganisationId, @AudioDuration, @VideoDuration, @AudioSize, 
                                        @VideoSize, @ImageSize, @FileSize, @CreatedOn, @ModifiedOn);
                                 SELECT LAST_INSERT_ID();";

                // The id is boxed into an object and unboxed by the cast on return, the same way
                // as in InsertAPITokens.
                object id = _conn.ExecuteScalar<int>(sql, orgSettings);
                #endregion

                #region Set Returning values
                return (int)id;
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to Get All organisation settings
        /// </summary>
        /// <returns></returns>
        public List<OrganisationSettings> GetAllOrgOrganisationSettings()
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                isOpened = OpenConnection();
                // The status = 1 condition is part of the inner join, so settings rows whose
                // organisation has another status are dropped. file_size is not selected, so
                // FileSize on these results is not filled by the query. additional_settings is
                // read into AdditionalSettingsJson as stored.
                string sql = @"SELECT os.id as Id, 
                                      os.organisation_id as OrganisationId,
                                      o.organisation_name as OrganisationName,
                                      os.audio_size as AudioSize,
                                      os.video_size as VideoSize,
                                      os.audio_duration as AudioDuration,
                                      os.video_duration as VideoDuration,
                                      os.image_size as ImageSize,
                                      os.additional_settings as AdditionalSettingsJson,
                                      os.created as CreatedOn,
                                      os.modified as ModifiedOn
                                FROM organisation_settings os 
                                INNER JOIN organisations o on o.id = os.organisation_id AND o.status = 1";

                // Takes no parameters and returns the settings of every qualifying organisation.
                // buffered: true loads all rows before the connection is closed.
                var result = _conn.Query<OrganisationSettings>(sql, buffered: true);
                #endregion

                #region Set Returning values
                return result.ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Gets list of organisation settings.
        /// </summary>
        /// <param name="orgIds"></param>
        /// <returns></returns>
        public List<OrganisationSettings> GetOrganisationSettings(List<int> orgIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                isOpened = OpenConnection();
                // Unlike GetAllOrgOrganisationSettings, this join has no organisation status
                // condition, so settings for any id in orgIds are returned whatever that
                // organisation's status. file_size is not in this column list either. Ids with no
                // settings row add nothing to the result.
                string sql = @"SELECT os.id as Id, 
                                      os.organisation_id as OrganisationId,
                                      o.organisation_name as OrganisationName,
                                      os.audio_size as AudioSize,
                                      os.video_size as VideoSize,
                                      os.audio_duration as AudioDuration,
                                      os.video_duration as VideoDuration,
                                      os.image_size as ImageSize,
                                      os.additional_settings as AdditionalSettingsJson,
                                      os.created as CreatedOn,
                                      os.modified as ModifiedOn
                                FROM organisation_settings os 
                                JOIN organisations o on o.id = os.organisation_id
                                WHERE os.organisation_id IN @orgIds";
                // Dapper expands @orgIds into one parameter per element, as in GetAPITokens.
                var props = new { orgIds };

                var result = _conn.Query<OrganisationSettings>(sql, props, buffered: true);
                #endregion

                #region Set Returning values
                return result.ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }


        /// <summary>
        /// Gets organisation settings
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task<OrganisationSettings> GetOrganisationSettings(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion
            try
            {
                #region Database activity
                isOpened = OpenConnection();
                // This single-organisation query is the one that also reads file_size into
                // FileSize. The inner join means a settings row whose organisation row is missing
                // is not returned.
                string sql = @"SELECT os.id as Id, 
                                        os.organisation_id as OrganisationId,
                                        o.organisation_name as OrganisationName,
                                        os.audio_size as AudioSize,
                                        os.video_size as VideoSize,
                                        os.audio_duration as AudioDuration,
                                        os.video_duration as VideoDuration,
                                        os.image_size as ImageSize,
                                        os.file_size as FileSize,
                                        os.additional_settings as AdditionalSettingsJson,
                                        os.created as CreatedOn,
                                        os.modified as ModifiedOn
                                  FROM organisation_settings os 
                                  join organisations o on o.id= os.organisation_id
                                  WHERE os.organisation_id = @orgId";

                #endregion

                #region Return result
                // The await finishes before the finally block runs, so CloseConnection is called
                // only after the query has completed. QueryFirstOrDefaultAsync gives null when the
                // organisation has no settings row, and if several exist, the database decides
                // which comes first.
                return await _conn.QueryFirstOrDefaultAsync<OrganisationSettings>(sql, new { orgId });
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to update an existing size limitations
        /// </summary>
        /// <param name="orgSettings"></param>
        /// <returns></returns>
        public int UpdateOrganisationSettings(OrganisationSettings orgSettings)
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Initialize variables
                // Stamps the caller's object, so the new ModifiedOn is visible to the caller after
                // the update.
                orgSettings.ModifiedOn = DateTime.UtcNow;
                #endregion

                #region Database activity
                isOpened = OpenConnection();

                // Matches on the settings row's own id, not the organisation id, so orgSettings.Id
                // must be set, for example from one of the Get methods. additional_settings,
                // organisation_id and created are left unchanged.
                string sql = @"UPDATE organisation_settings
                                SET audio_duration = @AudioDuration,
                                    video_duration = @VideoDuration,
                                    audio_size = @AudioSize,
                                    video_size = @VideoSize,
                                    image_size = @ImageSize,
                                    file_size = @FileSize,
                                    modified = @ModifiedOn
                                WHERE id = @Id";

                #endregion

                #region Set Returning values
                // Execute returns the number of affected rows, so an Id that matches no row gives
                // 0.
                return _conn.Execute(sql, orgSettings);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        ///<summary>
        ///Update additional settings in organisation settings
        ///</summary>
        public int UpdateAdditionalOrganisationSettings(int orgId, string additionalSettings)
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Initialize variables
                // Keyed by organisation_id rather than by row id, so every settings row of that
                // organisation receives the same additional_settings string. The string is stored
                // as given, and the Get methods return it in AdditionalSettingsJson.
                string sql = @"UPDATE organisation_settings
                                SET additional_settings = @AdditionalSettings
                                WHERE organisation_id = @OrgId";

                #region Database activity
                isOpened = OpenConnection();

                // The property names OrgId and AdditionalSettings match the @OrgId and
                // @AdditionalSettings placeholders, which is how Dapper binds them.
                var props = new { OrgId = orgId, AdditionalSettings = additionalSettings };

                // Returns the affected row count, which is 0 when the organisation has no settings
                // row.
                return _conn.Execute(sql, props);
                #endregion
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }
        /// <summary>
        /// Gets all the organisation or gets list of organisations based 
        /// on the country or package.
        /// </summary>
        /// <param name="countryId"></param>
        /// <param name="packageId"></param>
        /// <returns></returns>
        public List<OrganisationInvoiceDBO> GetOrganisationsData(int? countryId, int? packageId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                isOpened = OpenConnection();

                // The base SELECT is built first, and a WHERE clause is appended only when at
                // least one filter is supplied.
                StringBuilder builder = new StringBuilder();

                // Every join is a left join, so an organisation with no owner, invoice, package or
                // country is still listed, with those columns null. Country is looked up through
                // the owner's country_id, not through the organisation.
                builder.Append(@"SELECT org.id as Id,
                                        org.organisation_uid as  OrganisationUid,
                                        org.organisation_name as OrganisationName,
                                        org.owner_id as OrgOwnerId,
                                        org.email as Email,
                                        u.display_name as OwnerName,
                                        c.country_name as Country,
                                        p.name as PackageName,
                                        i.start_date as StartDate,
                                        i.end_date as EndDate
                                  FROM organisations org
                                   left join users u on u.id = org.owner_id
                                   left join invoices i on i.id = org.invoice_id
                                   left join packages p on p.id = i.package_id
                                   left join countries as c on c.id = u.country_id");

                // Collects one condition per supplied filter so the conditions can be joined with
                // AND below.
                List<string> filter = new List<string>();

                if (countryId.HasValue)
                {
                    // Because c comes from a left join, an organisation whose owner has no country
                    // cannot satisfy this condition and drops out when countryId is given.
                    filter.Add(" c.id = @countryId ");
                }

                if (packageId.HasValue)
                {
                    // Filters on the package of the organisation's current invoice, reached
                    // through invoice_id; organisations with no invoice drop out when packageId is
                    // given.
                    filter.Add(" p.id = @packageId  ");
                }

                // With neither filter supplied, no WHERE clause is added and every organisation is
                // returned.
                if (filter.Count > 0)
                {
                    // For example, countryId 3 and packageId 7 give WHERE c.id = @countryId AND
                    // p.id = @packageId, while countryId alone gives WHERE c.id = @countryId.
                    string whereClause = string.Join(" AND ", filter);
                    builder.Append(" WHERE " + whereClause);
                }

                // Both values are always passed in the parameter object. When one is null, its
                // placeholder is absent from the SQL text, so the null does not filter anything.
                var props = new { countryId, packageId };

                return _conn.Query<OrganisationInvoiceDBO>(builder.ToString(), props, buffered: true).ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }

        }

        /// <summary>
        /// Method to update payment details
        /// </summary>
        /// <param name="organisation"></param>
        /// <returns></returns>
        public int UpdatePaymentDetails(OrganisationDBO organisation)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Stamps the caller's object before the update so the same time is written and
                // returned to the caller.
                organisation.ModifiedOn = DateTime.UtcNow;

                isOpened = OpenConnection();

                // Changes only enable_payments, paypal_email and modified_at, for the organisation
                // whose id equals organisation.Id; other organisation columns are untouched.
                string sql = @"UPDATE organisations o
                                    SET o.enable_payments=@EnablePayments,
                                        o.paypal_email=@PayPalEmail,
                                        o.modified_at=@ModifiedOn
                                WHERE o.id=@Id";

                // Despite its name, this holds the affected row count from Execute, for example 1
                // for an existing organisation and 0 for an unknown Id.
                int id = _conn.Execute(sql, organisation);

                return id;
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        ///<summary>
        ///This method adds fieldstaffs to the organosation
        ///</summary>
        public int AddFieldStaff(int? organisationId, int? userid)
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // A plain INSERT with no trailing SELECT, so unlike InsertAPITokens no new row id
                // is read back.
                string sql = @"Insert into organisation_field_staff (organisation_id,user_id) 
                                 Values (@OrgId,@UserId);";

                isOpened = OpenConnection();

                var props = new { OrgId = organisationId, UserId = userid };

                // OpenConnection is called a second time here. The |= keeps isOpened true if
                // either call reported true, so the value passed to CloseConnection reflects both
                // calls.
                isOpened |= OpenConnection();

                var result = _conn.ExecuteScalar(sql, props);
                #endregion

                // Convert.ToInt32 turns a null scalar into 0, so this returns 0 when the command
                // produces no value.
                return Convert.ToInt32(result);
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        ///<summary>
        ///This method checks if organization id present in fieldstaff or not
        ///</summary>
        public int? CheckStaffIDByOrgIdUserId(int? orgId, int? userId)
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Selects organisation_id, which always equals the orgId passed in, so a match
                // returns that same orgId rather than a separate staff row id.
                string sql = @"SELECT  organisation_id
									from organisation_field_staff as fs
                                WHERE fs.organisation_id=@orgId and fs.user_id=@userId";

                #endregion

                isOpened = OpenConnection();

                var props = new { orgId, userId };

                // Query<int?> with FirstOrDefault gives null when no row matches. For example,
                // orgId 5 and userId 12 give 5 if that pair is linked and null otherwise; a null
                // orgId or userId compares as SQL NULL and matches nothing.
                return _conn.Query<int?>(sql, props, buffered: true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Method to get a list of incident ids by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetIncidentIdsBySiteId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // The subquery finds every incident_locations row of the organisation with no
                // status check, so incidents at inactive locations are included, unlike the sites
                // returned by GetSiteIdsByOrgId.
                string sql = @"SELECT id FROM incidents WHERE location_id IN (SELECT id From incident_locations WHERE organisation_id = @orgId)";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Query<int>(sql, props, buffered: true).ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to get a list of site ids by org id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetSiteIdsByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // The same Status value is bound to both status and is_active, so a site is
                // returned only when both columns equal the value of RecordStatus.Active.
                string sql = @"SELECT id From incident_locations WHERE organisation_id = @orgId AND status = @Status AND is_active = @Status";
                isOpened = OpenConnection();
                // Dapper sends the enum as its underlying integer value.
                var props = new { orgId, Status = RecordStatus.Active };
                return _conn.Query<int>(sql, props, buffered: true).ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to get a list of ptw ids by location ids
        /// </summary>
        /// <param name="siteIds"></param>
        /// <returns></returns>
        public List<int> GetPtwIdsBySiteIds(List<int> siteIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Returns the permit ids for the given sites. Read these ids before calling
                // DeletePtwBySiteIds, because after that call this query can no longer find them.
                string sql = @"SELECT id FROM permit_to_work WHERE site_id IN @siteIds";
                isOpened = OpenConnection();
                var props = new { siteIds };
                return _conn.Query<int>(sql, props, buffered: true).ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete ptw checks by ptw ids
        /// </summary>
        /// <param name="ptwIds"></param>
        /// <returns></returns>
        public int DeletePtwChecksByPtwIds(List<int> ptwIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Removes child rows by permit id. With an empty list, Dapper rewrites the IN so
                // that it matches no rows, so nothing is deleted and 0 is returned.
                string sql = @"DELETE FROM ptw_checks WHERE permit_to_work_id IN @ptwIds";
                isOpened = OpenConnection();
                var props = new { ptwIds };
                // Returns the number of ptw_checks rows removed, which can be greater than the
                // number of ids passed.
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete ptw history by ptw ids
        /// </summary>
        /// <param name="ptwIds"></param>
        /// <returns></returns>
        public int DeletePtwHistoryByPtwIds(List<int> ptwIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Uses the same permit ids as DeletePtwChecksByPtwIds and must also run before the
                // permit_to_work rows are deleted, because the ids come from that table.
                string sql = @"DELETE FROM ptw_history WHERE permit_to_work_id IN @ptwIds";
                isOpened = OpenConnection();
                var props = new { ptwIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete ptw extensions by ptw ids
        /// </summary>
        /// <param name="ptwIds"></param>
        /// <returns></returns>
        public int DeletePtwExtensionsByPtwIds(List<int> ptwIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Despite the method name, this clears ptw_tertiary_status_users, matched on its
                // ptw_id column rather than permit_to_work_id.
                string sql = @"DELETE FROM ptw_tertiary_status_users WHERE ptw_id IN @ptwIds";
                isOpened = OpenConnection();
                var props = new { ptwIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete ptw validations by ptw ids
        /// </summary>
        /// <param name="ptwIds"></param>
        /// <returns></returns>
        public int DeletePtwValidationsByPtwIds(List<int> ptwIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Matches ptw_validations on ptw_id. Like the other permit-id deletes, it returns
                // how many rows were removed.
                string sql = @"DELETE FROM ptw_validations WHERE ptw_id IN @ptwIds";
                isOpened = OpenConnection();
                var props = new { ptwIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete a list of ptw by site ids
        /// </summary>
        /// <param name="siteIds"></param>
        /// <returns></returns>
        public int DeletePtwBySiteIds(List<int> siteIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Deletes the permits of the given sites. Once this runs, GetPtwIdsBySiteIds
                // returns nothing for these sites, so every child delete keyed by permit id must
                // already have been done with ids read beforehand.
                string sql = @"DELETE FROM permit_to_work WHERE site_id IN @siteIds";
                isOpened = OpenConnection();
                var props = new { siteIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete asset stats by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteAssetStatsByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Clears every asset_stats row of the organisation in one statement and returns
                // the count, which is 0 when there were none.
                string sql = @"DELETE FROM asset_stats WHERE organisation_id = @orgId;";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete a list of fieldstaff stats by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteFieldstaffStatsByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Like DeleteAssetStatsByOrgId, this is keyed directly by organisation_id and
                // needs no ids gathered first.
                string sql = @"DELETE FROM fieldstaff_stats WHERE organisation_id = @orgId;";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete a list of organisation faculties by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteOrganisationFacultiesByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Removes every organisation_faculties row of the organisation and returns the
                // number deleted.
                string sql = @"DELETE FROM organisation_faculties WHERE organisation_id = @orgId;";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to get a list of course ids by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetCoursesByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Returns every course of the organisation with no status filter. These ids feed
                // GetBatchIdsByOrganisationCourseIds and the course-id deletes, so read them
                // before DeleteCourseByOrgId removes the courses.
                string sql = @"SELECT id FROM courses WHERE organisation_id = @orgId";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Query<int>(sql, props, buffered: true).ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to get a list of batch ids by course ids
        /// </summary>
        /// <param name="courseIds"></param>
        /// <returns></returns>
        public List<int> GetBatchIdsByOrganisationCourseIds(List<int> courseIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Turns course ids into batch ids. Run it before DeleteCourseBatchesByOrgId,
                // because after that call the batch ids can no longer be found.
                string sql = @"SELECT id FROM course_batches WHERE course_id IN @courseIds";
                isOpened = OpenConnection();
                var props = new { courseIds };
                return _conn.Query<int>(sql, props, buffered: true).ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete a list of batch faculties by batch id
        /// </summary>
        /// <param name="batchIds"></param>
        /// <returns></returns>
        public int DeleteBatchFacultiesByBatchId(List<int> batchIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Clears batch_faculties for the given batch ids, which must have been read
                // through GetBatchIdsByOrganisationCourseIds while the course_batches rows still
                // existed.
                string sql = @"DELETE FROM batch_faculties WHERE batch_id IN @batchIds";
                isOpened = OpenConnection();
                var props = new { batchIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete a list of batch participants by batch id
        /// </summary>
        /// <param name="batchIds"></param>
        /// <returns></returns>
        public int DeleteBatchParticipantsByBatchId(List<int> batchIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Uses the same batch id list as DeleteBatchFacultiesByBatchId, so both can run in
                // either order as long as they run before the batches are deleted.
                string sql = @"DELETE FROM batch_participants WHERE batch_id IN @batchIds";
                isOpened = OpenConnection();
                var props = new { batchIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete a list of course batches by course ids
        /// </summary>
        /// <param name="courseIds"></param>
        /// <returns></returns>
        public int DeleteCourseBatchesByOrgId(List<int> courseIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Despite the method name, this takes course ids, not an organisation id, and
                // removes all batches of those courses.
                string sql = @"DELETE FROM course_batches WHERE course_id IN @courseIds";
                isOpened = OpenConnection();
                var props = new { courseIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete a list of course contents by course ids
        /// </summary>
        /// <param name="courseIds"></param>
        /// <returns></returns>
        public int DeleteCourseContentsByOrgId(List<int> courseIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Takes course ids like DeleteCourseBatchesByOrgId, and returns the number of
                // course_contents rows deleted.
                string sql = @"DELETE FROM course_contents WHERE course_id IN @courseIds;";
                isOpened = OpenConnection();
                var props = new { courseIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete courses by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteCourseByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Removes the courses themselves by organisation id. After this, GetCoursesByOrgId
                // returns an empty list, so all course-id and batch-id deletes must be done with
                // ids read earlier.
                string sql = @"DELETE FROM courses WHERE organisation_id = @orgId;";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete organisation mimeto role by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteOrganisationMimetoRoleByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Keyed directly by organisation_id and returns the affected row count.
                string sql = @"DELETE FROM organisation_mimeto_role WHERE organisation_id = @orgId;";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to get a list of ptw companies by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetPtwCompanyIdsByOrgId(int orgId)
        {
            #region  Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Returns only companies whose status and is_active both equal
                // RecordStatus.Active, whereas DeletePtwCompaniesByOrgId removes every company of
                // the organisation whatever its status.
                string sql = @"SELECT id From ptw_companies WHERE organisation_id = @orgId AND status = @Status AND is_active = @Status";
                isOpened = OpenConnection();
                var props = new { orgId, Status = RecordStatus.Active };
                return _conn.Query<int>(sql, props, buffered: true).ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }

        }

        /// <summary>
        /// Method to get a list of ptw ids by company ids
        /// </summary>
        /// <param name="companyIds"></param>
        /// <returns></returns>
        public List<int> GetPtwIdsByCompanyIds(List<int> companyIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Turns company ids into permit ids. Read these before DeletePtwByOrgId so the
                // permit-id deletes can still be keyed by them.
                string sql = @"SELECT id FROM permit_to_work WHERE company_id IN @companyIds";
                isOpened = OpenConnection();
                var props = new { companyIds };
                return _conn.Query<int>(sql, props, buffered: true).ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete a list of ptw by company ids
        /// </summary>
        /// <param name="companyIds"></param>
        /// <returns></returns>
        public int DeletePtwByOrgId(List<int> companyIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Despite the method name, this takes company ids and removes permits by
                // company_id. Permits tied to sites are removed separately through
                // DeletePtwBySiteIds.
                string sql = @"DELETE FROM permit_to_work WHERE company_id IN @companyIds;";
                isOpened = OpenConnection();
                var props = new { companyIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete ptw user companies by company ids
        /// </summary>
        /// <param name="companyIds"></param>
        /// <returns></returns>
        public int DeletePtwUserCompaniesByCompanyIds(List<int> companyIds)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Removes user_companies links by ptw_company_id, using the company ids read
                // through GetPtwCompanyIdsByOrgId.
                string sql = @"DELETE FROM user_companies WHERE ptw_company_id IN @companyIds;";
                isOpened = OpenConnection();
                var props = new { companyIds };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete a list of ptw companies by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeletePtwCompaniesByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Removes all of the organisation's ptw_companies rows with no status filter.
                // After this, GetPtwCompanyIdsByOrgId returns nothing, so the company-id deletes
                // must use ids read earlier.
                string sql = @"DELETE FROM ptw_companies WHERE organisation_id = @orgId;";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to delete ptw extension checks by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteFromExtensionChecksByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Keyed directly by organisation_id, so it can run at any point in the sequence.
                string sql = @"DELETE FROM ptw_extension_checks WHERE organisation_id = @orgId;";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Execute(sql, props);
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        /// <summary>
        /// Method to get a list of ptw job type ids by organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetPtwJobTypeIdsByOrgId(int orgId)
        {
            #region Local variables
            var isOpened = false;
            #endregion

            try
            {
                #region Database activity
                // Returns every job type id of the organisation with no status filter, buffered
                // into a list before the connection is closed.
                string sql = @"SELECT id FROM ptw_job_types WHERE organisation_id = @orgId;";
                isOpened = OpenConnection();
                var props = new { orgId };
                return _conn.Query<int>(sql, props, buffered: true).ToList();
                #endregion
            }
            finally
            {
                #region Close connection
                CloseConnection(isOpened);
                #endregion
            }
        }

        #endregion
    }
}
