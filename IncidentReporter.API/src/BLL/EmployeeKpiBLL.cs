/*
 * Manages KPI master records for an organisation. It creates and updates a user KPI master with
 * its expected numbers, sites and roles, and turns those settings into per-user KPI rows. It also
 * reads master details and a paged list, and creates a plant KPI master tied only to sites. Every
 * repository here works on the single MySqlConnection built in the constructor. The write methods
 * open that connection, begin a transaction on it, and commit only after all inserts and soft
 * deletes have run, rolling back in the catch block otherwise. Notifications are published after
 * the commit, so a failure while publishing never triggers a rollback.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class EmployeeKpiBLL : BaseBLL
    {
        /// <summary>
        /// Handles every KPI table operation; it is built on the shared connection, so its calls
        /// run on the same connection as the open transaction.
        /// </summary>
        private readonly EmployeeKpiRepo _repo;

        /// <summary>
        /// Used only to find the user ids that match the chosen roles and sites when per-user KPI
        /// rows are generated.
        /// </summary>
        private readonly UsersRepo _usersRepo;

        /// <summary>
        /// Supplies CurentUserId, which is stamped into every CreatedBy and ModifiedBy value and
        /// passed to soft deletes and the grid query.
        /// </summary>
        private readonly RequestParams _currentUserDetails;

        /// <summary>
        /// A single connection per instance, shared by _repo, _usersRepo and each OrganisationRepo
        /// the methods create, so that all their work can fall inside one transaction.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private string _connectionString = string.Empty;

        public EmployeeKpiBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            // The connection is only constructed here; each write method opens it itself before
            // beginning its transaction.
            _conn = new MySqlConnection(_connectionString);
            _repo = new EmployeeKpiRepo(_conn);
            _usersRepo = new UsersRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }


        #region KPI_MASTER
        /// <summary>
        /// Saves a new user KPI master in a fixed order: header, then config rows, then sites and
        /// roles, then per-user KPI rows. Later steps depend on the master id returned by the
        /// header insert. An early return for a missing organisation or a duplicate name happens
        /// before anything is written, and the result is a Fail or Error response rather than an
        /// exception.
        /// </summary>
        public async Task<BaseResponse> CreateKpiMaster(int orgId, UserKpiMasterRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // Opening the connection must come before BeginTransaction, which needs an open
                // connection.
                _conn.Open();
                transaction = _conn.BeginTransaction();


                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);

                // The organisation lookup runs on the same open connection that holds the
                // transaction.
                var org = await organisationRepo.GetOrgById(orgId);
                // A missing organisation returns a 404 with Error status, and nothing has been
                // inserted at that point.
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;

                // Uniqueness Check
                bool exists = await _repo.IsKpiMasterNameExistsAsync(orgId, request.KpiMasterName);
                // A name already used in this organisation stops the create with Error status, but
                // no HTTP code is set, unlike the missing-organisation case.
                if (exists)
                {
                    response.Message = "KPI Master Name already exist.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The UID is fixed before the insert because it goes into the header row and is
                // later passed to the created notification.
                string masterUid = GenerateKPIUid();
                // 1. Create the "Cover Letter" (Header)
                var masterDbo = new UserKpiMasterDBO
                {
                    OrganisationId = orgId,
                    KpiMasterName = request.KpiMasterName,
                    MasterUid = masterUid,
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = currentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // The id returned here becomes the foreign key on every config, site and role row
                // built below.
                int masterId = await _repo.InsertKpiMasterAsync(masterDbo);

                // 2. Bulk Save Configs (The Numbers)
                if (request.ExpectedNumbers != null && request.ExpectedNumbers.Any())
                {
                    // Each config row carries the new master id; the repository call receives the
                    // whole list at once.
                    var configs = request.ExpectedNumbers.Select(c => new UserKpiMasterConfigDBO
                    {
                        UserKpiMasterLookupId = c.UserKpiMasterLookupId,
                        ExpectedNumber = c.ExpectedNumber,
                        OrganisationId = orgId,
                        UserKpiMasterId = masterId,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = currentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.InsertKpiConfig(configs);
                }

                // 3. Process Sites and Roles
                // Sites
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // One site row is built per entry in SiteIds, and each row carries the new
                    // master id and the organisation.
                    var siteList = request.SiteIds.Select(sId => new UserKpiMasterSitesDBO
                    {
                        KpiMasterId = masterId,
                        SiteId = sId,
                        OrganisationId = orgId,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = currentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.InsertKpiSitesAsync(siteList);
                }

                // Roles
                if (request.RoleIds != null && request.RoleIds.Any())
                {
                    // One role row is built per entry in RoleIds, in the same shape as the site
                    // rows.
                    var roleList = request.RoleIds.Select(rId => new UserKpiMasterRolesDBO
                    {
                        KpiMasterId = masterId,
                        RoleId = rId,
                        OrganisationId = orgId,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = currentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.InsertKpiRolesAsync(roleList);
                }
                // Per-user KPI rows are generated only when both roles and sites were given,
                // because the matching users must belong to both sets.
                if (request.RoleIds != null && request.SiteIds != null && request.RoleIds.Any() && request.SiteIds.Any())
                {
                    // The configs are read back after the insert so that each entry has the
                    // database Id that HandleUserKpisFromKpiMasterAsync stores as
                    // UserKpiMasterConfigId.
                    List<UserKpiMasterConfigDBO> config = await _repo.GetUserKpiMasterConfigs(orgId, masterId);
                    await HandleUserKpisFromKpiMasterAsync(orgId, request.SiteIds, request.RoleIds, config, masterId, KpiEvent.Create);
                }
                transaction.Commit();
                // Setting the transaction to null means that if the notification step below
                // throws, the catch block skips Rollback on a transaction that is already
                // committed.
                transaction = null;

                // The check for whether to publish runs after the commit, so the master is saved
                // whatever the notification outcome.
                bool sendOnCreate = await GetSendNotificationOnCreateAsync(orgId);
                if (sendOnCreate)
                {
                    await PublishKpiMasterCreatedAsync(orgId: orgId, masterId: masterId, masterUid: masterUid, priority: "Low");
                }

                response.Data = new { MasterId = masterId };
                response.Message = "KPI Master created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Any exception before the commit lands here, and the insert steps already done
                // are rolled back through the still-live transaction.
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "CreateKpiMaster");
                transaction?.Rollback();
            }
            return response;
        }

        /// <summary>
        /// Updates a master's header and, as the request asks, replaces its configs, sites and
        /// roles, and then regenerates per-user KPI rows. Each replacement is opt-in. A null
        /// ExpectedNumbers leaves the configs untouched. A false ReplaceSites or ReplaceRoles
        /// leaves the stored links untouched. Changing only the name or dates does not rewrite
        /// existing user KPI rows.
        /// </summary>
        public async Task<BaseResponse> UpdateKpiMaster(int orgId, int masterId, UserKpiMasterUpdateDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                _conn.Open();
                transaction = _conn.BeginTransaction();

                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                // Here a missing organisation gives a 404 but leaves Status at Fail, whereas the
                // create method sets Error.
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;

                //  Uniqueness Check
                bool exists = await _repo.IsKpiMasterNameExistsAsync(orgId, request.KpiMasterName, masterId);
                if (exists)
                {
                    response.Message = "KPI Master Name already exist.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // 1. Update Header
                var masterDbo = new UserKpiMasterDBO
                {
                    Id = masterId,
                    OrganisationId = orgId,
                    KpiMasterName = request.KpiMasterName,
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = currentUserId
                };

                await _repo.UpdateKpiMasterAsync(masterDbo);

                // 2. Update Config (if values provided)
                if (request.ExpectedNumbers != null)
                {
                    // Soft Delete Old Configs
                    await _repo.softDeleteMasterConfigs(orgId, masterId, currentUserId);


                    if (request.ExpectedNumbers.Any())
                    {
                        var configs = request.ExpectedNumbers.Select(c => new UserKpiMasterConfigDBO
                        {
                            UserKpiMasterId = masterId,
                            OrganisationId = orgId,
                            UserKpiMasterLookupId = c.UserKpiMasterLookupId,
                            ExpectedNumber = c.ExpectedNumber,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = currentUserId,
                            ModifiedOn = DateTime.UtcNow,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.Active
                        }).ToList();

                        await _repo.InsertKpiConfig(configs);
                    }
                }


                // ReplaceSites with SiteIds null or empty removes every site link and adds none
                // back.
                if (request.ReplaceSites)
                {
                    await _repo.SoftDeleteKpiSitesAsync(orgId, masterId, currentUserId);
                    if (request.SiteIds != null && request.SiteIds.Any())
                    {
                        var siteList = request.SiteIds.Select(sId => new UserKpiMasterSitesDBO
                        {
                            KpiMasterId = masterId,
                            SiteId = sId,
                            OrganisationId = orgId,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = currentUserId,
                            ModifiedOn = DateTime.UtcNow,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.Active
                        }).ToList();

                        await _repo.InsertKpiSitesAsync(siteList);
                    }
                }
                if (request.ReplaceRoles)
                {
                    await _repo.SoftDeleteKpiRolesAsync(orgId, masterId, currentUserId);
                    if (request.RoleIds != null && request.RoleIds.Any())
                    {
                        var roleList = request.RoleIds.Select(rId => new UserKpiMasterRolesDBO
                        {
                            KpiMasterId = masterId,
                            RoleId = rId,
                            OrganisationId = orgId,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = currentUserId,
                            ModifiedOn = DateTime.UtcNow,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.Active
                        }).ToList();

                        await _repo.InsertKpiRolesAsync(roleList);
                    }
                }


                // The effective site and role lists come from the request when it replaces them
                // and from the stored links otherwise. For example, with ReplaceSites true,
                // SiteIds [4, 7] and ReplaceRoles false, sites is [4, 7] and roles is read from
                // the database.
                List<int> sites = request.ReplaceSites ? (request.SiteIds ?? new List<int>()) : await _repo.GetUserAllKpiMasterSitesById(orgId, masterId);
                List<int> roles = request.ReplaceRoles ? (request.RoleIds ?? new List<int>()) : await _repo.GetUserAllKpiMasterRolesById(orgId, masterId);
                // Regeneration needs at least one site and one role, plus a change to roles, sites
                // or configs. An update that changes only the header skips it.
                if (roles.Any() && sites.Any() && (request.ReplaceRoles || request.ReplaceSites || request.ExpectedNumbers != null))
                {
                    List<UserKpiMasterConfigDBO> config = await _repo.GetUserKpiMasterConfigs(orgId, masterId);
                    await HandleUserKpisFromKpiMasterAsync(orgId, sites, roles, config, masterId, KpiEvent.Update);
                }

                transaction.Commit();
                // As in create, the transaction is set to null so that a later notification
                // failure does not attempt a rollback.
                transaction = null;
                response.Message = "KPI Master updated successfully.";
                // Success is set before the notification step, and the catch block uses that
                // status to tell a post-commit failure from a pre-commit one.
                response.Status = ResponseStatus.Success;

                // --- TRIGGER NOTIFICATION: KPI_MASTER : UPDATE ---
                bool sendOnCreate = await GetSendNotificationOnUpdateAsync(orgId);
                if (sendOnCreate)
                {
                    // The update DTO carries no UID, so the master is reloaded to get it. An empty
                    // string is sent if the reload returns nothing.
                    await PublishKpiMasterUpdatedAsync(orgId, masterId, (await _repo.GetUserKpiMasterById(masterId))?.MasterUid ?? string.Empty, "Low");
                }
            }
            catch (Exception ex)
            {
                // A failure while notifying comes after the commit: the update stands and keeps its
                // Success answer.
                if (response.Status == ResponseStatus.Success) { LogError(ex, null, "UpdateKpiMaster"); return response; }
                // Reaching this point means the failure came before the commit, so the response
                // becomes Error and the open transaction is rolled back.
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "UpdateKpiMaster");
                transaction?.Rollback();
            }

            return response;
        }

        /// <summary>
        /// Keeps drawing random UIDs until the repository reports one that no KPI master uses. Each
        /// draw costs one synchronous existence check, and the loop has no retry limit.
        /// </summary>
        public string GenerateKPIUid()
        {
            string uid;
            bool uidInUse;
            do
            {
                uid = RandomGenerationHelper.GenerateRandomUID();
                uidInUse = _repo.VerifyWhetherKPIMasterUIDExists(uid);
            } while (uidInUse);
            return uid;
        }

        /// <summary>
        /// Builds per-user KPI rows for one master. The target users are those returned for the
        /// roles who are also returned for the sites. Each target user gets one row per config
        /// entry, with the dates taken from the stored master. On Update, those users' earlier rows
        /// for these lookups and configs are soft-deleted first.
        /// </summary>
        private async Task HandleUserKpisFromKpiMasterAsync(int orgId, List<int> sites, List<int> roles, List<UserKpiMasterConfigDBO> config, int masterId, KpiEvent type)
        {
            int currentUserId = _currentUserDetails.CurentUserId;
            DateTime now = DateTime.UtcNow;

            // Sets are used so that a user returned more than once by either query counts only
            // once.
            var rolesId = new HashSet<int>(
                     _usersRepo.GetUsersIdByRoleIds(orgId, roles)
             );

            var locationId = new HashSet<int>(
                     _usersRepo.GetUsersIdByLocationId(orgId, sites)
                );

            // Only users in both sets get KPIs. For example, role users {1, 2, 3} and site users
            // {2, 3, 4} give {2, 3}.
            var matchingUserIds = rolesId.Intersect(locationId).ToList();

            // Returning here happens before any soft delete, so an Update with no matching users
            // or no configs leaves existing user KPI rows unchanged.
            if (!matchingUserIds.Any() || config == null || config.Count == 0)
            {
                return;
            }

            // The lookup ids and config ids scope the Update soft delete to rows tied to this
            // master's current configs.
            var lookupId = config
                .Select(u => u.UserKpiMasterLookupId)
                .ToList();

            var masterConfigIds = config
            .Select(u => u.Id)
            .ToList();
            // The master is reloaded so that every generated row takes the stored StartDate and
            // EndDate rather than values from the request.
            var userMaster = await _repo.GetUserKpiMasterById(masterId);
            if (type == KpiEvent.Update)
            {
                await _repo.softDeleteUserKpiRecord(
                 orgId: orgId,
                 matchingUserIds: matchingUserIds,
                 lookupIds: lookupId,
                 currentUserId: currentUserId,
                 masterConfigIds: masterConfigIds
                );
            }

            // Rows are collected in memory and written with one bulk call. Two matching users and
            // three config entries, for example, produce six rows.
            var userKpis = new List<UserKpiDBO>();

            foreach (var userId in matchingUserIds)
            {

                foreach (var c in config)
                {
                    // Each row links back to both its config and its lookup, and the expected
                    // number is stored as text. The same timestamp is used for every row in this
                    // batch.
                    userKpis.Add(new UserKpiDBO
                    {
                        UserId = userId,
                        OrganisationId = orgId,
                        ExpectedNumbers = c.ExpectedNumber.ToString(),
                        UserKpiMasterConfigId = c.Id,
                        UserKpiMasterLookupId = c.UserKpiMasterLookupId,
                        StartDate = userMaster.StartDate,
                        EndDate = userMaster.EndDate,
                        CreatedOn = now,
                        ModifiedOn = now,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = (int)RecordStatus.Active
                    });
                }

            }

            // This guard cannot be false once the early return above has passed, since every
            // matching user gets at least one row.
            if (userKpis.Any())
            {
                await _repo.InsertUserKpisAsync(userKpis);
            }
        }


        /// <summary>
        /// Returns the KPI lookup entries for an organisation after confirming that the
        /// organisation exists. Any exception becomes an Error response with a generic message.
        /// </summary>
        public async Task<BaseResponse> GetUserKpiLookupAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                #region Validation Checks
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                #endregion
                // The lookup call is synchronous, and its result is placed unchanged into Data.
                var lookupData = _repo.GetUserKpiLookup(orgId);
                response.Status = ResponseStatus.Success;
                response.Data = lookupData;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetUserKpiLookupAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Assembles one master's details from four reads. The basic record is read first, then its
        /// sites, roles and config are attached. A missing organisation or master returns a 404
        /// with Status left at Fail.
        /// </summary>
        public async Task<BaseResponse> GetUserKpiMasterDetailsAsync(int orgId, int kpiMasterId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                #region Validation Checks
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                #endregion

                // 1. Fetch Basic Master Record
                var masterData = _repo.GetUserKpiMasterBasic(orgId, kpiMasterId);

                // The three detail reads below run only once the master is known to exist in this
                // organisation.
                if (masterData == null)
                {
                    response.Message = "User Kpi Master Record Not Found";
                    response.HttpStatusCode = 404;
                    return response;
                }

                masterData.Sites = _repo.GetUserKpiMasterSites(orgId, kpiMasterId);
                masterData.Roles = _repo.GetUserKpiMasterRoles(orgId, kpiMasterId);
                masterData.Config = _repo.GetUserKpiMasterConfig(orgId, kpiMasterId);

                response.Status = ResponseStatus.Success;
                response.Data = masterData;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetUserKpiMasterDetailsAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Returns one page of KPI masters, together with the total count, for the grid. A null
        /// filter is replaced with a default one. A time zone id that the system does not know
        /// makes FindSystemTimeZoneById throw, which ends in an Error response.
        /// </summary>
        public BaseResponse GetAllUserKpiMasters(UserKpiMasterFilterDTO filter, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            int totalRecords = 0;
            try
            {
                if (filter == null) filter = new UserKpiMasterFilterDTO();
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                TimeZoneInfo timezone = TimeZoneInfo.FindSystemTimeZoneById(organisationRepo.GetTimeZoneByOrgId(orgId));
                int currentUserId = _currentUserDetails.CurentUserId;
                this.ApplyDateFilters(filter, timezone);
                int maxLimit = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // The page size is capped at the MAX_PAGE_LIMIT app setting. With a cap of 100, a
                // request for 500 becomes 100, and a request for 50 stays 50.
                filter.PageLimit = filter.PageLimit > maxLimit ? maxLimit : filter.PageLimit;

                // totalRecords is filled through the out parameter with the total count, while the
                // returned list holds only the current page.
                var masterIds = _repo.GetUserKpiMasterGrid(filter, orgId, currentUserId, out totalRecords);

                // Fetch sites and roles for all KPI masters in batch
                List<UserKpiMasterSiteDTO> allSites = _repo.GetUserAllKpiMasterSitesByOrgId(orgId);
                List<UserKpiMasterRoleDTO> allRoles = _repo.GetUserAllKpiMasterRolesByOrgId(orgId);

                // Attach sites and roles to each KPI master
                foreach (var item in masterIds)
                {
                    // The names for each master are deduplicated and sorted alphabetically, so a
                    // site linked twice appears once.
                    item.Sites = allSites
                        .Where(x => x.KpiMasterId == item.Id)
                        .Select(x => x.SiteName!)
                        .Distinct()
                        .OrderBy(SiteName => SiteName)
                        .ToList();

                    item.Roles = allRoles
                        .Where(x => x.KpiMasterId == item.Id)
                        .Select(x => x.RoleName!)
                        .Distinct()
                        .OrderBy(RoleName => RoleName)
                        .ToList();
                }

                response.Status = ResponseStatus.Success;
                response.Data = new { Data = masterIds, TotalRecords = totalRecords };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllUserKpiMasters");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }
        #endregion

        #region PLANT_KPI_MASTER
        /// <summary>
        /// Creates a plant KPI master in the same order as the user version: header, configs,
        /// sites, then generated plant KPIs. Roles play no part here. Generation needs only sites,
        /// and no notification is published.
        /// </summary>
        public async Task<BaseResponse> CreatePlantKpiMaster(int orgId, PlantKpiMasterRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                _conn.Open();
                transaction = _conn.BeginTransaction();

                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Uniqueness Check
                bool exists = await _repo.IsPlantKpiMasterNameExistsAsync(orgId, request.KpiMasterName);
                // A duplicate name is checked against the plant KPI masters, separately from the
                // user KPI master names.
                if (exists)
                {
                    response.Message = "KPI Master Name already exist.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                string masterUid = GeneratePlantKPIUid();

                // 1. Create the "Cover Letter" (Header)
                var masterDbo = new PlantKpiMasterDBO
                {
                    OrganisationId = orgId,
                    MasterUid = masterUid,
                    KpiMasterName = request.KpiMasterName,
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = currentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                int masterId = await _repo.InsertPlantKpiMasterAsync(masterDbo);

                // 2. Bulk Save Configs (The Numbers)
                if (request.ExpectedNumbers != null && request.ExpectedNumbers.Any())
                {
                    var configs = request.ExpectedNumbers.Select(c => new PlantKpiMasterConfigDBO
                    {
                        OrganisationId = orgId,
                        PlantKpiMasterId = masterId,
                        PlantKpiMasterLookupId = c.PlantKpiMasterLookupId,
                        ExpectedNumber = c.ExpectedNumber,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = currentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.InsertPlantKpiConfig(configs);
                }

                // 3. Process Sites
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    var siteList = request.SiteIds.Select(sId => new PlantKpiMasterSitesDBO
                    {
                        KpiMasterId = masterId,
                        SiteId = sId,
                        OrganisationId = orgId,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = currentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _repo.InsertPlantKpiSitesAsync(siteList);
                }
                // The same condition as the site insert above is used, so plant KPI generation
                // runs whenever any site was given.
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // As in the user version, the configs are read back after the insert, so that
                    // the generation step works from the stored rows.
                    List<PlantKpiMasterConfigDBO> config = await _repo.GetPlantKpiMasterConfigs(orgId, masterId);
                    await HandlePlantKpisFromKpiMasterAsync(orgId, request.SiteIds, config, masterId, KpiEvent.Create);
                }
                // The transaction is not set to null here, unlike the other write methods. Nothing
                // after the commit calls out to a notification.
                transaction.Commit();

                response.Data = new { MasterId = masterId };
                response.Message = "KPI Master created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "CreatePlantKpiMaster");
                transaction?.Rollback();
            }
            return response;
        }
        #endregion
    }
}
