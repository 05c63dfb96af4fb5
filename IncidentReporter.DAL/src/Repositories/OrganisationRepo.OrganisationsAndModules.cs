/*
 * Reads and writes organisation rows, the user_organisation and division_field_staff links that
 * tie users to organisations, and the module lookup tables, using Dapper queries against MySQL.
 * Every method has the same shape: build the SQL, call OpenConnection on the shared _conn from
 * BaseRepo, run one Dapper call, and hand the returned flag to CloseConnection in a finally block.
 * Geometry columns travel as well-known text. They are read with ST_AsText into GeoFenceText and
 * CenterText and written back with ST_GeomFromText from the same properties. The module methods
 * come in check and insert pairs, so callers can look a row up before creating it.
 */
using Dapper;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {
        /// <summary>
        /// Loads several organisations in one query and keys them by id, so callers can look each
        /// one up without another trip to the database. Null or empty input returns an empty
        /// dictionary without opening a connection.
        /// </summary>
        public Dictionary<int, OrganisationDBO> GetOrgsByIds(List<int> orgIds)
        {
            // Starts false so that, if anything throws before OpenConnection returns, the finally
            // block passes false to CloseConnection.
            var isOpened = false;
            try
            {
                // Dapper expands @OrgIds into an IN list. Returning here means no query is built
                // or run when there is nothing to match.
                if (orgIds == null || orgIds.Count == 0)
                {
                    // A new empty dictionary, never null, so callers can index or iterate it
                    // without a null check.
                    return new Dictionary<int, OrganisationDBO>();
                }

                // Each column is aliased to an OrganisationDBO property name, which is how Dapper
                // maps it, so renaming a property without its alias leaves that property at its
                // default. The two LEFT JOINs keep organisations that have no industry type or
                // permit preference row, and give them null IndustryType and PtwPreferencesJson.
                var sbOrg = new StringBuilder(@"
                                                        SELECT 
                                                            org.id as Id, 
                                                            org.organisation_uid as OrganisationUid, 
                                                            org.organisation_name as OrganisationName, 
                                                            org.short_code as OrganisationShortCode,
                                                            org.user_id as UserId, 
                                                            org.is_close_organisation as IsCloseOrganisation,
                                                            org.status as Status, 
                                                            org.created_at as CreatedOn, 
                                                            org.modified_at as ModifiedOn,
                                                            org.verification_status as VerificationStatus,
                                                            org.organisation_icon as OrganisationIcon,
                                                            org.organisation_banner as OrganisationBanner,
                                                            org.email as Email,
                                                            org.preferred_emails as PreferredEmails,
                                                            org.`division` as Division, 
                                                            org.address as Address,
                                                            org.visibility as Visibility, 
                                                            org.allow_portal_user_creation AS AllowPortalUserCreation, 
                                                            org.can_resolve_incidents as CanResolveIncidents, 
                                                            org.is_incident_closed as IsIncidentClosed,
                                                            ST_AsText(org.geo_fence) as GeoFenceText, 
                                                            ST_AsText(org.center) as CenterText,
                                                            org.zoom_level as ZoomLevel, 
                                                            org.timezone_id as TimezoneId, 
                                                            org.enable_payments as EnablePayments, 
                                                            org.paypal_email as PayPalEmail, 
                                                            org.enable_severity as EnableSeverity, 
                                                            org.feed_status as FeedStatus, 
                                                            org.enable_assigned_to as EnableAssignedTo, 
                                                            org.allow_sms as AllowSms,
                                                            org.geofencing_buffer_distance_meters as GeofencingBufferDistanceMeters, 
                                                            org.industry_type_id as IndustryTypeId, 
                                                            di.industry_type as IndustryType,
                                                            ptw.ptw_preferences as PtwPreferencesJson
                                                        FROM organisations as org
                                                        LEFT JOIN default_industry_types as di ON di.id = org.industry_type_id
                                                        LEFT JOIN ptw_organisation_preference as ptw ON org.id = ptw.organisation_id
                                                        WHERE org.id IN @OrgIds");

                // The connection is opened only once the SQL is ready, just before the query runs.
                isOpened = OpenConnection();
                // Rows with a null Id are dropped because Id.Value would throw on them. Repeated
                // ids in orgIds do not repeat rows, since IN only tests membership, so [3, 3, 7]
                // gives at most keys 3 and 7. ToDictionary throws if two result rows share an id,
                // as happens if the ptw_organisation_preference join matches more than one row for
                // an organisation.
                return _conn.Query<OrganisationDBO>(sbOrg.ToString(), new { OrgIds = orgIds })
                                .Where(o => o.Id != null)
                                .ToDictionary(o => o.Id.Value, o => o);
            }
            finally
            {
                // The finally block runs on both a normal return and an exception, so the flag
                // from OpenConnection is always handed back.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves an Organisation by the organisation's ID.
        /// </summary>
        /// <param name="orgId">The ID of the organisation.</param>
        /// <returns>A task that represents an OrganisationDBO.</returns>
        public async Task<OrganisationDBO> GetOrgById(int orgId)
        {
            bool isOpened = false;
            try
            {
                // Selects the same organisation columns as GetOrgsByIds plus SubDomain, CallOut,
                // CalendarConfigString and AdditionalSettings. AdditionalSettings comes from a
                // LEFT JOIN to organisation_settings, so organisations without a settings row
                // still load, with that value null.
                var sbOrg = new StringBuilder($@"SELECT org.id as Id, 
                                                          org.organisation_uid as OrganisationUid, 
                                                          org.organisation_name as OrganisationName,
                                                          org.short_code as OrganisationShortCode,
                                                          org.sub_domain as SubDomain,
                                                          org.user_id as UserId,
                                                          org.is_close_organisation as IsCloseOrganisation,
                                                          org.status as Status,org.created_at as CreatedOn,
                                                          org.modified_at as ModifiedOn,
                                                          org.verification_status as VerificationStatus,
                                                          org.organisation_icon as OrganisationIcon,
                                                          org.organisation_banner as OrganisationBanner,
                                                          org.verification_status as VerificationStatus,
                                                          org.email as Email,
                                                          org.preferred_emails as PreferredEmails,
                                                          org.division as Division,
                                                          org.address as Address,
                                                          org.visibility as Visibility,
                                                          org.allow_portal_user_creation AS AllowPortalUserCreation,
                                                          org.can_resolve_incidents as CanResolveIncidents,
                                                          org.is_incident_closed as IsIncidentClosed,
                                                          ST_AsText(org.geo_fence) as GeoFenceText,
                                                          ST_AsText(org.center) as CenterText,
                                                          org.zoom_level as ZoomLevel,
                                                          org.timezone_id as TimezoneId,
                                                          org.enable_payments as EnablePayments,
                                                          org.paypal_email as PayPalEmail,
                                                          org.enable_severity as EnableSeverity,
                                                          org.feed_status as FeedStatus,
                                                          org.enable_assigned_to as EnableAssignedTo,
                                                          org.allow_sms as AllowSms,
                                                          org.call_out as CallOut,
                                                          org.calendar_config 
                                                                as CalendarConfigString,
                                                          org.geofencing_buffer_distance_meters as GeofencingBufferDistanceMeters,
                                                          org.industry_type_id as IndustryTypeId,
                                                          os.additional_settings AS AdditionalSettings,
                                                          di.industry_type as IndustryType,
                                                          ptw.ptw_preferences as PtwPreferencesJson
                                                          from organisations as org 
                                                          left join default_industry_types as di on di.id = org.industry_type_id 
                                                          left join ptw_organisation_preference as ptw on org.id = ptw.organisation_id
                                                          LEFT JOIN organisation_settings AS os ON os.organisation_id = org.id
                                                          where org.id=@orgId");

                // The property name orgId must match the @orgId placeholder in the SQL for Dapper
                // to bind it.
                var orgParam = new { orgId = orgId };

                isOpened = OpenConnection();
                // The query is awaited inside the try, so the connection closes only after it
                // completes. FirstOrDefault yields null when no organisation has this id. If the
                // joins return several rows for one organisation, only the first is kept.
                return (await _conn.QueryAsync<OrganisationDBO>(sbOrg.ToString(), orgParam)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes the product support user organisation, site and division field staff links from the database.
        /// </summary>
        /// <param name="productSupportOrgId">The product support organisation ID</param>
        /// <param name="productSupportDivisionId">The product support division ID</param>
        /// <param name="productSupportSiteId">The product support site ID</param>
        public void DeleteProductSupportData(int productSupportOrgId, int productSupportDivisionId, int productSupportSiteId)
        {
            bool isOpened = false;
            try
            {
                // One parameter object serves all three statements, and each statement reads only
                // the member its WHERE clause names.
                var deleteProductSupportParams = new { ProductSupportOrgId = productSupportOrgId, ProductSupportDivisionId = productSupportDivisionId, ProductSupportSiteId = productSupportSiteId };
                // Opened once and reused for all three deletes.
                isOpened = OpenConnection();

                // Removes every user_organisation link for the organisation, whatever the user,
                // role or status.
                string deleteUOQuery = "DELETE FROM user_organisation WHERE organisation_id = @ProductSupportOrgId";
                _conn.Execute(deleteUOQuery, deleteProductSupportParams);

                // Site links are keyed by incident_location_id, so the site id is matched against
                // that column.
                deleteUOQuery = "DELETE FROM incident_sites WHERE incident_location_id = @ProductSupportSiteId";
                _conn.Execute(deleteUOQuery, deleteProductSupportParams);

                // Clears every field staff row for the division. The three deletes run as separate
                // commands, in this order, on the same connection.
                deleteUOQuery = "DELETE FROM division_field_staff WHERE division_id = @ProductSupportDivisionId";
                _conn.Execute(deleteUOQuery, deleteProductSupportParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets a list of the organisations that can be managed.
        /// </summary>
        /// <param name="orgIds">The IDs of the organisations to look in.</param>
        /// <param name="userId">The ID of the user managing the organisations.</param>
        /// <param name="orgId">An optional value of the organisations ID to filter the response.</param>
        /// <returns>List of organisaitons that can be managed.</returns>
        public List<OrganisationDBO> GetOwnedOrgs(List<int> orgIds, int userId, int? orgId = null)
        {
            var isOpened = false;
            try
            {
                // The inner JOIN to user_organisation keeps only organisations where userId has a
                // link whose status and is_active both equal the active status, so being in orgIds
                // alone does not return a row. The LEFT JOIN to ptw_companies fills CompanyName
                // only when the default company is active. Otherwise CompanyName is null while
                // DefaultCompanyId keeps its value.
                var sql = new StringBuilder(@"
                        SELECT org.id as Id, 
                        org.organisation_uid as OrganisationUid, 
                        org.organisation_name as OrganisationName,
                        org.organisation_banner as OrganisationBanner,
                        org.is_close_organisation as IsCloseOrganisation,
                        org.status as Status,org.created_at as CreatedOn,
                        org.modified_at as ModifiedOn,
                        org.verification_status as VerificationStatus,
                        org.organisation_icon as OrganisationIcon,
                        org.verification_status as VerificationStatus,
                        org.email as Email,
                        org.preferred_emails as PreferredEmails,
                        org.division as Division,
                        org.call_out as CallOut,
                        org.visibility as Visibility,
                        org.can_resolve_incidents as CanResolveIncidents,
                        org.allow_portal_user_creation AS AllowPortalUserCreation,
                        org.is_incident_closed as IsIncidentClosed,
                        org.owner_id as OwnerId,
                        org.allow_sms as AllowSms,
                        org.default_company_id as DefaultCompanyId,
                        comp.company_name as CompanyName
                        FROM organisations as org
                        LEFT JOIN ptw_companies as comp 
                        ON org.default_company_id = comp.id AND 
                            comp.status = @Status AND 
                            comp.is_active = @Status
                        JOIN user_organisation uo 
                        ON uo.organisation_id = org.id AND
                           uo.user_id = @UserId AND
                           uo.status = @Status AND
                           uo.is_active = @Status
                        WHERE org.id IN @OrgIds");

                // The filter narrows within orgIds rather than replacing it. With orgIds [4, 9],
                // orgId 9 returns at most organisation 9, and orgId 5 returns nothing.
                if (orgId.HasValue)
                {
                    sql.Append(" AND org.id = @filterOrgId ");
                }

                // GROUP BY collapses the repeated rows that arise when the user has several
                // matching links to one organisation, so each organisation appears once. ORDER BY
                // then sorts the result by name.
                sql.Append(" GROUP BY org.id");
                sql.Append(" ORDER BY org.organisation_name ASC");

                // filterOrgId is always supplied, even as null, but it is referenced only when the
                // filter clause was appended. Dapper sends RecordStatus as its numeric value, and
                // the same value is used for every status and is_active comparison.
                var parameter = new { OrgIds = orgIds, UserId = userId, Status = RecordStatus.Active, filterOrgId = orgId };

                isOpened = OpenConnection();
                // Dapper's Query buffers all rows by default, so the list holds the full result
                // before finally closes the connection.
                return _conn.Query<OrganisationDBO>(sql.ToString(), parameter).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets a list of the connected organisations that the user can access to with their portal or field staff access
        /// </summary>
        /// <param name="userId">The ID of the user</param>
        /// <param name="fieldStaff">Determines if the organisation is acceeible by field staff or not.</param>
        /// <param name="orgId">An optional organisation ID to filter the response.</param>
        /// <returns>Retrieved list of connected organisation for the user.</returns>
        public List<UserOrganisationDBO> GetConnectedOrgsByUserId(int userId, bool? fieldStaff, int? orgId = null)
        {
            var isOpened = false;
            try
            {
                var sql = new StringBuilder();
                // Id comes from the user_organisation row, not the organisation.
                // AppointmentsConfigured is true when at least one appointment_settings row exists
                // for the organisation. Links that are rejected, not active in status, or not
                // flagged is_active are excluded.
                sql.Append(@"SELECT uo.id as Id, 
                                    org.id as OrganisationId, 
                                    org.organisation_name as OrganisationName,
                                    org.is_close_organisation as IsCloseOrganisation,
                                    uo.status as Status,
                                    uo.created_at as CreatedOn,
                                    uo.modified_at as ModifiedOn,
                                    uo.verification_status as VerificationStatus,
                                    org.organisation_icon as OrganisationIcon,
                                    org.default_company_id as DefaultCompanyId,
                                    comp.company_name as CompanyName,
                                    CASE 
                                    WHEN ap.organisation_id IS NULL THEN false
                                    ELSE true
                                    END AS AppointmentsConfigured
                                    from organisations as org 
                                    join user_organisation uo on org.id=uo.organisation_id
                                    left join appointment_settings ap on ap.organisation_id=org.id
                                    left join ptw_companies comp on org.default_company_id = comp.id AND
                                        comp.status = @status AND comp.is_active = @status
                                where uo.user_id=@userId AND uo.status = @status AND uo.verification_status!=@verificationStatus and uo.is_active=1 ");

                // Filters on the link's organisation_id, so the result holds at most that one
                // organisation.
                if (orgId.HasValue)
                {
                    sql.Append(" AND uo.organisation_id = @orgId ");
                }

                // fieldStaff true selects role ids 2 or 3; false and null select role 1.
                if (fieldStaff == true)
                {
                    sql.Append(" AND (uo.role_id=2 OR uo.role_id=3) ");
                }
                else
                {
                    sql.Append(" AND uo.role_id=1");
                }

                // Grouping by org.id collapses the extra rows that several appointment_settings
                // rows or several links would produce, leaving one row per organisation.
                sql.Append(" GROUP BY org.id");
                sql.Append(" ORDER BY org.organisation_name ASC");

                // Both enums are cast to int explicitly here. orgId is supplied as null when no
                // filter was appended.
                var parameter = new { userId = userId, verificationStatus = (int)VerificationStatus.Rejected, status = (int)RecordStatus.Active, orgId = orgId };

                isOpened = OpenConnection();
                return _conn.Query<UserOrganisationDBO>(sql.ToString(), parameter).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Insert the organisation details in DB.
        /// </summary>
        /// <param name="organisation">Organisation details go be stored in DB.</param>
        /// <returns>Retrieved organisation id.</returns>
        public int InsertOrganisation(OrganisationDBO organisation)
        {
            var isOpened = false;
            // orgUid starts empty, so the generation block below always runs in this method.
            string orgUid = string.Empty;
            bool uidExists = true;
            try
            {
                // The timestamps and status are set on the caller's object before the insert, so
                // the caller sees them afterwards. ModifiedOn is copied from CreatedOn, so the two
                // are equal rather than two separate clock readings.
                organisation.CreatedOn = DateTime.UtcNow;
                organisation.LastLoginAt = DateTime.UtcNow;
                organisation.ModifiedOn = organisation.CreatedOn;
                organisation.Status = RecordStatus.Active;


                #region Uid generation  
                if (string.IsNullOrEmpty(orgUid))
                {
                    do
                    {
                        // Draws a random UID and asks the database whether an organisation already
                        // uses it. This repeats until an unused one comes back, with no upper
                        // limit on attempts.
                        orgUid = RandomGenerationHelper.GenerateRandomUID();
                        uidExists = VerifyWhetherOrganisationUIDExists(orgUid);

                    } while (uidExists);
                    // Storing the chosen UID on the object makes it both the inserted value and
                    // visible to the caller.
                    organisation.OrganisationUid = orgUid;
                }
                #endregion
                // The geofence and centre go in as well-known text through ST_GeomFromText, the
                // reverse of the ST_AsText reads above. OrganisationShortCode feeds short_code.
                // Columns not listed, such as visibility and zoom_level, are not set by this
                // statement. The trailing SELECT LAST_INSERT_ID() runs on the same connection in
                // the same command, so it returns the id generated for this row.
                StringBuilder sbInsertOrganisationQuery = new StringBuilder(@"INSERT INTO organisations(organisation_uid,user_id,organisation_name,
                                                            is_close_organisation,status,created_at,modified_at,
                                                            organisation_icon,email,owner_id,geo_fence,address,center,enable_payments,paypal_email,feed_status,last_login_at,allow_sms,industry_type_id,timezone_id,short_code,geofencing_buffer_distance_meters)
                                                        VALUES(@OrganisationUid,@UserId,@OrganisationName,
                                                            @IsCloseOrganisation,@Status,@CreatedOn,@ModifiedOn,
                                                            @OrganisationIcon,@Email,@OwnerId,ST_GeomFromText(@GeoFenceText),@Address,ST_GeomFromText(@CenterText),@EnablePayments,@PayPalEmail,@FeedStatus,@LastLoginAt,@AllowSms,@IndustryTypeId,@TimezoneId,@OrganisationShortCode,@GeofencingBufferDistanceMeters);
                                                        SELECT LAST_INSERT_ID();");
                isOpened = OpenConnection();
                // ExecuteScalar returns the value of that SELECT as the new organisation id. The
                // id is not written back to organisation.Id.
                return _conn.ExecuteScalar<int>(sbInsertOrganisationQuery.ToString(), organisation);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Update organisation icon details in DB.
        /// </summary>
        /// <param name="organisation">Organisation icon details go be stored in DB.</param>
        /// <returns>Number of rows updated.</returns>
        public int UpdateOrganisationIcon(OrganisationDBO organisation)
        {
            var isOpened = false;
            try
            {
                // ModifiedOn is set on the caller's object before binding, so the caller sees the
                // stored timestamp. Only the icon and modified_at change, and the object's other
                // properties are ignored.
                organisation.ModifiedOn = DateTime.UtcNow;
                var query = @"UPDATE organisations o
                                    SET o.organisation_icon=@OrganisationIcon,
                                        o.modified_at=@ModifiedOn
                                WHERE o.id=@Id";
                isOpened = OpenConnection();
                // Execute returns the affected row count, which is 0 when no organisation has
                // organisation.Id.
                return _conn.Execute(query, organisation);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Update organisation visibility details in db.
        /// </summary>
        /// <param name="organisation">Organisation visibility details go be stored in DB.</param>
        /// <returns>Number of rows updated.</returns>
        public int UpdateOrganisationVisiblity(OrganisationDBO organisation)
        {
            var isOpened = false;
            try
            {
                // Visibility and feed status are always written together in one statement, so the
                // caller must fill both.
                organisation.ModifiedOn = DateTime.UtcNow;
                var query = @"UPDATE organisations o
                                    SET o.visibility=@Visibility,
                                        o.feed_status = @FeedStatus,
                                        o.modified_at=@ModifiedOn
                                WHERE o.id=@Id";
                isOpened = OpenConnection();
                return _conn.Execute(query, organisation);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Update the allowed users to be able to resolve incidents in the database.
        /// </summary>
        /// <param name="organisation">Organisation details to be stored in the db</param>
        /// <returns>Number of rows updated.</returns>
        public int UpdateOrganisationCanResolveIncidents(OrganisationDBO organisation)
        {
            var isOpened = false;
            try
            {
                // Changes only can_resolve_incidents and modified_at, and leaves every other
                // column as stored.
                organisation.ModifiedOn = DateTime.UtcNow;
                var query = @"UPDATE organisations o
                                 SET o.can_resolve_incidents = @CanResolveIncidents,
                                 o.modified_at = @ModifiedOn
                                 WHERE o.id = @Id;";
                isOpened = OpenConnection();
                return _conn.Execute(query, organisation);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates whether incidents can be closed in the organisation.
        /// </summary>
        /// <param name="orgId">The ID of the organisation</param>
        /// <param name="enableIncidentToClose">The value to update the organisation with.</param>
        /// <returns>Number of rows updated.</returns>
        public int UpdateOrganisationIsIncidentClosed(int orgId, bool enableIncidentToClose)
        {
            var isOpened = false;
            try
            {
                // Unlike the object-based updates, this one takes the id and the flag directly and
                // builds its own timestamp.
                var query = @"UPDATE organisations o
                                SET o.is_incident_closed = @enableIncidentToClose,
                                o.modified_at = @modifiedOn
                                WHERE o.id = @orgId;";
                isOpened = OpenConnection();
                // Each anonymous member matches its placeholder by name. modifiedOn is the current
                // UTC time, taken after the connection opens.
                var parameters = new { orgId = orgId, enableIncidentToClose = enableIncidentToClose, modifiedOn = DateTime.UtcNow };

                return _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Update organisation geo fence, centre and zoom level in DB.
        /// </summary>
        /// <param name="org">Organisation geo fence details go be stored in DB.</param>
        /// <returns>Number of rows updated.</returns>
        public int UpdateOrganisationGeoFence(OrganisationDBO org)
        {
            var isOpened = false;
            try
            {
                org.ModifiedOn = DateTime.UtcNow;
                // The geofence, centre and zoom are always overwritten together, so a caller
                // changing one of them must still supply current values for the other two.
                var query = @"UPDATE organisations o
                                    SET o.geo_fence=ST_GeomFromText(@GeoFenceText),
                                        o.center=ST_GeomFromText(@CenterText),
                                        o.zoom_level=@ZoomLevel,
                                        o.modified_at=@ModifiedOn
                                WHERE o.id=@Id";
                isOpened = OpenConnection();
                return _conn.Execute(query, org);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Get organisation name from DB.
        /// </summary>
        /// <param name="orgId">The ID of the organisation.</param>
        /// <returns>The name of the organisation.</returns>
        public string GetOrganisationName(int? orgId)
        {
            var isOpened = false;
            try
            {
                // Reads only the name column of the organisation with this id.
                var query = @"SELECT o.organisation_name
                                        from organisations as o
                                where o.id = @orgId";
                var parameter = new { orgId = orgId };
                isOpened = OpenConnection();
                // ExecuteScalar reads the first column of the first returned row.
                return _conn.ExecuteScalar<string>(query, parameter).ToString();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// To update the OrganisationInvoiceId in Organisations.
        /// </summary>
        /// <param name="invoiceId">invoice id needs to be updated.</param>
        /// <param name="orgId">organisation id needs to be updated.</param>
        /// <returns>Number of rows updated.</returns>
        public int UpdateOrganisationInvoiceId(int? orgId, int? invoiceId)
        {
            var isOpened = false;
            try
            {
                // Only invoice_id changes, and modified_at keeps its old value, unlike the other
                // updates here. A null invoiceId writes NULL.
                var query = @"UPDATE organisations o
                                    SET o.invoice_id = @invoiceId
                                WHERE o.id=@orgId";
                isOpened = OpenConnection();
                var param = new { orgId = orgId, invoiceId = invoiceId };
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets a list of the connected organisations that the user can access to with their field staff access.
        /// </summary>
        /// <param name="userId">The ID of the user.</param>
        /// <returns>Retrieved list of connected organisation for the user.</returns>
        public async Task<List<UserOrganisationDBO>> GetFieldStaffOrganisations(int userId)
        {
            var isOpened = false;

            try
            {
                // Reaches organisations through the user's division memberships, going from
                // division_field_staff to organisation_divisions to organisations. GROUP BY gives
                // one row per organisation when the user belongs to several of its divisions. No
                // status or is_active column is checked.
                var sql = $@"SELECT 
                    org.id as OrganisationId, 
                    org.organisation_name as OrganisationName,
                    org.is_close_organisation as IsCloseOrganisation,                               
                    org.organisation_icon as OrganisationIcon
                 FROM division_field_staff AS df
                 JOIN organisation_divisions AS dv ON dv.id = df.division_id
                 JOIN organisations AS org ON org.id = dv.organisation_id
                 WHERE df.user_id = @userId 
                   AND df.role_id IN @roleIds
                 GROUP BY org.id";

                // Dapper expands the role array into an IN list, so a division role of either
                // FieldStaff or Subscriber qualifies.
                var parameter = new { userId = userId, roleIds = new Role[] { Role.FieldStaff ,Role.Subscriber }};

                isOpened = OpenConnection();
                // Awaited inside the try, so the connection closes only after the rows are read.
                return (await _conn.QueryAsync<UserOrganisationDBO>(sql, parameter)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets all the portal and field staff rols in an organisaation
        /// </summary>
        /// <param name="userId">The ID of the user.</param>
        /// <returns>Retrieved list of connected organisation for the user.</returns>
        public List<UserOrganisationDBO> GetOrgsWithFieldStaffAndPortalUserRole(int userId)
        {
            var isOpened = false;

            try
            {
                // Reads direct user_organisation links rather than division memberships, and keeps
                // active links with the field staff or admin role. Grouping removes the duplicate
                // row when a user holds both roles in one organisation. uo.status is not checked.
                var query = @"SELECT
                                org.id as OrganisationId,
                                org.organisation_name as OrganisationName,
                                org.is_close_organisation as IsCloseOrganisation,
                                org.organisation_icon as OrganisationIcon
                                FROM user_organisation uo
                                JOIN organisations as org ON org.id = uo.organisation_id
                                WHERE uo.user_id = @userId AND uo.is_active=1 AND uo.role_id IN (@fieldStaffRoleId, @portalUserRoleId)
                                GROUP BY org.id;";

                // The portal user role passed here is Role.Admin.
                var parameter = new { userId = userId, fieldStaffRoleId = Role.FieldStaff, portalUserRoleId = Role.Admin };

                isOpened = OpenConnection();
                return _conn.Query<UserOrganisationDBO>(query, parameter).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets the organisations for app user with show all incidents as active.
        /// </summary>
        /// <param name="userId">The ID of user.</param>
        /// <returns>Retrieved list of connected organisation for the user.</returns>
        public async Task<List<UserOrganisationDBO>> GetOrganisationsForAppUserWithShowAllIncidents(int userId)
        {
            var isOpened = false;

            try
            {
                // Keeps subscriber links with show_all_incidents set, where the link and the
                // organisation both have status 1 and the link is active.
                var query = $@"SELECT 
                                   org.id as OrganisationId, 
                                   org.organisation_name as OrganisationName,
                                   org.is_close_organisation as IsCloseOrganisation,                               
                                   org.organisation_icon as OrganisationIcon
                                   from user_organisation as uo
                                   join organisations as org on org.id = uo.organisation_id
                                where uo.user_id = @userId and uo.role_id=@roleId and uo.show_all_incidents = 1
                                and uo.status = 1 and org.status = 1 and uo.is_active=1 group by org.id";

                // Only the Subscriber role is matched by this query.
                var parameter = new { userId = userId, roleId = Role.Subscriber };

                isOpened = OpenConnection();
                return (await _conn.QueryAsync<UserOrganisationDBO>(query, parameter)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Checks if the mimeto module exists.
        /// </summary>
        /// <param name="mimetoModuleId">The ID of the mimeto module.</param>
        /// <returns>Retrieved organisation module.</returns>
        public int? CheckOrganisationModuleExists(int mimetoModuleId)
        {
            var isOpened = false;

            try
            {
                // Looks the module up by its own primary key. Because InsertOrganisationModule
                // stores the MIMETO module id as that key, this tells whether an organisation
                // module exists for that MIMETO module.
                var query = @"SELECT id FROM organisation_modules WHERE id = @Id LIMIT 1";
                isOpened = OpenConnection();
                // The null and true arguments are the transaction and Dapper's buffered flag.
                // Querying as int? lets FirstOrDefault return null, not 0, when there is no row,
                // so callers can tell absence from a real id. When a row is found, the result
                // equals mimetoModuleId.
                return _conn.Query<int?>(query, new { Id = mimetoModuleId }, null, true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Checks if the mimeto app module lookup exists.
        /// </summary>
        /// <param name="portalModuleId">The portal module ID.</param>
        /// <param name="appModuleId">The app module ID.</param>
        /// <returns>Retrieved ID of the mimeto app module lookup.</returns>
        public int? CheckMimetoAppModuleLookupExists(int portalModuleId, int appModuleId)
        {
            var isOpened = false;

            try
            {
                // Only active lookup rows count, so an inactive pair returns null.
                // InsertMimetoAppModuleLookup would then add a new row rather than reactivate the
                // old one.
                var query = @"SELECT id FROM mimeto_app_modules_lookup
                                 WHERE mimeto_portal_module_id = @PortalModuleId AND mimeto_app_module_id = @AppModuleId AND status = @Status LIMIT 1";

                var param = new { PortalModuleId = portalModuleId, AppModuleId = appModuleId, Status = (int)RecordStatus.Active };
                isOpened = OpenConnection();
                return _conn.Query<int?>(query, param, null, true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Checks if the MIMETO module exists.
        /// </summary>
        /// <param name="name">The MIMETO module name.</param>
        /// <returns>Retrieved ID of the MIMETO module.</returns>
        public int? CheckMimetoModuleExists(string name)
        {
            var isOpened = false;

            try
            {
                // Matches an exact name among active modules. LIMIT 1 returns one id when several
                // active rows share a name, with no defined order.
                var query = @"SELECT id FROM mimeto_modules WHERE name = @Name AND status = @Status LIMIT 1";
                isOpened = OpenConnection();
                return _conn.Query<int?>(query, new { Name = name, Status = (int)RecordStatus.Active }, null, true).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts an MIMETO module.
        /// </summary>
        /// <param name="name">The MIMETO module name.</param>
        /// <param name="description">The MIMETO module description.</param>
        /// <returns>Retrieved ID of the inserted MIMETO module.</returns>
        public int InsertMimetoModule(string name, string description)
        {
            var isOpened = false;

            try
            {
                // New MIMETO modules are inserted with status 1, so CheckMimetoModuleExists can find
                // them by name straight away. The name is not checked for uniqueness here.
                var query = @"INSERT INTO mimeto_modules (name, description, status)
                                 VALUES (@Name, @Description, @Status);
                                 SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                // ExecuteScalar returns the LAST_INSERT_ID value, which is the id of the module
                // just inserted.
                return _conn.ExecuteScalar<int>(query, new { Name = name, Description = description, Status = 1 });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts an organisation module.
        /// </summary>
        /// <param name="mimetoModuleId">The ID of the MIMETO module.</param>
        /// <param name="moduleName">The name of the module.</param>
        /// <param name="isMandatory">A flag to state whether it is mandatory or not.</param>
        /// <param name="isVisible">A flag to state if it is visible or not.</param>
        /// <param name="position">The position of the module on the UI.</param>
        /// <returns>The ID of the module inserted.</returns>
        public int InsertOrganisationModule(int mimetoModuleId, string moduleName, bool isMandatory, bool isVisible, int position)
        {
            var isOpened = false;

            try
            {
                // The organisation module reuses the MIMETO module id as its primary key instead of
                // generating one. A second insert with the same MIMETO id fails when that column is
                // unique, so callers check with CheckOrganisationModuleExists first.
                var query = @"INSERT INTO organisation_modules (id, modules, is_mandatory, is_visible, position)
                                 VALUES (@Id, @Modules, @IsMandatory, @IsVisible, @Position);";
                isOpened = OpenConnection();

                // The booleans are converted to 1 and 0 explicitly before binding.
                _conn.Execute(query, new 
                { 
                    Id = mimetoModuleId, 
                    Modules = moduleName, 
                    IsMandatory = isMandatory ? 1 : 0, 
                    IsVisible = isVisible ? 1 : 0, 
                    Position = position 
                });

                // The returned id is the one supplied, not read back from the database. It is
                // reached only if Execute did not throw.
                return mimetoModuleId;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts an Mimeto app module lookup.
        /// </summary>
        /// <param name="portalModuleId">The portal module ID.</param>
        /// <param name="appModuleId">The app module ID.</param>
        /// <param name="createdBy">The ID who created the module.</param>
        /// <returns>ID of the inserted MIMETO app module lookup.</returns>
        public int InsertMimetoAppModuleLookup(int portalModuleId, int appModuleId, int createdBy)
        {
            var isOpened = false;

            try
            {
                // On insert, created and modified get the same user, and status is written as 1.
                // LAST_INSERT_ID returns the new lookup row's id.
                var query = @"INSERT INTO mimeto_app_modules_lookup
                                    (mimeto_portal_module_id, mimeto_app_module_id, created_on, created_by, modified_on, modified_by, status)
                                 VALUES (@PortalModuleId, @AppModuleId, @Now, @CreatedBy, @Now, @CreatedBy, @Status);
                                 SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                // DateTime.UtcNow is read once into Now, so created_on and modified_on hold the
                // same value.
                return _conn.ExecuteScalar<int>(query, new { PortalModuleId = portalModuleId, AppModuleId = appModuleId, Now = DateTime.UtcNow, CreatedBy = createdBy, Status = 1 });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
