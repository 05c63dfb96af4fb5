/*
 * Updates an existing permit to work for one organisation and returns the updated permit in the
 * response. It first loads the organisation's PTW preferences and the stored permit, then settles
 * the status fields and writes the main record under a version check that turns a zero-row update
 * into a 409 conflict. After a successful write it syncs the dependent data in a fixed order: site
 * markers, the checks JSON, asset links, job types, company users (in their own transaction) and
 * inspection links. It ends by marking the response Success and, for online permits with bot
 * consent enabled, queuing a consent event on NSQ.
 */
using DocumentService;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {

        /// <summary>
        /// The incoming permitToWork is changed in place (ids, status fields, version, names) and
        /// the same object is returned in Data, so callers see the values that were written.
        /// </summary>
        public async Task<BaseResponse> UpdatePermitToWork(PermitToWorkDBO permitToWork, int ptwId, int organisationId)
        {
            // The response starts as Fail, so every early return below reports failure unless it
            // sets another status; only the end of a full run switches it to Success.
            var _response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The modifier is stamped from the current user before any lookup, so whatever the
                // request sent for ModifiedBy is ignored.
                permitToWork.ModifiedBy = _currentUserDetails.CurentUserId;
                var organisation = await new OrganisationRepo(_conn).GetOrgById(organisationId);

                //check for Ptw preferences
                if (organisation == null || organisation.PtwPreferencesJson == null)
                {
                    // This path returns Fail without setting HttpStatusCode, unlike the not-found
                    // path below, which sets 404.
                    _response.Message = "No Organisation found or PTW preferences missing for given orgId";
                    return _response;
                }


                //convert to PermitToWorkPreferences
                organisation.PtwPreferences = JsonConvert.DeserializeObject<PtwPreferences>(organisation.PtwPreferencesJson);


                // Read before the write, so its PtwVersion is the pre-update value; after a
                // successful write the new version is that value plus one.
                var previousPermitToWorkObj = _repo.GetWorkPermitDetailsByPermitId(ptwId, organisationId);
                if (previousPermitToWorkObj == null)
                {
                    _response.Message = "Permit to work not found for the given permit to work id";
                    _response.HttpStatusCode = 404;
                    return _response;
                }

                // Process checks for any "file" type updates
                if (permitToWork.PermitToWorkChecks != null)
                foreach (var section in permitToWork.PermitToWorkChecks)
                {
                    foreach (var check in section.Checks)
                    {
                        // This pass runs over each check of each section before the record is
                        // written; the same call runs again after the write.
                        UpdateCheckValueBasedOnSectionFiles(section, check);
                    }
                }

                if (permitToWork.PtwStatusId.HasValue)
                {
                    // A supplied PtwStatusId overrides the enum by a direct cast, so a PtwStatusId
                    // of 3 becomes (WorkPermitStatus)3 whatever PermitToWorkStatus held.
                    permitToWork.PermitToWorkStatus = (WorkPermitStatus)permitToWork.PtwStatusId.Value;
                }

                // The status row is looked up by the enum's integer value; when found, PtwStatusId
                // is reset to that row's Id so both fields agree, and when not found PtwStatusId
                // keeps whatever the request sent.
                var ptwStatusObj = await _repo.GetPtwStatusById((int)permitToWork.PermitToWorkStatus);
                if (ptwStatusObj != null)
                {
                    permitToWork.PtwStatusId = ptwStatusObj.Id;
                }
                

                // Assign additional fields
                if (organisation.PtwPreferences.PtwStatusNames != null && organisation.PtwPreferences.PtwStatusNames.Any())
                {
                    // The first custom name whose StatusId equals the enum value wins, and its
                    // PastTenseName is stored; with no match PtwStatusCustomName stays as the
                    // request sent it.
                    var customStatus = organisation.PtwPreferences.PtwStatusNames
                        .FirstOrDefault(ptwCustomStatus => ptwCustomStatus.StatusId == (int)permitToWork.PermitToWorkStatus);
                    if (customStatus != null)
                    {
                        permitToWork.PtwStatusCustomName = customStatus.PastTenseName;
                    }
                }

                // The route's ids overwrite any Id or OrganisationId in the body, so the write
                // always targets ptwId within organisationId.
                permitToWork.Id = ptwId;
                permitToWork.OrganisationId = organisationId;

                // StatusUpdatedOn is stamped in UTC only for these six statuses; for any other
                // status it is left as the request sent it.
                if (permitToWork.PermitToWorkStatus == WorkPermitStatus.Approved
                    || permitToWork.PermitToWorkStatus == WorkPermitStatus.Rejected
                    || permitToWork.PermitToWorkStatus == WorkPermitStatus.Active
                    || permitToWork.PermitToWorkStatus == WorkPermitStatus.Cancelled
                    || permitToWork.PermitToWorkStatus == WorkPermitStatus.Completed
                    || permitToWork.PermitToWorkStatus == WorkPermitStatus.Closed)
                {
                    permitToWork.StatusUpdatedOn = DateTime.UtcNow;
                }

                // Perform update with optimistic concurrency
                var affected = _repo.UpdatePermitToWork(permitToWork);
                // Zero affected rows is read as a version conflict: the caller gets code
                // PTW_VERSION_CONFLICT, HTTP 409 and Data { failure = true }, and none of the
                // later sync steps run.
                if (affected == 0)
                {
                    _response.Code = "PTW_VERSION_CONFLICT";
                    _response.Message = "PTW changed by another user. Reload PTW and retry.";
                    _response.HttpStatusCode = 409;
                    _response.Data = new { failure = true };
                    return _response;
                }

                //success bump version
                permitToWork.PtwVersion = previousPermitToWorkObj.PtwVersion + 1;

                //fetch existing users involved
                var existingUsersInvolved = await CheckPermitToWorkChangesAsync(ptwId, organisationId, permitToWork, organisation.PtwPreferences);

                // CompanyName is filled from CompanyId so the returned permit carries the name,
                // not just the id.
                permitToWork.CompanyName = _repo.GetCompanyName(permitToWork.CompanyId);

                // Process file updates in checks
                if (permitToWork.PermitToWorkChecks != null)
                {
                    // This second pass runs after the main write; the assignments of SectionFiles
                    // and Value to themselves leave them unchanged.
                    foreach (var section in permitToWork.PermitToWorkChecks)
                    {
                        // Update section-level files
                        section.SectionFiles = section.SectionFiles;

                        // Update check-level files
                        foreach (var check in section.Checks)
                        {
                            if (check.Type == "file")
                            {
                                check.Value = check.Value;
                            }
                            // Running the per-check call again here means the checks JSON
                            // serialized further down includes its result.
                            UpdateCheckValueBasedOnSectionFiles(section, check);
                        }
                    }
                }
                if (permitToWork.SiteMarkers != null)
                {
                    // Stored markers are loaded once and used to accept updates and deletes only
                    // for marker ids already tied to this permit.
                    var markersInTable = _repo.GetSiteMarkersByPtwId((int)permitToWork.Id);
                    var insertMarkerslist = new List<SiteMarkerDBO>();
                    var updateMarkersList = new List<SiteMarkerDBO>();
                    foreach (SiteMarkerDBO marker in permitToWork.SiteMarkers)
                    {
                        // An Id of 0 marks a new marker, and each of its pins becomes its own row
                        // with one pin and the same SiteImageId; for example, a new marker with
                        // three pins inserts three rows, and a new marker with no pins inserts
                        // nothing.
                        if (marker.Id == 0)
                        {
                            if (marker.Pins != null && marker.Pins.Any())
                            {
                                var markersToInsert = marker.Pins.Select(pin => new SiteMarkerDBO()
                                {
                                    EntityType = SiteMarkerEntityType.Ptw,
                                    EntityId = permitToWork.Id.Value,
                                    SiteImageId = marker.SiteImageId,
                                    CreatedOn = DateTime.UtcNow,
                                    Pins = new List<Pin>() {
                                        new Pin(){
                                            XCoord = pin.XCoord,
                                            YCoord = pin.YCoord
                                        }
                                    }
                                }).ToList();
                                foreach (var markerToInsert in markersToInsert)
                                {
                                    insertMarkerslist.Add(markerToInsert);
                                }
                            }
                        }
                        else if (markersInTable != null && markersInTable.Any(existing => existing.Id == marker.Id))
                        {
                            // An existing id is updated only if it is among this permit's stored
                            // markers; any other non-zero id is skipped without error.
                            updateMarkersList.Add(marker);
                        }
                    }
                    // Both calls run even when their lists are empty.
                    _repo.InsertSiteMarkers(insertMarkerslist);
                    _repo.UpdateSiteMarkers(updateMarkersList);
                    if (permitToWork.DeleteMarkerIds != null && permitToWork.DeleteMarkerIds.Any())
                    {
                        // Delete ids are filtered to this permit's stored markers; because this
                        // sits inside the SiteMarkers check, delete ids are ignored when
                        // SiteMarkers is null.
                        var deleteMarkerIds = permitToWork.DeleteMarkerIds
                            .Where(id => markersInTable != null && markersInTable.Any(existing => existing.Id == id))
                            .ToList();
                        if (deleteMarkerIds.Any())
                        {
                            _repo.DeleteSiteMarkers(deleteMarkerIds);
                        }
                        // Cleared so the returned permit does not echo the ids that were just
                        // processed.
                        permitToWork.DeleteMarkerIds = null;
                    }
                }

                // Newtonsoft serializes a null list as the text "null", which is not empty, so the
                // checks column is written even when PermitToWorkChecks is null.
                var jsonChecks = JsonConvert.SerializeObject(permitToWork.PermitToWorkChecks);
                if (!string.IsNullOrEmpty(jsonChecks))
                {
                    _repo.UpdatePermitToWorkChecks(jsonChecks, ptwId);
                }

                // Asset links are replaced wholesale only when the feature is enabled and the
                // request lists assets; a null or empty list leaves the existing links untouched.
                if ((organisation.PtwPreferences.EnableAssetAssociation ?? false) && permitToWork.AssetIds != null && permitToWork.AssetIds.Any())
                {
                    _repo.DeleteAssetsByPermitId(ptwId);

                    foreach (var assetId in permitToWork.AssetIds)
                    {

                        var ptwAssetConnection = new PtwAssetDBO()
                        {
                            PtwId = ptwId,
                            AssetId = assetId,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedBy = _currentUserDetails.CurentUserId,
                            ModifiedOn = DateTime.UtcNow,
                            Status = 1
                        };
                        // Each asset is inserted with its own call, with Status 1 and the current
                        // user as creator and modifier.
                        _repo.AddAssetToPtw(ptwAssetConnection);
                    }
                }


                // The single JobTypeId is merged into JobTypeIds without duplication: JobTypeId 5
                // with JobTypeIds [2] gives [2, 5], while [5] stays [5].
                if (permitToWork.JobTypeId.HasValue && permitToWork.JobTypeId > 0)
                {
                    if (permitToWork.JobTypeIds == null)
                    {
                        permitToWork.JobTypeIds = new List<int>();
                    }
                    if (!permitToWork.JobTypeIds.Contains(permitToWork.JobTypeId.Value))
                    {
                        permitToWork.JobTypeIds.Add(permitToWork.JobTypeId.Value);
                    }
                }
                if (permitToWork.JobTypeIds != null && permitToWork.JobTypeIds.Any())
                {
                    // Retrieve existing JobTypeIds for the PTW
                    var existingJobTypeIds = _repo.GetJobTypesFromPtwId(permitToWork.Id.Value);
                    // Except also removes duplicates from the request, and job types already
                    // linked but missing from the request are not removed, so this step only adds
                    // links.
                    var jobTypeIdsToAdd = permitToWork.JobTypeIds.Except(existingJobTypeIds).ToList();


                    if (jobTypeIdsToAdd.Any())
                    {
                        // Insert new job types that are not already associated with the PTW
                        foreach (var jobTypeId in jobTypeIdsToAdd)
                        {
                            var PtwJobType = new PtwJobTypeDBO
                            {
                                PermitToWorkId = permitToWork.Id.Value,
                                JobTypeId = jobTypeId,
                                Status = (byte)IncidentsConstants.Status.Active,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                CreatedOn = DateTime.UtcNow,
                                ModifiedBy = _currentUserDetails.CurentUserId,
                                ModifiedOn = DateTime.UtcNow,
                            };
                            _repo.AddJobTypeToPtw(PtwJobType);
                        }
                    }
                    // Names are fetched for every requested id, new or already linked, and feed
                    // the JobType field of the consent event.
                    permitToWork.JobTypeNames = _repo.GetJobTypeNamesFromIds(permitToWork.JobTypeIds);

                }

                //handle the ptw company report/subcontractors.
                if (organisation.PtwPreferences.AllowCompanyUsersSelection == true)
                {
                    // Company users are synced on _conn inside their own transaction, so the soft
                    // delete and the new inserts are committed or discarded together.
                    _conn.Open();
                    using (var _conn_tran = _conn.BeginTransaction())
                    {
                        //soft delete all if any mapping were present
                        await _repo.SoftDeletePtwCompanyUsers((int)permitToWork.Id, organisationId, _conn_tran);

                        //if our req had company user mapping data present
                        if (permitToWork.PtwCompanyUsers != null && permitToWork.PtwCompanyUsers.Any())
                        {
                            bool InValidRequest = false;
                            // All stops at the first entry with neither a company name nor a user
                            // email; for example, with three entries where the second has both
                            // blank, the flag is set and the third entry is never examined.
                            permitToWork.PtwCompanyUsers.All(c =>
                            {
                                if (String.IsNullOrWhiteSpace(c.CompanyName) && String.IsNullOrWhiteSpace(c.UserEmail))
                                {
                                    InValidRequest = true;
                                }
                                return !InValidRequest;
                            });
                            // This return happens inside the using block before any commit, so
                            // disposing the transaction discards the soft delete. The connection
                            // is closed before returning.
                            if (InValidRequest)
                            {
                                _conn.Close();
                                _response.Message = "Either Company Name or User Email is required.";
                                return _response;
                            }
                            try
                            {
                                // The insert shares the transaction with the soft delete above,
                                // and Commit makes both take effect at once.
                                await InsertPtwCompanyUsers((int)permitToWork.Id, organisationId, permitToWork.PtwCompanyUsers, _conn_tran);
                                _conn_tran.Commit();
                            }
                            catch (Exception ex)
                            {
                                // Rollback restores the previous mappings, and the method returns
                                // Fail with the exception's message instead of reaching the outer
                                // catch; the finally block closes the connection on both paths.
                                _conn_tran.Rollback();
                                _response.Message = ex.Message;
                                return _response;
                            }
                            finally
                            {
                                _conn.Close();
                            }
                        }
                        else
                        {
                            // With no company users in the request, committing the soft delete
                            // clears all existing mappings for this permit.
                            _conn_tran.Commit();
                            _conn.Close();
                        }

                    }
                }

                // Unlike assets, inspection links are deleted whenever the feature is enabled, so
                // a null or empty InspectionIds clears every link.
                if (organisation.PtwPreferences.EnableInspectionAssociation ?? false)
                {
                    _repo.DeleteInspectionsByPermitId(ptwId);

                    //add the mapping
                    if (permitToWork.InspectionIds != null && permitToWork.InspectionIds.Any())
                    {
                        //map the new inspection ids.
                        var allPtwInspections = permitToWork.InspectionIds
                            .Select(a => new PtwInspectionDBO
                            {
                                PtwId = ptwId,
                                InspectionId = a,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                CreatedOn = DateTime.UtcNow,
                                ModifiedBy = _currentUserDetails.CurentUserId,
                                ModifiedOn = DateTime.UtcNow,
                                PtwInspectionStatus = (byte)IncidentsConstants.Status.Active
                            })
                            .ToList();

                        _repo.AddInspectionsToPtw(allPtwInspections);
                    }

                }

                // Prepare startDate
                var startDate = permitToWork.PermitToWorkStartDate.HasValue
                ? permitToWork.PermitToWorkStartDate.Value.ToString(System.Configuration.ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"]) : null;

                // JobTypeNames is only filled when job types are present, so a null here is
                // joined as an empty list.
                var jobTypeName = string.Join(", ", permitToWork.JobTypeNames ?? Enumerable.Empty<string>());

                // SiteId.Value throws when SiteId is null, which lands in the outer catch and
                // returns the Error response.
                var siteName = new IncidentsRepo(_conn).GetSiteNameBySiteId(permitToWork.SiteId.Value);

                // BOT trigger for updated ptw
                _response.Status = ResponseStatus.Success;
                // Data wraps the updated permit under a property named permitToWork.
                _response.Data = new { permitToWork };

                // The consent event is queued only for online permits (IsOnline equal to 1) whose
                // organisation enables bot consent; the response is already marked Success before
                // this step runs.
                if (permitToWork.IsOnline == 1 && organisation.PtwPreferences.EnableBotConsent)
                {
                    //Send Consent event to BOT
                    var consentNotificationObject = new Event(Events.ASK_USER_CONSENT.ToString());
                    // The user list from CheckPermitToWorkChangesAsync is sent as a JSON string,
                    // and Date is null when the permit has no start date.
                    consentNotificationObject.Add("UserInvolvedIds", JsonConvert.SerializeObject(existingUsersInvolved));
                    consentNotificationObject.Add("TwiWhatsappNumber", System.Configuration.ConfigurationManager.AppSettings["TWI_WA_NUMBER"].ToString());
                    consentNotificationObject.Add("PtwId", permitToWork.Id.ToString());
                    consentNotificationObject.Add("PtwUid", permitToWork.PermitToWorkUId);
                    consentNotificationObject.Add("Date", startDate);
                    consentNotificationObject.Add("JobType", jobTypeName);
                    consentNotificationObject.Add("Site", siteName);
                    // A blank or missing work location is sent as a single space, never as an
                    // empty or null value.
                    consentNotificationObject.Add("WorkLocation", !string.IsNullOrWhiteSpace(permitToWork.WorkLocation) ? permitToWork.WorkLocation : " ");
                    LogInfo("Pushing Consent message to NSQ ", null, "UpdatePermitToWork");
                    LogInfo("NotificationObject: {@Object}", consentNotificationObject, "UpdatePermitToWork");
                    NsqHelper.AddToNSQ(consentNotificationObject, System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                }

            }
            catch (Exception ex)
            {
                // The caller gets only a generic message while the exception goes to the log; this
                // catch does not undo writes made before the failure.
                _response.Message = "An unexpected error occurred.";
                _response.Status = ResponseStatus.Error;
                _logger.Error(ex);
            }
            // Every path that does not return early ends here, with Success after a full run or
            // Error after a caught exception.
            return _response;
        }
    }
}
