/*
 * Serves the periodic health checkup feature. It creates, updates, reads and deletes checkup
 * records and their setups, builds checkup UIDs, writes setup history and audit entries, and
 * produces CSV, single-user workbook and zipped multi-sheet exports. Every repository it uses is
 * built on the one MySqlConnection the instance holds. The write methods open that connection just
 * before their transaction and close it in a finally block, while read paths pass it to
 * repositories without opening it here. Create and update run in a fixed order: organisation and
 * input checks, JSON validation, building the database object, insert or update inside a
 * transaction, commit, and only then history and audit logging. Exports convert stored UTC dates
 * to the organisation's timezone, write the file under a server-mapped folder taken from
 * configuration, upload it with AttachmentsHelper and return its relative path inside a
 * BaseResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Helpers;
using MySql.Data.MySqlClient;
using IncidentReporter.API.Models;
using System.Data;
using System.Configuration;
using System.IO;
using IncidentReporter.API.Helpers;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Every repository here, including those created inside individual methods, wraps the single
    /// _conn, so opening or closing it in one method changes the connection state seen by all of
    /// them.
    /// </summary>
    public class PeriodicHealthCheckupBll : BaseBLL
    {
        /// <summary>
        /// Created once in the constructor and used for checkups, setups, setup-site mappings and
        /// history rows alike.
        /// </summary>
        private readonly PeriodicHealthCheckupRepo _repo;
        /// <summary>
        /// Supplies CurentUserId for CreatedBy and ModifiedBy, for history CommentedBy, for both
        /// delete calls and for the accessible-site restriction on setup listing.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Created unopened. Because the field is readonly, every call on one instance reuses this
        /// same connection object, and each write method returns it to the closed state in its
        /// finally block.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly string _connectionString;
        /// <summary>
        /// Used directly by the two delete methods; the other catch blocks log through LogError
        /// from the base class instead.
        /// </summary>
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Nothing is opened or queried here; the connection stays closed until a write method
        /// opens it.
        /// </summary>
        public PeriodicHealthCheckupBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _repo = new PeriodicHealthCheckupRepo(_conn);
        }

        /// <summary>
        /// Returns Data as an anonymous object holding the new Id and Uid. A failed insert returns
        /// Fail, and an exception anywhere, including after the commit, returns Error.
        /// </summary>
        public async Task<BaseResponse> CreatePeriodicHealthCheckup(int orgId, CreatePeriodicHealthCheckupRequestDto request)
        {
            // Starting as Fail means every early return that does not set a status reports Fail to
            // the caller.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                // An unknown organisation stops the call before any JSON validation, short-code
                // lookup or UID work.
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A missing CheckupData is stored as an empty JSON object, so the column never
                // holds null for new records.
                string checkupDataJson = request.CheckupData?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
                // An invalid result is handed back as it is, so the caller sees the validation
                // helper's own status and message, not this method's.
                BaseResponse jsonValidation = JsonSanitizationHelper.ValidateJsonStructure(checkupDataJson);
                if (jsonValidation.Status != ResponseStatus.Success)
                {
                    return jsonValidation;
                }

                var issueRepo = new IncidentsRepo(_conn);
                var processRepo = new ProcessesRepo(_conn);

                // An organisation without a short code yields an empty string. The UID builder has
                // no optional skip for this attribute, so the segment stays empty.
                string orgShortCode = organisation.OrganisationShortCode ?? string.Empty;
                string siteShortCode = string.Empty;
                string processShortCode = string.Empty;

                // Site and process codes are looked up before the transaction opens, because the
                // UID must exist before the insert.
                siteShortCode = issueRepo.GetSiteShortCodeById(request.SiteId, orgId);

                // A null process leaves processShortCode empty, which an optional ProcessShortCode
                // attribute then drops from the UID.
                ProcessListDBO process = await processRepo.GetProcessAsync(orgId, request.ProcessId);
                if (process != null)
                {
                    // Example: a process named "Paint Shop" gives "PSS" as the process segment.
                    processShortCode = GenerateShortCode(process.ProcessName);
                }

                // Carries the three codes into the UID builder, which picks them by attribute
                // name.
                PeriodicHealthCheckupShortCodesDto shortCodes = new PeriodicHealthCheckupShortCodesDto
                {
                    OrganisationShortCode = orgShortCode,
                    SiteShortCode = siteShortCode,
                    ProcessShortCode = processShortCode
                };

                // The UID is generated on the shared connection before it is opened for the
                // transaction, so it is not covered by the insert's transaction.
                string uid = await GeneratePeriodicHealthCheckupUidAsync(orgId, shortCodes);

                // CheckupDate is stored as received from the request, with no timezone conversion
                // here. CreatedOn is UTC and Status starts as Active.
                UserPeriodicHealthCheckupDbo checkup = new UserPeriodicHealthCheckupDbo
                {
                    Uid = uid,
                    UserId = request.UserId,
                    ProcessId = request.ProcessId,
                    SiteId = request.SiteId,
                    DepartmentId = request.DepartmentId,
                    OrgId = orgId,
                    HealthCheckupType = request.HealthCheckupType,
                    CheckupData = checkupDataJson,
                    Status = (int)RecordStatus.Active,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    CheckupDate = request.CheckupDate
                };

                // Holds the insert result, and stays 0 when the insert is rolled back.
                int checkupId = 0;

                // The connection is opened here and closed in the finally block; every early
                // return after this point still passes through that block.
                _conn.Open();
                // Only the insert runs inside this transaction; the audit work below reuses the
                // open connection after the commit.
                using (MySqlTransaction transaction = _conn.BeginTransaction())
                {
                    checkupId = await _repo.InsertPeriodicHealthCheckup(checkup, transaction);
                    // A non-positive id is treated as a failed insert: the transaction is rolled
                    // back and the early return still passes through finally.
                    if (checkupId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to create periodic health checkup";
                        return response;
                    }

                    // From this point the row is permanent. An exception in the audit steps below
                    // sends the response to the catch block and reports Error, but does not remove
                    // the record.
                    transaction.Commit();

                    response.Status = ResponseStatus.Success;
                    response.Message = "Periodic health checkup created successfully";
                    // The Uid returned is the one generated before the insert, not one read back
                    // from the table.
                    response.Data = new { Id = checkupId, Uid = uid };

                    // Audit log - fetch after commit so joined site/user/process/healthCheckupType names are populated
                    var createdCheckup = await _repo.GetPeriodicHealthCheckupById(orgId, checkupId);
                    // CheckupDate is stored in UTC; the audit shows only the calendar day in the
                    // organisation's timezone, so a UTC value late in the day can appear as the
                    // next day.
                    string createLocalCheckupDate = createdCheckup.CheckupDate.HasValue
                        ? TimeConverter.LocalTime(createdCheckup.CheckupDate.Value, new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId)).ToString("dd-MMM-yyyy")
                        : null;
                    // The same module name string is used by every audit entry and by the CSV
                    // export's column preference lookup, so renaming it in one place changes only
                    // that place.
                    var auditModuleIdCreate = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Periodic Health Checkup");
                    // A create entry has no OldValue. The acting user is CreatedBy, and their
                    // display name is looked up on the same connection.
                    var logRequest = new LogGenericAuditRequest
                    {
                        ModuleId = auditModuleIdCreate,
                        EntityId = checkupId,
                        EntityTypeEnum = AuditLogEntityType.PeriodicHealthCheckup,
                        ChangeType = AuditLogChangeType.Created,
                        OldValue = null,
                        NewValue = new AuditLogPeriodicHealthCheckupDto
                        {
                            Uid = createdCheckup.Uid,
                            Site = createdCheckup.SiteName,
                            User = createdCheckup.UserName,
                            PeriodicHealthCheckupType = createdCheckup.HealthCheckupTypeName,
                            Department = createdCheckup.DepartmentName,
                            Process = createdCheckup.ProcessName,
                            CheckupDate = createLocalCheckupDate,
                            CheckupData = createdCheckup.CheckupData
                        },
                        UserId = checkup.CreatedBy,
                        OrganisationId = orgId,
                        ChangedByName = new UsersRepo(_conn).GetUserNameById(checkup.CreatedBy)
                    };
                    // The audit is awaited while the connection is still open inside the
                    // transaction's using block.
                    AuditLogHelper auditHelper = new AuditLogHelper();
                    await auditHelper.LogGenericAuditAsync(logRequest);
                }
            }
            catch (Exception ex)
            {
                // The catch replaces any partial message with a generic one and returns Error; the
                // real exception is only written to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreatePeriodicHealthCheckup");
                return response;
            }
            finally
            {
                // Early returns before Open leave the connection closed, so this check only acts
                // on paths that reached Open.
                if (_conn != null && _conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            // Reached after a successful create; a rollback inside the using block returns earlier
            // with Fail.
            return response;
        }

        /// <summary>
        /// Loads the stored record, merges the request over it, updates it in a transaction, then
        /// audits old against new values read back from the database.
        /// </summary>
        public async Task<BaseResponse> UpdatePeriodicHealthCheckup(int orgId, int checkupId, UpdatePeriodicHealthCheckupRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                // As in create, an unknown organisation returns Fail before any record lookup.
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // CheckupExists is checked first and the full record is loaded after it; either
                // one missing gives the same not-found message.
                bool exists = await _repo.CheckupExists(orgId, checkupId);
                // A false result stops the call before the full record is read.
                if (!exists)
                {
                    response.Message = "Periodic health checkup not found";
                    return response;
                }

                // This snapshot supplies the fallback values for every omitted field and later the
                // audit's OldValue, so it has to be read before the update.
                PeriodicHealthCheckupResponseDto existingCheckup = await _repo.GetPeriodicHealthCheckupById(orgId, checkupId);
                if (existingCheckup == null)
                {
                    response.Message = "Periodic health checkup not found";
                    return response;
                }

                // Without new CheckupData in the request the stored JSON is written back
                // unchanged; only supplied data is validated.
                string checkupDataJson = existingCheckup.CheckupData?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
                // Example: a request with CheckupData null and UserId 7 changes only the user, and
                // the stored JSON is written back after a compact re-serialisation.
                if (request.CheckupData != null)
                {
                    // Compact formatting is applied so the stored text matches the form produced
                    // on create.
                    checkupDataJson = request.CheckupData.ToString(Newtonsoft.Json.Formatting.None);
                    BaseResponse jsonValidation = JsonSanitizationHelper.ValidateJsonStructure(checkupDataJson);
                    if (jsonValidation.Status != ResponseStatus.Success)
                    {
                        return jsonValidation;
                    }
                }

                // Each field left null in the request keeps its stored value, so a caller cannot
                // clear a nullable field through this method.
                UserPeriodicHealthCheckupDbo checkup = new UserPeriodicHealthCheckupDbo
                {
                    Id = checkupId,
                    UserId = request.UserId ?? existingCheckup.UserId,
                    ProcessId = request.ProcessId ?? existingCheckup.ProcessId,
                    SiteId = request.SiteId ?? existingCheckup.SiteId,
                    DepartmentId = request.DepartmentId ?? existingCheckup.DepartmentId,
                    OrgId = orgId,
                    HealthCheckupType = request.HealthCheckupType ?? existingCheckup.HealthCheckupType,
                    CheckupData = checkupDataJson,
                    Status = (int)RecordStatus.Active,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    CheckupDate = request.CheckupDate ?? existingCheckup.CheckupDate
                };

                // Opened only after all checks and merging succeed, so validation failures never
                // open the connection.
                _conn.Open();
                using (MySqlTransaction transaction = _conn.BeginTransaction())
                {
                    // Runs the update inside the transaction; a false result is treated as failure
                    // and rolled back.
                    bool updated = await _repo.UpdatePeriodicHealthCheckup(checkup, transaction);
                    // A false result rolls back and returns Fail; the stored record keeps its
                    // earlier values.
                    if (!updated)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to update periodic health checkup";
                        return response;
                    }

                    // After commit, as in create, a later audit exception still reports Error even
                    // though the update is saved.
                    transaction.Commit();

                    response.Status = ResponseStatus.Success;
                    response.Message = "Periodic health checkup updated successfully";

                    // Audit log - fetch after commit so joined site/user/process/healthCheckupType names are populated
                    var updatedCheckup = await _repo.GetPeriodicHealthCheckupById(orgId, checkupId);
                    // The timezone id is fetched once so the old and new date strings are
                    // converted with the same zone.
                    string updateTimeZoneId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                    // Example: the same stored UTC value gives the same "dd-MMM-yyyy" text on both
                    // sides, so an unchanged date shows no difference in the audit.
                    string oldLocalCheckupDate = existingCheckup.CheckupDate.HasValue
                        ? TimeConverter.LocalTime(existingCheckup.CheckupDate.Value, updateTimeZoneId).ToString("dd-MMM-yyyy")
                        : null;
                    // The new date is read from the re-fetched row, so it reflects what was stored
                    // rather than what the request sent.
                    string newLocalCheckupDate = updatedCheckup.CheckupDate.HasValue
                        ? TimeConverter.LocalTime(updatedCheckup.CheckupDate.Value, updateTimeZoneId).ToString("dd-MMM-yyyy")
                        : null;
                    // The module id is looked up by name on every call.
                    var auditModuleIdUpdate = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Periodic Health Checkup");
                    // The old CheckupData falls back to an empty JObject while the new one is
                    // logged as read back, so a null stored value shows up as {} on the old side.
                    var logRequest = new LogGenericAuditRequest
                    {
                        ModuleId = auditModuleIdUpdate,
                        EntityId = checkupId,
                        EntityTypeEnum = AuditLogEntityType.PeriodicHealthCheckup,
                        ChangeType = AuditLogChangeType.Updated,
                        OldValue = new AuditLogPeriodicHealthCheckupDto
                        {
                            Uid = existingCheckup.Uid,
                            Site = existingCheckup.SiteName,
                            User = existingCheckup.UserName,
                            PeriodicHealthCheckupType = existingCheckup.HealthCheckupTypeName,
                            Department = existingCheckup.DepartmentName,
                            Process = existingCheckup.ProcessName,
                            CheckupDate = oldLocalCheckupDate,
                            CheckupData = existingCheckup.CheckupData ?? new Newtonsoft.Json.Linq.JObject()
                        },
                        NewValue = new AuditLogPeriodicHealthCheckupDto
                        {
                            Uid = updatedCheckup.Uid,
                            Site = updatedCheckup.SiteName,
                            User = updatedCheckup.UserName,
                            PeriodicHealthCheckupType = updatedCheckup.HealthCheckupTypeName,
                            Department = updatedCheckup.DepartmentName,
                            Process = updatedCheckup.ProcessName,
                            CheckupDate = newLocalCheckupDate,
                            CheckupData = updatedCheckup.CheckupData
                        },
                        UserId = checkup.ModifiedBy,
                        OrganisationId = orgId,
                        ChangedByName = new UsersRepo(_conn).GetUserNameById(checkup.ModifiedBy)
                    };
                    // Awaited before the using block ends, so the connection is still open during
                    // the audit write.
                    AuditLogHelper auditHelper = new AuditLogHelper();
                    await auditHelper.LogGenericAuditAsync(logRequest);
                }
            }
            catch (Exception ex)
            {
                // A generic message is returned; the exception detail only reaches the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdatePeriodicHealthCheckup");
                return response;
            }
            finally
            {
                // Closes the connection on success, rollback and exception paths alike.
                if (_conn != null && _conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            // Reached only after a successful update.
            return response;
        }

        /// <summary>
        /// No timezone conversion happens here, so the checkup returned carries dates as the
        /// repository gives them.
        /// </summary>
        public async Task<BaseResponse> GetPeriodicHealthCheckupById(int orgId, int checkupId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A null result means not found for this organisation and returns Fail, not Error.
                PeriodicHealthCheckupResponseDto checkup = await _repo.GetPeriodicHealthCheckupById(orgId, checkupId);
                if (checkup == null)
                {
                    response.Message = "Periodic health checkup not found";
                    return response;
                }

                // Data is the repository DTO itself, including its joined display names.
                response.Status = ResponseStatus.Success;
                response.Message = "Periodic health checkup retrieved successfully";
                response.Data = checkup;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetPeriodicHealthCheckupById");
            }

            return response;
        }

        /// <summary>
        /// Unlike the single-record read, there is no organisation existence check; the timezone
        /// lookup is the first database call.
        /// </summary>
        public async Task<BaseResponse> GetAllPeriodicHealthCheckups(int orgId, PeriodicHealthCheckupFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                // The timezone id is read without a fallback value, unlike the export paths.
                string timeZoneId = organisationRepo.GetTimeZoneByOrgId(orgId);
                // FindSystemTimeZoneById throws for a null or unknown id, which ends in the catch;
                // unlike the export paths there is no default timezone here.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                // Apply date filters (convert LocalDate to UtcDate)
                if (filter != null)
                {
                    // The filter's local dates are turned into UTC bounds before the query, so
                    // callers send dates in the organisation's own day.
                    Helpers.DateConversionHelper.ApplyDateFilters(filter, orgTimeZone);
                }

                // The repository call is synchronous; its result is returned as is, with dates
                // unconverted.
                var checkups = _repo.GetAllPeriodicHealthCheckups(orgId, filter);
                response.Status = ResponseStatus.Success;
                response.Message = "Periodic health checkups retrieved successfully";
                // Data holds the repository result object directly.
                response.Data = checkups;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllPeriodicHealthCheckups");
            }

            return response;
        }

        /// <summary>
        /// Creates the setup row and its site mappings in one transaction, then writes a history
        /// row and an audit entry after the commit.
        /// </summary>
        public async Task<BaseResponse> CreateHealthCheckupSetup(int orgId, HealthCheckupSetupRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so it keeps the inserted id for the history and audit calls
            // after the commit.
            int setupId = 0;
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A missing Config is stored as "{}", the same default the checkup create uses for
                // CheckupData.
                string configJson = request.Config?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
                BaseResponse jsonValidation = JsonSanitizationHelper.ValidateJsonStructure(configJson);
                if (jsonValidation.Status != ResponseStatus.Success)
                {
                    return jsonValidation;
                }

                //Validate Site existence
                if (request.SiteIds != null && request.SiteIds.Count == 1 && request.SiteIds[0] == -1)
                {
                }
                else if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // Reached only for a non-empty list that is not the single value -1. That
                    // single-value list skips this ownership check and is later inserted as a
                    // mapping unchanged.
                    var siteIds = organisationRepo.GetSiteIdsByOrgId(orgId);
                    // Each requested site must belong to the organisation; one foreign id rejects
                    // the whole request before anything is written.
                    var areSitesValid = request.SiteIds.All(siteId => siteIds.Contains(siteId));
                    // Example: organisation sites [1, 2, 3] with request [2, 9] fails on 9, and
                    // nothing is written.
                    if (!areSitesValid)
                    {
                        response.Message = "Invalid SiteIds, SiteIds do not belong to the given organization.";
                        return response;
                    }
                }

                // CreatedOn is UTC, and Status starts as Active.
                HealthCheckupSetupDbo setup = new HealthCheckupSetupDbo
                {
                    OrgId = orgId,
                    Name = request.Name,
                    Description = request.Description,
                    Config = configJson,
                    Status = (int)RecordStatus.Active,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow
                };

                // The connection is opened only after validation passes.
                _conn.Open();
                using (MySqlTransaction transaction = _conn.BeginTransaction())
                {
                    // Returns the new setup id; non-positive values count as failure below.
                    setupId = await _repo.InsertHealthCheckupSetup(setup, transaction);
                    // With no setup row there is nothing to map, so the transaction is rolled back
                    // before any mapping is attempted.
                    if (setupId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to create health checkup setup";
                        return response;
                    }

                    // The setup row and its site mappings are in one transaction, so a mapping
                    // failure rolls back the setup as well.
                    if (request.SiteIds != null && request.SiteIds.Any())
                    {
                        // One mapping object per requested id with no de-duplication, so a request
                        // repeating an id produces repeated mapping objects.
                        var mappings = request.SiteIds.Select(siteId => new HealthCheckupSetupSiteDbo
                        {
                            SetupId = setupId,
                            SiteId = siteId
                        }).ToList();

                        // The bulk mapping insert is a synchronous call inside the same
                        // transaction; a false result rolls back the setup row too.
                        bool isMappingInserted = _repo.InsertHealthCheckupSetupSiteMappings(mappings, transaction);
                        if (!isMappingInserted)
                        {
                            transaction.Rollback();
                            response.Message = "Failed to associate health checkup setup with sites.";
                            return response;
                        }
                    }

                    // Setup and mappings commit together; history and audit below run outside this
                    // transaction.
                    transaction.Commit();

                    response.Status = ResponseStatus.Success;
                    response.Message = "Health checkup setup created successfully";
                    response.Data = new { Id = setupId };
                    // The success message is stored as the history comment, so the history shows
                    // "Health checkup setup created successfully".
                    await InsertSetupHistoryAsync(setupId, response.Message);

                    // Audit log after commit
                    var auditModuleIdCreate = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Periodic Health Checkup");
                    // The NewValue is built from the request, not from the stored row, so a
                    // request without Config logs a null Config although "{}" was stored.
                    var logRequestCreate = new LogGenericAuditRequest
                    {
                        ModuleId = auditModuleIdCreate,
                        EntityId = setupId,
                        EntityTypeEnum = AuditLogEntityType.PeriodicHealthCheckupType,
                        ChangeType = AuditLogChangeType.Created,
                        OldValue = null,
                        NewValue = new AuditLogHealthCheckupSetupDto
                        {
                            Name = request.Name,
                            Description = request.Description,
                            Config = request.Config
                        },
                        UserId = setup.CreatedBy,
                        OrganisationId = orgId,
                        ChangedByName = new UsersRepo(_conn).GetUserNameById(setup.CreatedBy)
                    };
                    // A new helper instance is created for each audit write.
                    AuditLogHelper auditHelperCreate = new AuditLogHelper();
                    // An exception here reaches the catch after the commit and the history write,
                    // so both stay in place while the response reports Error.
                    await auditHelperCreate.LogGenericAuditAsync(logRequestCreate);
                }
            }
            catch (Exception ex)
            {
                // Returns Error with a generic message; the cause is only logged.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateHealthCheckupSetup");
                return response;
            }
            finally
            {
                // Closes the connection whichever path ended the try block.
                if (_conn != null && _conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            // Reached after a successful commit, with Data holding the new Id.
            return response;
        }

        /// <summary>
        /// Updates the setup row and reconciles its site mappings in one transaction, then writes
        /// history and an audit entry with the captured old values.
        /// </summary>
        public async Task<BaseResponse> UpdateHealthCheckupSetup(int orgId, int setupId, HealthCheckupSetupRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // An id from another organisation returns Fail here before any setup data is read.
                bool exists = await _repo.SetupExists(orgId, setupId);
                if (!exists)
                {
                    response.Message = "Health checkup setup not found for this organisation";
                    return response;
                }

                // Read before the update so the old name, description, config and site list can be
                // captured.
                var existingSetup = await _repo.GetHealthCheckupSetupById(orgId, setupId);
                if (existingSetup == null)
                {
                    response.Message = "Health checkup setup not found for this organisation";
                    return response;
                }
                // These captured values become the audit's OldValue, since the row is overwritten
                // below.
                string oldName = existingSetup.Name;
                string oldDescription = existingSetup.Description;
                Newtonsoft.Json.Linq.JObject oldConfig = existingSetup.Config;
                // This first read is replaced inside the transaction when SiteIds is supplied;
                // when SiteIds is null it is not used further.
                var existingSiteIds = (await _repo.GetSiteIdsBySetupId(setupId)).Select(s => s.SiteId).ToList();

                // The stored Config is re-serialised compactly and written back when the request
                // carries none.
                string configJson = existingSetup.Config?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
                // Only a supplied Config is validated; the stored one is reused without another
                // check.
                if (request.Config != null)
                {
                    configJson = request.Config.ToString(Newtonsoft.Json.Formatting.None);
                    BaseResponse jsonValidation = JsonSanitizationHelper.ValidateJsonStructure(configJson);
                    if (jsonValidation.Status != ResponseStatus.Success)
                    {
                        return jsonValidation;
                    }
                }

                //Validate Site existence
                if (request.SiteIds != null && request.SiteIds.Count == 1 && request.SiteIds[0] == -1)
                {
                }
                else if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // The same ownership check as in create, including the -1 exception above it.
                    var siteIds = organisationRepo.GetSiteIdsByOrgId(orgId);
                    // Example: organisation sites [4, 5] with request [5] passes, while request
                    // [5, 6] fails on 6.
                    var areSitesValid = request.SiteIds.All(siteId => siteIds.Contains(siteId));
                    if (!areSitesValid)
                    {
                        response.Message = "Invalid SiteIds, SiteIds do not belong to the given organization.";
                        return response;
                    }
                }


                // Unlike checkup updates, Name and Description are written from the request as
                // given, so omitting them stores null; only Config falls back to the stored value.
                HealthCheckupSetupDbo setup = new HealthCheckupSetupDbo
                {
                    Id = setupId,
                    OrgId = orgId,
                    Name = request.Name,
                    Description = request.Description,
                    Config = configJson,
                    Status = (int)RecordStatus.Active,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow
                };

                // Opened only after all validation succeeds.
                _conn.Open();
                using (MySqlTransaction transaction = _conn.BeginTransaction())
                {
                    // The setup row is updated first; mapping changes follow in the same
                    // transaction.
                    bool updated = await _repo.UpdateHealthCheckupSetup(setup, transaction);
                    // A false result rolls back before any mapping is touched.
                    if (!updated)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to update health checkup setup";
                        return response;
                    }

                    // A null SiteIds leaves mappings untouched, while an empty list removes them
                    // all; the two cases differ on purpose.
                    if (request.SiteIds != null)
                    {
                        // Mappings are read again inside the transaction so the diff uses the rows
                        // the removal and insert will act on.
                        existingSiteIds = (await _repo.GetSiteIdsBySetupId(setupId)).Select(s => s.SiteId).ToList();
                        // Used as sent; both Except calls below work on distinct values.
                        var newSiteIds = request.SiteIds;
                        // If siteIds is empty, delete all existing mappings
                        if (newSiteIds.Any())
                        {
                            // Only the difference is applied: removed sites are deleted in one
                            // call and new sites inserted one by one, so mappings that stay keep
                            // their rows.
                            var siteIdsToRemove = existingSiteIds.Except(newSiteIds).ToList();
                            // Example: stored [1, 2, 3] with request [2, 3, 4] removes [1] here
                            // and adds [4] below, and rows 2 and 3 are left as they are.
                            if (siteIdsToRemove.Any())
                            {
                                // One call removes all dropped sites.
                                bool isMappingDeleted = await _repo.RemoveSpecificHealthCheckupSetupSiteMappings(
                                    setupId,
                                    siteIdsToRemove,
                                    transaction
                                );
                                // A false result undoes the setup update as well, since both share
                                // the transaction.
                                if (!isMappingDeleted)
                                {
                                    transaction.Rollback();
                                    response.Message = "Failed to update setup-site mappings.";
                                    return response;
                                }
                            }

                            // Add new mappings
                            var siteIdsToAdd = newSiteIds.Except(existingSiteIds).ToList();
                            // Except also removes duplicates, so an id repeated in the request is
                            // inserted once.
                            foreach (var siteId in siteIdsToAdd)
                            {
                                // Each added site is a separate insert inside the same
                                // transaction.
                                bool isMappingInserted = await _repo.InsertHealthCheckupSetupSiteMapping(
                                    setupId,
                                    siteId,
                                    transaction
                                );
                                // A failure on any single insert rolls back the removals and the
                                // setup update as well.
                                if (!isMappingInserted)
                                {
                                    transaction.Rollback();
                                    response.Message = "Failed to update setup-site mappings.";
                                    return response;
                                }
                            }
                        }
                        else
                        {
                            // An empty request list with no stored mappings writes nothing and
                            // still commits the setup update.
                            if (existingSiteIds.Any())
                            {
                                // Passes the full stored list, so every mapping of the setup is
                                // removed in one call.
                                bool isMappingDeleted = await _repo.RemoveSpecificHealthCheckupSetupSiteMappings(setupId,
                                   existingSiteIds,
                                    transaction
                               );
                                // A false result rolls back the setup update together with the
                                // mapping removal.
                                if (!isMappingDeleted)
                                {
                                    transaction.Rollback();
                                    response.Message = "Failed to update setup-site mappings.";
                                    return response;
                                }
                            }
                        }

                    }

                    // The setup update and the mapping changes commit together.
                    transaction.Commit();

                    response.Status = ResponseStatus.Success;
                    response.Message = "Health checkup setup updated successfully";
                    // The history comment is the success message, the same pattern as on create.
                    await InsertSetupHistoryAsync(setupId, response.Message);

                    // Audit log after commit
                    var auditModuleIdUpdate = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Periodic Health Checkup");
                    // The audit records only name, description and config; site mapping changes do
                    // not appear in either value. The NewValue takes the request fields, so an
                    // omitted Config logs null although the stored config is kept.
                    var logRequestUpdate = new LogGenericAuditRequest
                    {
                        ModuleId = auditModuleIdUpdate,
                        EntityId = setupId,
                        EntityTypeEnum = AuditLogEntityType.PeriodicHealthCheckupType,
                        ChangeType = AuditLogChangeType.Updated,
                        OldValue = new AuditLogHealthCheckupSetupUpdateDto
                        {
                            Name = oldName,
                            Description = oldDescription,
                            Config = oldConfig
                        },
                        NewValue = new AuditLogHealthCheckupSetupUpdateDto
                        {
                            Name = request.Name,
                            Description = request.Description,
                            Config = request.Config
                        },
                        UserId = setup.ModifiedBy,
                        OrganisationId = orgId,
                        ChangedByName = new UsersRepo(_conn).GetUserNameById(setup.ModifiedBy)
                    };
                    // The helper is created fresh for this audit write.
                    AuditLogHelper auditHelperUpdate = new AuditLogHelper();
                    // Runs after commit and history, so an exception here returns Error with both
                    // already saved.
                    await auditHelperUpdate.LogGenericAuditAsync(logRequestUpdate);
                }
            }
            catch (Exception ex)
            {
                // Generic message; the exception itself is only logged.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateHealthCheckupSetup");
                return response;
            }
            finally
            {
                // Closes the connection on every path that opened it.
                if (_conn != null && _conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            // Reached after a successful update, with no Data set.
            return response;
        }

        /// <summary>
        /// Returns the setup with its SiteIds filled from the mapping table, which the by-org read
        /// does not do.
        /// </summary>
        public async Task<BaseResponse> GetHealthCheckupSetupById(int orgId, int setupId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A setup from another organisation comes back null and is reported as not found.
                var setup = await _repo.GetHealthCheckupSetupById(orgId, setupId);
                if (setup == null)
                {
                    response.Message = "Health checkup setup not found for this organisation";
                    return response;
                }

                // The mapping rows are read separately from the setup row.
                var siteMappings = await _repo.GetSiteIdsBySetupId(setupId);
                // A null mapping result becomes an empty list, so callers always receive a list,
                // never null.
                setup.SiteIds = siteMappings?.Select(s => s.SiteId).ToList() ?? new List<int>();

                // Data is the setup DTO with SiteIds attached.
                response.Status = ResponseStatus.Success;
                response.Message = "Health checkup setup retrieved successfully";
                response.Data = setup;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetHealthCheckupSetupById");
            }

            return response;
        }

        /// <summary>
        /// No organisation existence check is made here; the result is shaped by the user's
        /// accessible sites instead.
        /// </summary>
        public async Task<BaseResponse> GetAllHealthCheckupSetups(int orgId, HealthCheckupSetupFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is replaced so the site restriction below can always be set.
                filter = filter ?? new HealthCheckupSetupFilterDto();
                // Callers without SiteIds in the filter receive the setups of the sites
                // the current user can access; requested SiteIds are limited to those sites.
                var issueRepo = new IncidentsRepo(_conn);
                // Looked up for the current user on every call, whether or not the filter names
                // sites.
                var accessibleSiteIds = issueRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                // Example: accessible [1, 2] with no requested sites queries [1, 2]; a request of
                // [2, 5] queries [2]; a request of [5] queries an empty list.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = accessibleSiteIds;
                }
                else
                {
                    // Requested sites outside the user's accessible set are dropped silently; if
                    // none remain the list is empty rather than falling back to all accessible
                    // sites.
                    filter.SiteIds = filter.SiteIds.Where(siteId => accessibleSiteIds != null && accessibleSiteIds.Contains(siteId)).ToList();
                }

                // A synchronous repository call; its result is returned unchanged as Data.
                var result = _repo.GetAllHealthCheckupSetups(orgId, filter);
                response.Status = ResponseStatus.Success;
                response.Message = "Health checkup setups retrieved successfully";
                response.Data = result;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllHealthCheckupSetups");
            }

            return response;
        }

        /// <summary>
        /// Returns the single object the repository gives for the organisation, without attaching
        /// site ids as GetHealthCheckupSetupById does.
        /// </summary>
        public async Task<BaseResponse> GetHealthCheckupSetupByOrgId(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A null result is reported as not found with Fail.
                var setup = await _repo.GetHealthCheckupSetupByOrgId(orgId);
                if (setup == null)
                {
                    response.Message = "Health checkup setup not found for this organisation";
                    return response;
                }

                // Data is the repository DTO as returned.
                response.Status = ResponseStatus.Success;
                response.Message = "Health checkup setup retrieved successfully";
                response.Data = setup;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetHealthCheckupSetupByOrgId");
            }

            return response;
        }

        /// <summary>
        /// A null result covers both an unknown user and a user outside orgId; the two cannot be
        /// told apart from the response.
        /// </summary>
        public async Task<BaseResponse> GetPeriodicHealthUserDetailsById(int orgId, int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The same lookup feeds the details export header and each user entry of the bulk
                // export.
                var userDetails = await _repo.GetPeriodicHealthUserDetailsById(orgId, userId);
                if (userDetails == null)
                {
                    response.Message = "User not found or does not belong to this organization.";
                    return response;
                }

                // Data is the details object as returned, with no date conversion here.
                response.Status = ResponseStatus.Success;
                response.Message = "User details retrieved successfully.";
                response.Data = userDetails;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetPeriodicHealthUserDetailsById");
            }

            return response;
        }

        /// <summary>
        /// Builds a checkup UID from the organisation's configured attribute order and separator
        /// (default "/"), followed by a five-digit serial unique under that prefix.
        /// </summary>
        public async Task<string> GeneratePeriodicHealthCheckupUidAsync(int orgId, PeriodicHealthCheckupShortCodesDto shortCodes)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            // The preferences object is used without a null check, so a missing preference row
            // throws on PageFlags and fails the create.
            var org = await organisationRepo.GetOrganisationPreferences(orgId);

            // PageFlags is a JSON array of objects; the UID format is read from the first object
            // that has the PeriodicHealthCheckupUIDFormatOptions key, and a missing key or empty
            // attribute list throws, failing the create.
            var pageFlags = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(org.PageFlags);
            // A PageFlags value that deserialises to null ends up as a null flag here as well, and
            // throws below.
            var uidFormatFlag = pageFlags?
                .FirstOrDefault(p => p.ContainsKey("PeriodicHealthCheckupUIDFormatOptions"));
            if (uidFormatFlag == null)
            {
                throw new InvalidOperationException("PeriodicHealthCheckupUIDFormatOptions not found in PageFlags");
            }
            // A value that is not a JSON object becomes null through the cast, and the check below
            // then throws.
            var uidFormatOptions = uidFormatFlag["PeriodicHealthCheckupUIDFormatOptions"] as Newtonsoft.Json.Linq.JObject;
            var formatOptions = uidFormatOptions?.ToObject<PeriodicHealthCheckupUidFormatOptions>();

            if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid UID format options for periodic health checkup.");
            }

            // Example: with separator "-" the parts "ABC" and "PSS" join as "ABC-PSS".
            string separator = formatOptions.Separator ?? "/";
            // Only SiteShortCode and ProcessShortCode act on this list; naming other attributes
            // here has no effect.
            var optionalAttributes = formatOptions.OptionalAttributes ?? new List<string>();
            // Parts are added in the configured Attributes order, so that order is the segment
            // order of the UID.
            var parts = new List<string>();

            foreach (var attr in formatOptions.Attributes)
            {
                // An optional site or process code that is empty is skipped entirely, so the UID
                // loses that segment instead of getting two separators in a row; a required but
                // empty code is still added as an empty segment.
                if (optionalAttributes.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;
                if (optionalAttributes.Contains(attr) && attr == "ProcessShortCode" && string.IsNullOrEmpty(shortCodes.ProcessShortCode))
                    continue;

                switch (attr)
                {
                    // The serial is not added here; it is always appended last after the lookup
                    // below, wherever this attribute sits in the configured order.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        // Added even when empty, since the organisation code has no optional skip.
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "ProcessShortCode":
                        parts.Add(shortCodes.ProcessShortCode);
                        break;
                    case "CurrentYear":
                        // Last two digits of the UTC year, so a record created just after New Year
                        // in a timezone ahead of UTC can still carry the earlier year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "PHC_SSC":
                        // The attribute's name itself is written as a fixed literal segment.
                        parts.Add("PHC_SSC");
                        break;
                    // Any attribute name not listed here fails the whole UID generation, and with
                    // it the create call.
                    default:
                        throw new InvalidOperationException($"Unknown UID attribute: {attr}");
                }
            }

            // Example: attributes [OrganisationShortCode, ProcessShortCode, FiveDigitSerialNumber]
            // with codes "ABC" and "PSS" give the prefix "ABC/PSS".
            string basePrefix = string.Join(separator, parts);
            // The serial is computed from the UIDs already stored when this runs, so two creates
            // for the same prefix running at once can compute the same serial; nothing here
            // reserves it.
            var existingUids = await _repo.GetExistingPeriodicHealthCheckupUids(orgId, basePrefix);
            // Collects only suffixes that parse as numbers; "ABC/PSS/00007" contributes 7.
            var serialNumbers = new List<int>();
            foreach (var uid in existingUids)
            {
                // Only UIDs that continue the prefix with the separator count, so a prefix that is
                // itself the start of a longer prefix does not pull in that prefix's serials;
                // suffixes that do not parse as int, for example ones with extra separators, are
                // ignored.
                if (uid.StartsWith(basePrefix + separator))
                {
                    var suffix = uid.Substring((basePrefix + separator).Length);
                    if (int.TryParse(suffix, out int serial))
                    {
                        serialNumbers.Add(serial);
                    }
                }
            }

            // SerialNumberMin is a string. Example: "100" makes the first UID under a new prefix
            // end in "00100"; null or non-numeric text falls back to 1.
            if (!int.TryParse(formatOptions.SerialNumberMin, out int minSerial))
            {
                minSerial = 1;
            }

            // New serial is one past the highest existing numeric suffix under the same prefix, so
            // gaps left by deleted records are never reused. Example: existing "ABC/24/00007" and
            // "ABC/24/00012" with separator "/" give 13, written "00013". With no match the
            // configured SerialNumberMin is used, or 1 when it does not parse.
            int serialNumber = serialNumbers.Any() ? serialNumbers.Max() + 1 : minSerial;
            // "D5" pads to at least five digits but does not truncate, so serial 123456 is written
            // in full and the UID grows by one character.
            parts.Add(serialNumber.ToString("D5"));
            // Example: prefix parts "ABC" and "PSS" with serial 13 give "ABC/PSS/00013".
            string newUid = string.Join(separator, parts);

            return newUid;
        }

        /// <summary>
        /// No organisation lookup is made; CheckupExists scoped by orgId is the only check before
        /// the delete.
        /// </summary>
        public async Task<BaseResponse> DeletePeriodicHealthCheckup(int orgId, int checkupId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A record outside orgId is reported as not found and the connection is never
                // opened.
                var exists = await _repo.CheckupExists(orgId, checkupId);
                if (!exists)
                {
                    response.Message = "Periodic health checkup not found";
                    return response;
                }

                // Opened only after the existence check passes.
                _conn.Open();
                using (var transaction = _conn.BeginTransaction())
                {
                    // Delete is called with the current user id, and both existence and delete are
                    // scoped by orgId.
                    var deleted = await _repo.DeletePeriodicHealthCheckup(checkupId, orgId, _currentUserDetails.CurentUserId, transaction);
                    // A false result rolls back and returns Fail.
                    if (!deleted)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to delete periodic health checkup";
                        return response;
                    }
                    // No history or audit entry is written for a checkup delete.
                    transaction.Commit();
                }

                // Success is set after the using block, so it is reached only after the commit.
                response.Status = ResponseStatus.Success;
                response.Message = "Periodic health checkup deleted successfully";
            }
            catch (Exception ex)
            {
                // Errors here are logged directly and Status stays Fail; the finally block below
                // closes the connection.
                _logger.Error(ex, "Error deleting periodic health checkup");
                // Status stays Fail on an exception, so callers cannot tell an error from a
                // not-found by status alone.
                response.Message = "An unexpected error occurred while processing the request.";
            }
            finally
            {
                if (_conn != null && _conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Only the repository delete runs in the transaction; no history or audit entry is
        /// written, unlike setup create and update.
        /// </summary>
        public async Task<BaseResponse> DeleteHealthCheckupSetup(int orgId, int setupId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A setup from another organisation is reported as not found before the connection
                // opens.
                var exists = await _repo.SetupExists(orgId, setupId);
                if (!exists)
                {
                    response.Message = "Health checkup setup not found for this organisation";
                    return response;
                }

                _conn.Open();
                using (var transaction = _conn.BeginTransaction())
                {
                    // The current user id and orgId go to the repository together with the
                    // transaction.
                    var deleted = await _repo.DeleteHealthCheckupSetup(setupId, orgId, _currentUserDetails.CurentUserId, transaction);
                    if (!deleted)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to delete health checkup setup";
                        return response;
                    }
                    transaction.Commit();
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Health checkup setup deleted successfully";
            }
            catch (Exception ex)
            {
                // Logged directly, with Status left as Fail.
                _logger.Error(ex, "Error deleting health checkup setup");
                response.Message = "An unexpected error occurred while processing the request.";
            }
            finally
            {
                if (_conn != null && _conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Builds up to three upper-case initials from space-separated words, padding with the last
        /// initial to reach three. Example: "Quality" gives "QQQ", "Paint Shop" gives "PSS", "A B C
        /// D" gives "ABC"; blank input gives an empty string, which lets an optional process
        /// segment be skipped.
        /// </summary>
        private static string GenerateShortCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            // Only spaces split words, so "Paint-Shop" counts as one word and gives "PPP".
            var words = name.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var shortCode = new System.Text.StringBuilder();

            // Words after the third are ignored.
            for (var i = 0; i < Math.Min(3, words.Length); i++)
            {
                // The first character is taken as is apart from upper-casing, so "2nd Line" gives
                // "2LL".
                shortCode.Append(char.ToUpperInvariant(words[i][0]));
            }

            // The Length > 0 check stops the loop on an empty builder, which would otherwise index
            // position -1.
            while (shortCode.Length < 3 && shortCode.Length > 0)
            {
                // Repeats the last initial; "Paint Shop" has "PS" and becomes "PSS".
                shortCode.Append(shortCode[shortCode.Length - 1]);
            }

            return shortCode.ToString();
        }

        /// <summary>
        /// The userId is not checked against the organisation here; the details export looks the
        /// user up later and fails if missing.
        /// </summary>
        public async Task<BaseResponse> ExportPeriodicHealthCheckupDetailsByUserId(int orgId, int userId)
        {
            // Details export is limited to exactly one user, so the wrapper builds that filter
            // itself.
            var filter = new PeriodicHealthCheckupFilterDto { UserIds = new List<int> { userId } };
            // All validation and error handling happen in the called method.
            return await ExportPeriodicHealthCheckupDetails(orgId, filter);
        }

        /// <summary>
        /// Builds one workbook for a single user whose columns are that user's checkups, saves it,
        /// uploads it and returns the relative path.
        /// </summary>
        public async Task<BaseResponse> ExportPeriodicHealthCheckupDetails(int orgId, PeriodicHealthCheckupFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Item1 carries an error response to return as is; Item2 is the normalised filter
                // with paging switched off.
                var validation = await ValidatePeriodicHealthCheckupDetailsExportRequest(orgId, filter);
                if (validation.Item1 != null)
                {
                    return validation.Item1;
                }

                // From here the filter is the validated one, with exactly one entry in UserIds.
                filter = validation.Item2;

                var organisationRepo = new OrganisationRepo(_conn);
                // Organisations without a stored timezone fall back to India Standard Time for
                // filter conversion and displayed dates.
                string timeZoneId = organisationRepo.GetTimeZoneByOrgId(orgId) ?? "India Standard Time";
                // An unknown timezone id throws here, and its message is returned to the caller by
                // the catch.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                // Date bounds are moved to UTC before the query; the records are moved back to
                // local time after it.
                Helpers.DateConversionHelper.ApplyDateFilters(filter, orgTimeZone);

                // A synchronous repository call specific to the details export.
                var data = _repo.GetPeriodicHealthCheckupsForDetailsExport(orgId, filter);
                // No records gives Fail with a message, and no file is written.
                if (data == null || data.Data == null || !data.Data.Any())
                {
                    response.Message = "No Periodic Health Checkup records found.";
                    return response;
                }

                // Columns are ordered by checkup date, using creation time when the date is
                // missing, with Id as the final tie-break so the order is stable.
                var orderedCheckups = data.Data
                    .OrderBy(c => c.CheckupDate ?? c.CreatedOn)
                    .ThenBy(c => c.CreatedOn)
                    .ThenBy(c => c.Id)
                    .ToList();

                // Convert dates to org timezone
                ConvertPeriodicHealthCheckupDateTimeToLocalFormat(orderedCheckups, orgTimeZone);

                // Safe to take the first entry, since validation allowed exactly one user.
                int selectedUserId = filter.UserIds.First();
                // Looked up after the records, so an unknown user is reported only once records
                // were found.
                var userDetails = await _repo.GetPeriodicHealthUserDetailsById(orgId, selectedUserId);
                if (userDetails == null)
                {
                    response.Message = "User not found or does not belong to this organization.";
                    return response;
                }

                // DateOfJoining is treated as UTC and moved to the organisation's zone for
                // display.
                if (userDetails.DateOfJoining.HasValue)
                {
                    userDetails.DateOfJoining = TimeZoneInfo.ConvertTimeFromUtc(userDetails.DateOfJoining.Value, orgTimeZone);
                }

                // Header fields and the parameter layout come from the earliest checkup only;
                // later checkups of another type are still shown under these parameters.
                var firstCheckup = orderedCheckups.First();
                // Fetch setup config to detect TABLE parameters in config
                Newtonsoft.Json.Linq.JObject setupConfig = null;
                // The checkup's HealthCheckupType value is passed as the setup id for this lookup.
                if (firstCheckup.HealthCheckupType.HasValue)
                {
                    var setup = await _repo.GetHealthCheckupSetupById(orgId, firstCheckup.HealthCheckupType.Value);
                    // A missing setup leaves the config null, and parameters then come from the
                    // checkup data alone.
                    setupConfig = setup?.Config;
                }

                // Parameters come from the setup config when it has any, topped up with keys that
                // appear only in the data; without config they come from the data alone.
                List<PeriodicHealthCheckupParameterDefinition> parameters = PeriodicHealthCheckupExcelHelper.ExtractParametersFromConfig(setupConfig);
                // An empty result from the config, including a null config, falls back to the
                // first checkup's data.
                if (!parameters.Any())
                {
                    parameters = PeriodicHealthCheckupExcelHelper.ExtractParametersFromCheckupData(firstCheckup.CheckupData);
                }
                else
                {
                    // Ensure any parameters in checkup data but not in config are included
                    PeriodicHealthCheckupExcelHelper.EnrichParametersFromCheckupData(parameters, firstCheckup.CheckupData);
                }

                // The workbook is built fully in memory before any folder or file work.
                byte[] fileContent = PeriodicHealthCheckupExcelHelper.ExportDetailsWorkbook(new PeriodicHealthCheckupDetailsExportContext
                {
                    SiteName = firstCheckup.SiteName,
                    UserName = firstCheckup.UserName,
                    HealthCheckupTypeName = firstCheckup.HealthCheckupTypeName,
                    UserDetails = userDetails,
                    Parameters = parameters,
                    CheckupColumns = orderedCheckups
                });

                // The module-specific folder setting wins; the general exports folder is the
                // fallback, and with neither the export throws.
                var relativeFolderPath = ConfigurationManager.AppSettings["PHC_EXPORT_FOLDER"];
                // A blank module setting counts as missing, the same as an absent key.
                if (string.IsNullOrWhiteSpace(relativeFolderPath))
                {
                    relativeFolderPath = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                }
                if (string.IsNullOrWhiteSpace(relativeFolderPath))
                {
                    throw new ConfigurationErrorsException("Export folder path is not configured.");
                }

                // If this setting is missing, ToString(null) uses the general format, and its '/'
                // and ':' separators are replaced by the sanitising step below.
                var dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, orgTimeZone);
                // Invalid file-name characters and spaces in "name_userId_timestamp" become
                // underscores so a user name cannot break the path.
                var safeUserName = new string(string.Format("{0}_{1}_{2}", userDetails.Name, selectedUserId, now.ToString(dateFormat))
                    .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c)
                    .ToArray());

                // The relative path serves both as the upload key argument and as the FilePath
                // returned to the caller.
                var relativePath = Path.Combine(relativeFolderPath, safeUserName + ".xlsx");
                // HttpContext.Current is required here, so this export only works inside a web
                // request thread.
                string serverPath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                // The folder is created on demand under the mapped application root.
                var directoryPath = Path.GetDirectoryName(serverPath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // WriteAllBytes replaces an existing file, so two exports for the same user that
                // produce the same timestamp text share one file.
                System.IO.File.WriteAllBytes(serverPath, fileContent);
                // The local copy stays on the server after the upload.
                AttachmentsHelper.UploadFileToS3(serverPath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Message = "Periodic health checkup details exported successfully.";
                // The file path goes back inside ExportResponse; the caller receives no file
                // bytes.
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
            }
            catch (Exception ex)
            {
                // Logged first, then the exception message becomes the response message.
                LogError(ex, null, "ExportPeriodicHealthCheckupDetails");
                response.Status = ResponseStatus.Error;
                // Unlike the CRUD methods, the exception text itself is returned to the caller.
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Changes the records in place and treats each stored value as UTC, so it has to run
        /// exactly once per list; a second pass would shift the times again.
        /// </summary>
        private void ConvertPeriodicHealthCheckupDateTimeToLocalFormat(List<PeriodicHealthCheckupResponseDto> records, TimeZoneInfo orgTimeZone)
        {
            foreach (var record in records)
            {
                if (record.CheckupDate.HasValue)
                {
                    // Example: with India Standard Time, a stored UTC hour of 20:00 becomes 01:30
                    // on the next day.
                    record.CheckupDate = TimeZoneInfo.ConvertTimeFromUtc(record.CheckupDate.Value, orgTimeZone);
                }
                // CreatedOn is converted as well, since it is the value shown in the CSV Date
                // column.
                record.CreatedOn = TimeZoneInfo.ConvertTimeFromUtc(record.CreatedOn, orgTimeZone);
            }
        }

        /// <summary>
        /// Builds the full six-column table used when the organisation exports all columns by
        /// default.
        /// </summary>
        private static DataTable ConvertPeriodicHealthCheckupToDataTable(List<PeriodicHealthCheckupResponseDto> records)
        {
            DataTable dt = new DataTable();
            // This display format is a different setting from EXPORTED_FILE_DATE_FORMAT, which
            // names the file.
            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            // Headers are added before any row is created, since NewRow takes its schema from the
            // table.
            AddAllPeriodicHealthCheckupColumns(dt);
            foreach (var record in records)
            {
                var row = dt.NewRow();
                // Each record fills the same six cells.
                PopulateAllPeriodicHealthCheckupColumns(row, record, dateFormat);
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// Builds only the columns named in the filter's Column list.
        /// </summary>
        private DataTable ConvertPeriodicHealthCheckupToDataTableWithCustomColumns(List<PeriodicHealthCheckupResponseDto> records, PeriodicHealthCheckupFilterDto exportFilter)
        {
            DataTable dt = new DataTable();
            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            // A null Column list adds no headers, and the rows then carry no cells.
            AddSelectedPeriodicHealthCheckupColumns(dt, exportFilter.Column);
            foreach (var record in records)
            {
                var row = dt.NewRow();
                PopulateSelectedPeriodicHealthCheckupColumns(row, record, exportFilter.Column, dateFormat);
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// The header texts here are the keys that the populate methods write to.
        /// </summary>
        private static void AddAllPeriodicHealthCheckupColumns(DataTable dt)
        {
            dt.Columns.Add("UID");
            dt.Columns.Add("User");
            dt.Columns.Add("Date");
            dt.Columns.Add("Site");
            dt.Columns.Add("Department");
            dt.Columns.Add("Process");
        }

        /// <summary>
        /// The Date column comes from CreatedOn, not from CheckupDate.
        /// </summary>
        private static void PopulateAllPeriodicHealthCheckupColumns(DataRow row, PeriodicHealthCheckupResponseDto record, string dateFormat)
        {
            row["UID"] = record.Uid ?? string.Empty;
            row["User"] = record.UserName ?? string.Empty;
            // Uses this class's FormatDateTime, which adds a time part when the format lacks
            // hours.
            row["Date"] = FormatDateTime(record.CreatedOn, dateFormat);
            row["Site"] = record.SiteName ?? string.Empty;
            row["Department"] = record.DepartmentName ?? string.Empty;
            row["Process"] = record.ProcessName ?? string.Empty;
        }

        /// <summary>
        /// Request names map to headers: "Uid" to "UID", "UserName" to "User", "CreatedOn" to
        /// "Date" and so on. Unknown names are ignored, and the column order is fixed here whatever
        /// order the request uses.
        /// </summary>
        private static void AddSelectedPeriodicHealthCheckupColumns(DataTable dt, List<string> columns)
        {
            // A null list leaves the table with no columns.
            if (columns == null) return;
            if (columns.Contains("Uid")) dt.Columns.Add("UID");
            if (columns.Contains("UserName")) dt.Columns.Add("User");
            if (columns.Contains("CreatedOn")) dt.Columns.Add("Date");
            if (columns.Contains("SiteName")) dt.Columns.Add("Site");
            if (columns.Contains("DepartmentName")) dt.Columns.Add("Department");
            if (columns.Contains("ProcessName")) dt.Columns.Add("Process");
        }

        /// <summary>
        /// Writes only the cells whose columns were added by the matching method above, using the
        /// same name checks.
        /// </summary>
        private static void PopulateSelectedPeriodicHealthCheckupColumns(DataRow row, PeriodicHealthCheckupResponseDto record, List<string> columns, string dateFormat)
        {
            if (columns == null) return;
            // A null Uid is written as an empty cell.
            if (columns.Contains("Uid")) row["UID"] = record.Uid ?? string.Empty;
            if (columns.Contains("UserName")) row["User"] = record.UserName ?? string.Empty;
            // The date is written as a ="..." formula so spreadsheet apps show the text as given
            // instead of re-parsing it as a date; the full-column export writes the plain string.
            if (columns.Contains("CreatedOn")) row["Date"] = $"=\"{Utils.FormatDateTime(record.CreatedOn, dateFormat)}\"";
            if (columns.Contains("SiteName")) row["Site"] = record.SiteName ?? string.Empty;
            if (columns.Contains("DepartmentName")) row["Department"] = record.DepartmentName ?? string.Empty;
            if (columns.Contains("ProcessName")) row["Process"] = record.ProcessName ?? string.Empty;
        }

        /// <summary>
        /// A format with no hour pattern gets a 12-hour time appended. Example: "dd-MM-yyyy"
        /// becomes "dd-MM-yyyy hh:mm:ss tt"; a null format throws at Contains.
        /// </summary>
        private static string FormatDateTime(DateTime? date, string format)
        {
            // A null date gives an empty string before the format is touched.
            if (!date.HasValue) return string.Empty;
            string timeFormat = format;
            // Example: "dd-MM-yyyy HH:mm" already has an hour pattern and is used unchanged.
            if (!format.Contains("HH") && !format.Contains("hh"))
                timeFormat = format + " hh:mm:ss tt";
            return date.Value.ToString(timeFormat);
        }

        /// <summary>
        /// Item1 is null when the request passes; Item2 is then a non-null filter, since a null
        /// filter is replaced with an empty one.
        /// </summary>
        private async Task<Tuple<BaseResponse, PeriodicHealthCheckupFilterDto>> ValidatePeriodicHealthCheckupRequest(int orgId, PeriodicHealthCheckupFilterDto filter)
        {
            // Replacing null here lets the callers set paging and date fields without their own
            // null checks.
            if (filter == null)
            {
                filter = new PeriodicHealthCheckupFilterDto();
            }

            var organisationRepo = new OrganisationRepo(_conn);
            OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
            if (organisation == null)
            {
                // On failure the filter slot is null, so callers must check Item1 before using
                // Item2.
                return new Tuple<BaseResponse, PeriodicHealthCheckupFilterDto>(new BaseResponse(ResponseStatus.Fail)
                {
                    Message = "No Organisation found for given orgId"
                }, null);
            }

            // A passing result returns the filter object itself, not a copy.
            return new Tuple<BaseResponse, PeriodicHealthCheckupFilterDto>(null, filter);
        }

        /// <summary>
        /// Adds the details-export rules on top of the basic check: paging off and exactly one
        /// user.
        /// </summary>
        private async Task<Tuple<BaseResponse, PeriodicHealthCheckupFilterDto>> ValidatePeriodicHealthCheckupDetailsExportRequest(int orgId, PeriodicHealthCheckupFilterDto filter)
        {
            // A failed organisation check is passed through unchanged.
            var validation = await ValidatePeriodicHealthCheckupRequest(orgId, filter);
            if (validation.Item1 != null)
            {
                return validation;
            }

            filter = validation.Item2;
            // Paging is switched off so the export covers every matching record instead of one
            // page.
            filter.IsListPage = false;
            filter.PageNumber = 0;
            filter.PageLimit = 0;

            // Example: UserIds null or [] fails here, while [5, 8] fails at the count check below.
            if (filter.UserIds == null || !filter.UserIds.Any())
            {
                return new Tuple<BaseResponse, PeriodicHealthCheckupFilterDto>(new BaseResponse(ResponseStatus.Fail)
                {
                    Message = "User filter is required for details export."
                }, null);
            }

            // Exactly one user is required because the workbook is built around one person's
            // details.
            if (filter.UserIds.Count != 1)
            {
                return new Tuple<BaseResponse, PeriodicHealthCheckupFilterDto>(new BaseResponse(ResponseStatus.Fail)
                {
                    Message = "Exactly one user must be selected for details export."
                }, null);
            }

            return new Tuple<BaseResponse, PeriodicHealthCheckupFilterDto>(null, filter);
        }

        /// <summary>
        /// Writes the filtered list as a CSV file, with either all columns or the selected ones,
        /// uploads it and returns the relative path.
        /// </summary>
        public async Task<BaseResponse> ExportPeriodicHealthCheckup(int orgId, PeriodicHealthCheckupFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Null filters are replaced during validation, so the filter used below is never
                // null.
                var validation = await ValidatePeriodicHealthCheckupRequest(orgId, filter);
                if (validation.Item1 != null)
                {
                    return validation.Item1;
                }

                filter = validation.Item2;

                var organisationRepo = new OrganisationRepo(_conn);
                // The same timezone fallback as the details export.
                string timeZoneId = organisationRepo.GetTimeZoneByOrgId(orgId) ?? "India Standard Time";
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                // Apply date filters (convert LocalDate to UtcDate)
                if (filter != null)
                {
                    // Local date bounds become UTC before the query.
                    Helpers.DateConversionHelper.ApplyDateFilters(filter, orgTimeZone);
                }

                // This reuses the list-page query, so any paging values in the request filter
                // still apply.
                var data = _repo.GetAllPeriodicHealthCheckups(orgId, filter);

                // An empty result returns Fail without creating the folder or writing a file.
                if (data == null || data.Data == null || !data.Data.Any())
                {
                    response.Message = "No Periodic Health Checkup records found.";
                    return response;
                }

                // Convert dates to org timezone
                ConvertPeriodicHealthCheckupDateTimeToLocalFormat(data.Data, orgTimeZone);

                var relativeFolderPath = ConfigurationManager.AppSettings["PHC_EXPORT_FOLDER"];
                if (string.IsNullOrWhiteSpace(relativeFolderPath))
                {
                    relativeFolderPath = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                }
                if (string.IsNullOrWhiteSpace(relativeFolderPath))
                {
                    throw new ConfigurationErrorsException("Export folder path is not configured.");
                }
                var dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, orgTimeZone);
                // Example: a format of "yyyyMMdd" gives a name like "PeriodicHealthCheckup_"
                // followed by the eight-digit local date.
                var reportDownloadFileName = $"{"PeriodicHealthCheckup" + "_"}{now.ToString(dateFormat)}";
                var relativePath = Path.Combine(relativeFolderPath, (reportDownloadFileName + ".csv"));
                // As in the details export, this depends on HttpContext.Current.
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));

                // Ensure the directory exists
                var directoryPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                DataTable dt = null;
                // Preferences are read again here to decide the column set.
                var organisationPreference = await organisationRepo.GetOrganisationPreferences(orgId);
                // The module id selects this module's entry inside the organisation preferences.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Periodic Health Checkup");
                // The organisation preference chooses between every column and only those named in
                // filter.Column; with a null column list the CSV has no columns.
                if (Helpers.Utils.GetExportAllColumnsByDefaultFlag(organisationPreference, moduleId))
                {
                    // Every column is written, regardless of any Column list in the filter.
                    dt = ConvertPeriodicHealthCheckupToDataTable(data.Data);
                }
                else
                {
                    dt = ConvertPeriodicHealthCheckupToDataTableWithCustomColumns(data.Data, filter);
                }

                // The CSV is written to the mapped local path before the upload.
                ExcelHelper.WriteDataToCSV(dt, filePath);
                // The relative path is also what the caller gets back.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                // No Message is set on success here, unlike the details export.
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse()
                    {
                        FilePath = relativePath
                    }
                };
            }
            catch (Exception ex)
            {
                // The exception message itself is returned, as in the details export.
                LogError(ex, null, "ExportPeriodicHealthCheckup");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }
            return response;
        }



        /// <summary>The setup's history entry (read by GET HealthCheckupSetup/{id}/History) for its create and update.</summary>
        private Task InsertSetupHistoryAsync(int setupId, string comments)
        {
            // Returns the repository task without awaiting it, so the caller's await observes any
            // failure of the history insert.
            return _repo.InsertHealthCheckupHistory(new PeriodicHealthCheckupHistoryDto
            {
                EntityId = setupId, EntityType = HealthCheckupEntityType.HealthCheckupSetup, Comments = comments,
                CreatedOn = DateTime.UtcNow, CommentedBy = _currentUserDetails.CurentUserId, Status = RecordStatus.Active
            });
        }

        /// <summary>
        /// The setupId argument is checked as a setup or as a checkup id depending on entityType,
        /// and the history is then read for that id and type.
        /// </summary>
        public async Task<BaseResponse> GetHealthCheckupSetupHistory(int orgId, int setupId, HealthCheckupEntityType entityType)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The id must belong to orgId: a setup for the setup entity type, a checkup for
                // the other type, before the history is read for it.
                if (entityType == HealthCheckupEntityType.HealthCheckupSetup)
                {
                    bool exists = await _repo.SetupExists(orgId, setupId);
                    if (!exists)
                    {
                        response.Message = "Health checkup setup not found for this organisation";
                        return response;
                    }
                }
                else if (!await _repo.CheckupExists(orgId, setupId))
                {
                    response.Message = "Periodic health checkup not found";
                    return response;
                }

                // The result is used without a null check, so a null result throws and is returned
                // as Error.
                HealthCheckupHistoryResultDto result = await _repo.GetHealthCheckupHistoryByEntityIdAndType(setupId, entityType);

                response.Status = ResponseStatus.Success;
                // The id is always returned under the name SetupId, even when it is a checkup id.
                response.Data = new { SetupId = setupId, History = new { RecordCount = result.RecordCount, Data = result.HistoryList } };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetHealthCheckupSetupHistory");
                // The exception message is passed back to the caller.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Builds one workbook holding the filtered list plus a details section per distinct user,
        /// zips it, uploads the zip and returns its relative path.
        /// </summary>
        public async Task<BaseResponse> ExportPmcBulkMultiSheetAsync(int orgId, PeriodicHealthCheckupFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                // The same timezone fallback as the other exports.
                string timeZoneId = organisationRepo.GetTimeZoneByOrgId(orgId) ?? "India Standard Time";
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                // Unlike the other list paths, filter is used without a null check and throws on
                // null.
                Helpers.DateConversionHelper.ApplyDateFilters(filter, orgTimeZone);

                // Paging fields in the request filter are left as sent, so the list sheet follows
                // them; the per-user queries below set PageNumber and PageLimit to 0.
                var listResult = _repo.GetAllPeriodicHealthCheckups(orgId, filter);
                if (listResult == null || listResult.Data == null || !listResult.Data.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                // List records are moved to local time once here; the per-user results are
                // converted separately below.
                ConvertPeriodicHealthCheckupDateTimeToLocalFormat(listResult.Data, orgTimeZone);

                // Derive distinct user IDs preserving order of first appearance in list page
                var distinctUserIds = listResult.Data.Select(c => c.UserId).Distinct().ToList();

                // Build per-user entries for details sheets
                var userEntries = new List<PeriodicHealthCheckupUserEntry>();
                // Each distinct user costs two repository calls, one for checkups and one for
                // details.
                foreach (var userId in distinctUserIds)
                {
                    // Per-user queries keep only the site filter from the request; date and other
                    // filters are not applied, so details sheets may hold checkups outside the
                    // listed range.
                    var userFilter = new PeriodicHealthCheckupFilterDto
                    {
                        UserIds = new List<int> { userId },
                        SiteIds = filter.SiteIds,
                        PageNumber = 0,
                        PageLimit = 0
                    };
                    // Each user's checkups come from a fresh query, so a checkup can appear both
                    // in the list and in that user's section.
                    var userResult = _repo.GetAllPeriodicHealthCheckups(orgId, userFilter);
                    if (userResult?.Data != null && userResult.Data.Any())
                    {
                        ConvertPeriodicHealthCheckupDateTimeToLocalFormat(userResult.Data, orgTimeZone);
                    }

                    // A null details result is stored as is; the entry is still added with its
                    // checkups.
                    var userDetails = await _repo.GetPeriodicHealthUserDetailsById(orgId, userId);
                    userEntries.Add(new PeriodicHealthCheckupUserEntry
                    {
                        UserDetails = userDetails,
                        Checkups = userResult?.Data ?? new List<PeriodicHealthCheckupResponseDto>()
                    });
                }

                // Get setup config for TABLE param detection
                var healthCheckupSetupResponseDto = await _repo.GetHealthCheckupSetupByOrgId(orgId);
                // A null setup gives a null config to the workbook builder.
                HealthCheckupSetupResponseDto setup = healthCheckupSetupResponseDto;

                // The workbook bytes are produced in memory before any file is written.
                byte[] fileBytes = PeriodicHealthCheckupExcelHelper.ExportPmcBulkMultiSheet(new PeriodicHealthCheckupMultiSheetExportContext
                {
                    ListPageCheckups = listResult.Data,
                    UserEntries = userEntries,
                    SetupConfig = setup?.Config
                });

                var relativeFolderPath = ConfigurationManager.AppSettings["PHC_EXPORT_FOLDER"];
                if (string.IsNullOrWhiteSpace(relativeFolderPath))
                {
                    relativeFolderPath = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                }
                if (string.IsNullOrWhiteSpace(relativeFolderPath))
                {
                    throw new ConfigurationErrorsException("Export folder path is not configured.");
                }

                // The organisation name only shapes the file name.
                var orgName = organisationRepo.GetOrganisationName(orgId);
                // Example: "North Unit 2" becomes "North_Unit_2", and a blank name becomes
                // "Organisation".
                var safeOrgName = string.IsNullOrWhiteSpace(orgName) ? "Organisation" : System.Text.RegularExpressions.Regex.Replace(orgName, @"[^a-zA-Z0-9]", "_");
                // A short random GUID piece keeps two exports on the same day from overwriting
                // each other's file.
                var requestTimestamp = Guid.NewGuid().ToString().Substring(0, 8);
                // The date here is UTC in yyyy-MM-dd form, unlike the organisation-local
                // timestamps in the other export names.
                var zipBaseName = $"telmevo-pmc-bulk-export_{safeOrgName}_{DateTime.UtcNow:yyyy-MM-dd}_{requestTimestamp}";
                // The workbook entry inside the zip shares the zip's base name.
                var xlsxEntryName = zipBaseName + ".xlsx";
                var zipFileName = zipBaseName + ".zip";
                var relativePath = Path.Combine(relativeFolderPath, zipFileName);
                string serverPath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));

                var directoryPath = Path.GetDirectoryName(serverPath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // The zip is completed and the file closed before upload, since the archive is
                // only finalised when disposed.
                using (var outputStream = new FileStream(serverPath, FileMode.Create))
                using (var zipArchive = new System.IO.Compression.ZipArchive(outputStream, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // The archive holds this single workbook entry.
                    var entry = zipArchive.CreateEntry(xlsxEntryName);
                    using (var entryStream = entry.Open())
                    {
                        // The whole byte array is written in one call.
                        entryStream.Write(fileBytes, 0, fileBytes.Length);
                    }
                }

                // The upload runs after the using blocks have closed the zip file.
                AttachmentsHelper.UploadFileToS3(serverPath, relativePath);

                response.Status = ResponseStatus.Success;
                // As in the CSV export, no Message is set on success.
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = relativePath }
                };
            }
            catch (Exception ex)
            {
                // The cause is only logged; the caller receives the generic message.
                LogError(ex, null, "ExportPmcBulkMultiSheetAsync");
                // This catch leaves Status as Fail rather than Error, unlike the other exports.
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }
    }
}
