/*
 * Records closure checks on a permit to work and returns its configuration list.
 * UpdatePtwClosureChecksAsync loads the organisation's PTW preferences and the permit, then takes
 * one of two paths. With no signature checks it cancels the permit. Otherwise
 * CheckSignaturesWhichHasBeenSigned builds the history lines and
 * UpdatePtwStatusToCloseOrPendingClosure moves the status. Every save advances the permit version
 * by one, and any repository write that returns 0 becomes a version-conflict response.
 * GetPtwConfigurations chooses its source from the render version: V1 builds job types through the
 * Map helpers, and V2 reads stored configurations.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic for Permit-to-Work (PTW).
    /// </summary>
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Returns Fail for a missing organisation or preferences, 404 for a missing permit, and
        /// Error for a rejected signature sequence or an exception. Status and version writes
        /// happen before the history and closure checks are saved. A version conflict can therefore
        /// return after the status has been written but before history is recorded.
        /// </summary>
        public async Task<BaseResponse> UpdatePtwClosureChecksAsync(int ptwId, int orgId, PtwCloseDBO ptwClosure)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO orgDetails = await orgRepo.GetOrgById(orgId);
                // Preferences are required here because the status display names and the
                // sequence-signing flag both come from them.
                if (orgDetails == null || orgDetails.PtwPreferencesJson == null)
                {
                    response.Message = "No Organisation found or PTW preferences missing for given orgId";
                    return response;
                }

                PermitToWorkDBO workPermitDetails = _repo.GetWorkPermitDetailsByPermitIdAndOrgid(ptwId, orgId);
                if (workPermitDetails == null)
                {
                    response.Message = "Permit to work not found for the given permit to work id";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Holds the stored version before it is overwritten with the client's version two
                // lines down. A null counts as 1. If the stored version is 3, every successful
                // path below reports 4.
                int count = workPermitDetails.PtwVersion ?? 1;

                bool isPtwStatusUpdated = false;
                // The status update and AdvancePtwVersion both receive the version the client
                // sent, and a zero result from either is treated as a conflict.
                workPermitDetails.PtwVersion = ptwClosure.PtwVersion;

                var ptwPreferences = JsonConvert.DeserializeObject<PtwPreferences>(orgDetails.PtwPreferencesJson);
                var ptwStatusConfigurations = ptwPreferences?.PtwStatusNames;
                string pendingClosureStatus = string.Empty;
                string pendingClosureComment = string.Empty;
                var signatures = new List<string>();
                var signatureChecks = ptwClosure.PtwClosureChecks
                    .Where(c => c.Type == "signature").ToList();

                // Validation runs before any write, so a rejected sequence leaves the permit, its
                // history and its checks unchanged.
                if (ptwPreferences.EnableClosureSignatureSequenceSigning)
                {
                    var validation = ValidateSignatureSequence(ptwId, signatureChecks);
                    if (!validation.IsValid)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = validation.Message;
                        return response;
                    }
                }
                // A closure with no signature checks cancels the permit instead of closing it.
                if (signatureChecks == null || signatureChecks.Count == 0)
                {
                    // Uses the organisation's past-tense name for the Canceled status when one is
                    // configured, and otherwise the enum name.
                    var cancelStatus = ptwStatusConfigurations?.Any() == true
                        ? ptwStatusConfigurations.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatusDisplayName.Canceled)?.PastTenseName
                          ?? WorkPermitStatusDisplayName.Canceled.ToString()
                        : WorkPermitStatusDisplayName.Canceled.ToString();
                    workPermitDetails.PtwStatusId = (int)WorkPermitStatusDisplayName.Canceled;
                    workPermitDetails.ModifiedBy = _currentUserDetails.CurentUserId;
                    pendingClosureComment = $"The status has changed to {cancelStatus}.";
                    LogInfo($"## Updating permit to work id: {ptwId} to {cancelStatus} ##");
                    int saveStatusResult = _repo.UpdatePermitToWorkStatusByPtwId(workPermitDetails);
                    if (saveStatusResult == 0)
                    {
                        return CreatePtwVersionConflictResponse();
                    }
                    // Reports the stored version plus one, for example 3 becoming 4, after the
                    // status write succeeds.
                    workPermitDetails.PtwVersion = count + 1;
                    isPtwStatusUpdated = true;
                }
                else
                {
                    // Builds one history line for each signature that is new in this request. The
                    // status helper then decides between closed, pending closure and unchanged.
                    CheckSignaturesWhichHasBeenSigned(ptwId, ptwClosure, signatureChecks, out signatures, ptwStatusConfigurations);
                    if (!UpdatePtwStatusToCloseOrPendingClosure(ptwId, ptwClosure, signatureChecks, workPermitDetails, out pendingClosureComment, ptwStatusConfigurations))
                    {
                        return CreatePtwVersionConflictResponse();
                    }
                    // A non-empty comment means the helper wrote a new status. That helper's own
                    // in-memory increment is replaced here by count + 1.
                    if (!string.IsNullOrWhiteSpace(pendingClosureComment))
                    {
                        workPermitDetails.PtwVersion = count + 1;
                        isPtwStatusUpdated = true;
                    }
                }

                // When the status did not change, the version is still advanced, so each save of
                // closure checks bumps the version exactly once.
                if (!isPtwStatusUpdated)
                {
                    int advanceResult = _repo.AdvancePtwVersion(ptwId, ptwClosure.PtwVersion);
                    if (advanceResult == 0)
                    {
                        return CreatePtwVersionConflictResponse();
                    }
                    workPermitDetails.PtwVersion = count + 1;
                }

                // The status comment is appended even when it is empty, so the history call always
                // receives at least one entry.
                signatures.Add(pendingClosureComment);
                CreatePermitToWorkHistoryByPtwId(ptwId, signatures);
                // Response becomes Success only when this save touches a row. Otherwise it stays
                // Fail with no message, even though history was already written.
                int result = _repo.UpdatePtwClosureChecks(ptwId, JsonConvert.SerializeObject(ptwClosure.PtwClosureChecks));
                if (result > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = !string.IsNullOrWhiteSpace(pendingClosureComment) ? pendingClosureComment : null;
                    response.Data = new { ptw_close = ptwClosure, ptw_version = workPermitDetails.PtwVersion };
                }
                // Sends the notification only when signature checks were submitted and the
                // permit's status is not pending closure. A cancellation therefore never triggers
                // it.
                if (signatureChecks != null && signatureChecks.Any())
                {
                    var ptwStatus = workPermitDetails.PermitToWorkStatus;
                    if (ptwStatus != WorkPermitStatus.PendingForClosure)
                    {
                        SendPtwClosureNotification(workPermitDetails, ptwPreferences);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exception details go to the log only, and the caller receives a generic message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Compares the incoming signature checks with the closure checks already stored for the
        /// permit. A check produces a "Signed by" line only when its signer has changed. For
        /// example, a stored check with Id 5 and no signer, sent again with SignedUserId 12, yields
        /// one line. An incoming check whose Id is not in the stored JSON yields nothing. When
        /// nothing is stored yet, every check with SignedUserId above 0 yields a line.
        /// </summary>
        private void CheckSignaturesWhichHasBeenSigned(
            int ptwId,
            PtwCloseDBO ptwClosure,
            List<PtwClosureChecksDBO> signatureChecks,
            out List<string> updatedSignatures,
            List<PtwCustomStatus> customStatusNames)
        {
            string existingChecksJson = _repo.GetExistingClosureChecksByPtwId(ptwId);
            updatedSignatures = new List<string>();

            // Every line names the pending-closure status, custom or enum, even when the permit
            // ends up closed.
            string pendingClosureStatus = customStatusNames?.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatusDisplayName.PTWPendingClosure)?.PastTenseName
                                           ?? WorkPermitStatusDisplayName.PTWPendingClosure.ToString();

            if (!string.IsNullOrWhiteSpace(existingChecksJson))
            {
                List<PtwClosureChecksDBO> existingChecks = JsonConvert.DeserializeObject<List<PtwClosureChecksDBO>>(existingChecksJson);

                // An inner join on Id, so duplicate Ids on either side produce one line per
                // matching pair. A signer being cleared also counts as a change and produces a
                // line with an empty name.
                updatedSignatures = ptwClosure.PtwClosureChecks
                    .Where(c => c.Type == "signature")
                    .Join(existingChecks.Where(e => e.Type == "signature"),
                          newCheck => newCheck.Id,
                          oldCheck => oldCheck.Id,
                          (newCheck, oldCheck) => new { NewCheck = newCheck, OldCheck = oldCheck })
                    .Where(x => x.NewCheck.SignatureConfiguration?.SignedUserId != x.OldCheck.SignatureConfiguration?.SignedUserId)
                    .Select(x => $"Signed by {x.NewCheck.SignatureConfiguration.SignedUserName} at {x.NewCheck.SignatureConfiguration.SignedDateAndTime} towards {pendingClosureStatus}.")
                    .ToList();
            }
            else
            {
                foreach (PtwClosureChecksDBO signatureCheck in signatureChecks)
                {
                    // A signature counts as signed only when SignedUserId is positive.
                    if (signatureCheck.Type == "signature" && signatureCheck.SignatureConfiguration.SignedUserId > 0)
                    {
                        updatedSignatures.Add($"Signed by {signatureCheck.SignatureConfiguration.SignedUserName} at {signatureCheck.SignatureConfiguration.SignedDateAndTime} towards {pendingClosureStatus}.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the status write updates no rows. When the client sends no
        /// PtwStatusId, nothing changes and the result is true. If every check is signed the status
        /// becomes closed. If not, it becomes pending closure, or stays as it is when already
        /// pending. The chosen id is written back into ptwClosure, so the saved closure data
        /// carries it.
        /// </summary>
        private bool UpdatePtwStatusToCloseOrPendingClosure(int ptwId, PtwCloseDBO ptwClosure,
                                                      List<PtwClosureChecksDBO> signatureChecks,
                                                      PermitToWorkDBO permitToWork,
                                                      out string closeComment,
                                                      List<PtwCustomStatus> customStatusNames)
        {
            string pendingClosureStatus = string.Empty;
            closeComment = string.Empty;
            if (ptwClosure.PtwStatusId != null)
            {
                // A check with a null SignatureConfiguration counts as unsigned, which prevents
                // closing.
                bool allHaveUsersSigned = signatureChecks.All(c => c.SignatureConfiguration?.SignedUserId > 0);
                permitToWork.ModifiedBy = _currentUserDetails.CurentUserId;
                var closedStatus = customStatusNames?.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatusDisplayName.PTWClosed)?.PastTenseName
                                    ?? WorkPermitStatusDisplayName.PTWClosed.ToString();
                var pendingStatus = customStatusNames?.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatusDisplayName.PTWPendingClosure)?.PastTenseName
                                             ?? WorkPermitStatusDisplayName.PTWPendingClosure.ToString();

                if (allHaveUsersSigned)
                {
                    pendingClosureStatus = closedStatus;
                    ptwClosure.PtwStatusId = (int)WorkPermitStatusDisplayName.PTWClosed;
                }
                else
                {
                    if (permitToWork.PermitToWorkStatus != WorkPermitStatus.PendingForClosure)
                    {
                        pendingClosureStatus = pendingStatus;
                        ptwClosure.PtwStatusId = (int)WorkPermitStatusDisplayName.PTWPendingClosure;
                    }
                    else
                    {
                        // Copying the current status makes the comparison below find no change, so
                        // no comment or write follows.
                        ptwClosure.PtwStatusId = permitToWork.PtwStatusId;
                    }
                }
                // The status is written only when it actually differs. closeComment is set only
                // here, which is how the caller tells that the status changed.
                if (permitToWork.PtwStatusId != ptwClosure.PtwStatusId)
                {
                    permitToWork.PtwStatusId = ptwClosure.PtwStatusId;
                    permitToWork.ModifiedBy = _currentUserDetails.CurentUserId;
                    closeComment = $"The status has changed to {pendingClosureStatus}.";
                    LogInfo($"## Updating permit to work id: {ptwId} to {pendingClosureStatus} ##");
                    int result = _repo.UpdatePermitToWorkStatusByPtwId(permitToWork);
                    if (result == 0) return false;
                    // Advances only the in-memory copy, and the caller then sets the final version
                    // itself.
                    permitToWork.PtwVersion = permitToWork.PtwVersion + 1;
                }
            }
            return true;
        }
        /// <summary>
        /// Retrieves the PTW configurations for an organisation and builds a list of PTW configuration DTOs.
        /// </summary>
        public async Task<BaseResponse> GetPtwConfigurations(int orgId, PtwConfigurationFilterParams filterParams)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO orgDetails = await organisationRepo.GetOrgById(orgId);
                if (orgDetails == null)
                {
                    LogInfo($"Organisation not found for orgId: {orgId}");
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }
                PtwPreferences ptwPreferences = null;
                if (!string.IsNullOrWhiteSpace(orgDetails.PtwPreferencesJson))
                {
                    ptwPreferences = JsonConvert.DeserializeObject<PtwPreferences>(orgDetails.PtwPreferencesJson);
                }
                else
                {
                    LogInfo($"PTW Preferences JSON is empty or missing for organisationId: {orgId}");
                    response.Message = "PTW preferences are not configured for the organisation. Please add them in Organisation Settings.";
                    return response;
                }
                // An empty site filter is replaced on the caller's filterParams with the sites the
                // current user can access.
                if (filterParams.SiteId == null || !filterParams.SiteId.Any())
                {
                    filterParams.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                // Matched case-insensitively, so "v2" selects V2. A null or unrecognised version
                // falls to default and returns Fail.
                switch (ptwPreferences?.PtwRenderVersion?.ToUpperInvariant())
                {
                    case "V1"://  V1: fallback to job types
                        {
                            // Get all job types with sections and checks
                            List<JobTypes> allJobTypes = _repo.GetAllJobTypesAndSectionsAndChecks(orgId, 1);
                            // Having no job types is a success with an empty list rather than a
                            // failure.
                            if (allJobTypes == null || allJobTypes.Count == 0)
                            {
                                LogInfo($"No PTW configurations found for orgId: {orgId}");
                                response.Status = ResponseStatus.Success;
                                response.Data = new List<PtwConfigurationDTO>();
                                return response;
                            }

                            // Filters in memory. Job types without an Id are dropped whenever a
                            // filter is given.
                            if (filterParams.JobTypeIds != null && filterParams.JobTypeIds.Count > 0)
                            {
                                allJobTypes = allJobTypes
                                    .Where(jt => jt.Id.HasValue && filterParams.JobTypeIds.Contains(jt.Id.Value))
                                    .ToList();
                            }

                            // Each job type becomes an unsaved configuration, with PtwConfigId 0
                            // and no site ids.
                            List<PtwConfigurationDTO> ptwConfigsFallback = allJobTypes
                                .Select(jobType => MapJobTypeToPtwConfigurationDTO(jobType, orgId))
                                .ToList();

                            response.Status = ResponseStatus.Success;
                            response.Data = ptwConfigsFallback;
                            return response;
                        }

                    case "V2":// V2: fetch stored configurations
                        {
                            List<PtwConfigurationDTO> ptwConfigsV2 = _repo.GetPtwConfigurations(orgId, filterParams);
                            // An empty stored result is also reported as a success with an empty
                            // list.
                            if (ptwConfigsV2 == null || ptwConfigsV2.Count == 0)
                            {
                                LogInfo($"No PTW configurations found for orgId: {orgId}");
                                response.Status = ResponseStatus.Success;
                                response.Data = new List<PtwConfigurationDTO>();
                                return response;
                            }
                            response.Status = ResponseStatus.Success;
                            response.Data = ptwConfigsV2;
                            return response;
                        }
                    default:
                        {
                            LogInfo($"Unknown or missing PTW Render Version for orgId: {orgId}");
                            // Returned with Fail status, so a missing render version reads as a
                            // configuration error rather than an empty result.
                            response.Message = "Missing PTW Render Version. Please configure it in the organisation's PTW preferences.";
                            return response;
                        }
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
                return response;
            }
        }
        /// <summary>
        /// Orders sections by Rank and renumbers their checks. The resulting sections are then
        /// passed through MapSection for the configuration JSON. The DTO's JobTypeId falls back to
        /// 0 when the job type has no Id.
        /// </summary>
        private PtwConfigurationDTO MapJobTypeToPtwConfigurationDTO(JobTypes jobType, int orgId)
        {
            // Mapping : JobTypes => PtwConfigurationDTO
            var sections = jobType.Sections
                .OrderBy(s => s.Rank)
                .Select(section => MapSectionDTO(section))
                .ToList();
            var ptwConfigDTO = new PtwConfigurationDTO
            {
                PtwConfigId = 0,
                OrganisationId = orgId,
                JobTypeId = jobType.Id ?? 0,
                JobType = jobType.JobType,
                SiteIds = null,
                PtwConfig = new PtwConfigJson
                {
                    JobType = jobType.JobType,
                    Sections = sections.Select(s => MapSection(s)).ToList()
                }
            };
            return ptwConfigDTO;
        }
        /// <summary>
        /// The check counter restarts at 1 in each section, so checks are renumbered consecutively
        /// in Rank order. For example, ranks 10, 20 and 40 become 1, 2 and 3. A null
        /// FileUploadControl becomes an empty dictionary, and SectionFiles always starts empty.
        /// </summary>
        private SectionDTO MapSectionDTO(SectionDTO section)
        {
            int checkRank = 1;
            return new SectionDTO
            {
                SectionId = section.SectionId,
                SectionName = section.SectionName,
                SectionType = section.SectionType,
                CreatedOn = section.CreatedOn,
                Status = section.Status,
                Rank = section.Rank,
                AllowAttachments = section.AllowAttachments,
                FileUploadControl = section.FileUploadControl ?? new Dictionary<string, bool>(),
                SectionFiles = new List<FileDetail>(),
                Checks = section.Checks
                    .OrderBy(c => c.Rank)
                    .Select(check => MapCheckDTO(check, ref checkRank))
                    .ToList()
            };
        }
        /// <summary>
        /// Each call takes the counter's current value and then increments it. Because ToList runs
        /// Select in source order, ranks follow the sorted order. A null CheckOptions becomes an
        /// empty list.
        /// </summary>
        private CheckDTO MapCheckDTO(CheckDTO check, ref int checkRank)
        {
            return new CheckDTO
            {
                Id = check.Id,
                Check = check.Check,
                CreatedOn = check.CreatedOn,
                Type = check.Type,
                Value = check.Value,
                IsMandatory = check.IsMandatory,
                Rank = checkRank++,
                SignatureConfiguration = check.SignatureConfiguration,
                CheckConfiguration = check.CheckConfiguration,
                CheckOptions = check.CheckOptions?.Select(opt => new CheckOptionDTO
                {
                    OptionId = opt.OptionId,
                    OptionText = opt.OptionText
                }).ToList() ?? new List<CheckOptionDTO>()
            };
        }
    }
}
