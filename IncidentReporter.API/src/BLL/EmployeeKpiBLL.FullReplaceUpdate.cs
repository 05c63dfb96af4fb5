/*
 * Replaces a KPI master and all rows attached to it inside one MySQL transaction on the class's
 * _conn. It first checks the organisation, the master and the uniqueness of the new name. It then
 * updates the master row, soft-deletes its configuration, site and role rows, and inserts the
 * request's lists in their place. When both the site list and the role list are non-empty, it
 * rereads the stored configuration and hands it, with those lists, to
 * HandleUserKpisFromKpiMasterAsync under KPI_UPDATED. After commit it may publish an update
 * notification.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Common;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;


namespace IncidentReporter.API.BLL
{
    public partial class EmployeeKpiBLL : BaseBLL
    {
        public async Task<BaseResponse> UpdateKpiMaster(int orgId, int masterId, UserKpiMasterUpdateDTO request)
        {
            // Starts as Fail, so the 404 returns below only need to set Message and HttpStatusCode
            // to report failure.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction txn = null;
            // Lets the catch tell failures before Commit, which are rolled back and reported as
            // Error, from failures after Commit.
            bool committed = false;

            try
            {
                //Open Connection.
                _conn.Open();
                // Every repository write below runs after this, so Commit or Rollback covers the
                // master row and all of its replaced child rows together.
                txn = _conn.BeginTransaction();

                //check the organisation exists.
                var _orgRepo = new OrganisationRepo(_conn);
                var organisation = await _orgRepo.GetOrgById(orgId);
                // Returns before any write, so the open transaction holds nothing to undo.
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                //check is master Id not available send fail response
                if (!_repo.CheckIfKpiMasterExistById(masterId))
                {
                    response.Message = "Kpi Master not found for the given Id.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                // One timestamp is captured so the master, config, site and role rows written in
                // this call all carry the same time.
                var now = DateTime.UtcNow;

                var kpiMasterExist = await _repo.IsKpiMasterNameExistsAsync(orgId,request.KpiMasterName,masterId);
                // A name clash returns Status Error rather than Fail, and leaves HttpStatusCode
                // unset.
                if (kpiMasterExist)
                {
                    response.Message = "KPI Master Name already exist.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var masterDBO = new UserKpiMasterDBO
                {
                    Id = masterId,
                    OrganisationId = orgId,
                    KpiMasterName = request.KpiMasterName,
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                    ModifiedOn = now,
                    ModifiedBy = currentUserId
                };

                //Update Kpi Master
                await _repo.UpdateKpiMasterAsync(masterDBO);

                //Delete Existing KPI Configuration and Insert new Configuration
                await _repo.SoftDeleteKpiConfigByMasterId(masterId, currentUserId);
                // The soft delete above runs regardless, so a null or empty ExpectedNumbers leaves
                // the master with no active configuration: a full replace, not a merge.
                if (request.ExpectedNumbers != null && request.ExpectedNumbers.Any())
                {
                    // Each entry becomes one active row, and duplicate lookup ids in the request
                    // are inserted as given.
                    var kpiConfigDBOs = request.ExpectedNumbers.Select(x =>
                        new UserKpiMasterConfigDBO
                        {
                            OrganisationId = orgId,
                            KpiMasterId = masterId,
                            KpiMasterLookupId = x.MasterLookupId,
                            Unit = x.Unit,
                            Rating0 = x.Rating0,
                            Rating1 = x.Rating1,
                            Rating2 = x.Rating2,
                            Rating3 = x.Rating3,
                            Rating4 = x.Rating4,
                            Rating5 = x.Rating5,
                            CreatedOn = now,
                            CreatedBy = currentUserId,
                            ModifiedOn = now,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.ACTIVE

                        }).ToList();

                    await _repo.InsertKpiConfig(kpiConfigDBOs);
                }

                //Delete Existing KPI Sites Mapping and Insert new Sites Mapping
                await _repo.SoftDeleteKpiSitesByMasterId(masterId);
                // As with configuration, a null or empty SiteIds still removes every existing site
                // link.
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    var kpiSitesLink = request.SiteIds.Select(siteId =>
                        new UserKpiMasterSitesDBO
                        {
                            KpiMasterId = masterId,
                            OrganisationId = orgId,
                            SiteId = siteId,
                            CreatedOn = now,
                            CreatedBy = currentUserId,
                            Status = RecordStatus.ACTIVE
                        }).ToList();

                    await _repo.InsertKpiSitesAsync(kpiSitesLink);
                }

                //Delete Existing KPI Roles Mapping and Insert new Roles Mapping
                await _repo.SoftDeleteKpiRolesByMasterId(masterId);
                // A null or empty RoleIds likewise removes every existing role link.
                if (request.RoleIds != null && request.RoleIds.Any())
                {
                    var kpisRolesLink = request.RoleIds.Select(roleId =>
                        new UserKpiMasterRolesDBO
                        {
                            KpiMasterId = masterId,
                            OrganisationId = orgId,
                            RoleId = roleId,
                            CreatedOn = now,
                            CreatedBy = currentUserId,
                            Status = RecordStatus.ACTIVE
                        }).ToList();

                    await _repo.InsertKpiRolesAsync(kpisRolesLink);
                }

                // Propagation needs both lists. For example, SiteIds [3, 4] with RoleIds [] skips
                // it, although the old site and role rows were still soft-deleted.
                if (request.RoleIds != null && request.RoleIds.Any() && request.SiteIds != null && request.SiteIds.Any())
                {
                    // get the existing configuration from database.
                    var configList = await _repo.GetUserKpiMasterConfigs(orgId, masterId);
                    // The configuration is read back after the insert above, so it reflects the
                    // new ExpectedNumbers rows inside this transaction.
                    var configData = configList;

                    // Runs before Commit, so an exception here rolls back the master update and
                    // every replaced row as well.
                    await HandleUserKpisFromKpiMasterAsync(
                            orgId,
                            request.SiteIds,
                            request.RoleIds,
                            configData,
                            masterId,
                            KpiEvent.KPI_UPDATED
                        );
                }

                txn.Commit();
                // Set immediately after Commit so the catch never calls Rollback on a committed
                // transaction.
                committed = true;
                response.Message = "KPI Master updated successfully.";
                response.Status = ResponseStatus.Success;

                // Runs after Commit, so a failure while reading the setting or publishing is
                // caught below after the data is already saved; the catch then neither rolls back
                // nor turns the Success answer into Error, as the update stands.
                var sendNotificationOnUpdate = await GetSendNotificationOnUpdateAsync(orgId).ConfigureAwait(false);
                if (sendNotificationOnUpdate)
                {
                    var kpiMaster = await _repo.GetUserKpiMasterById(masterId).ConfigureAwait(false);
                    // If the master cannot be read back, an empty uid is published instead of
                    // throwing.
                    var kpiMasterUid = kpiMaster?.MasterUid ?? string.Empty;
                    await PublishKpiMasterUpdatedAsync(orgId, masterId, kpiMasterUid, "Low").ConfigureAwait(false);
                }

            }
            catch (Exception exp)
            {
                // txn is still null when Open or BeginTransaction threw, hence the
                // null-conditional call.
                if (!committed) txn?.Rollback();
                LogError(exp, null, nameof(UpdateKpiMaster));
                if (committed) return response;
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            // Reached on success, on an error caught before Commit, or after an error in the
            // post-commit notification step.
            return response;
        }
    }
}
