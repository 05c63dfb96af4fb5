/*
 * Handles several action tracker tasks: flattening JSON check values into export text, moving date
 * filters into UTC, soft-deleting a tracker, building UIDs, expanding create requests per site,
 * and uploading attachments. UID building reads the format from the organisation's PageFlags
 * preferences through PrepareUidPartsAsync. GenerateActionTrackerUidAsync finds the next free
 * sequence among stored UIDs, and GenerateBulkUids turns one base UID into a consecutive block.
 * GroupActionTrackers yields one DTO per site, tracker and expanded check set, and
 * PrepareActionTrackers takes each site's UIDs in list order from a map shaped like
 * GenerateBulkUidsPerSite's result. Attachment upload reads the current HTTP request's form and
 * files, saves each file, and only then inserts history rows.
 */
using DocumentService;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Constants;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class ActionTrackersBll : BaseBLL
    {
        /// <summary>
        /// Flattens a check value into display text. Null or JSON null gives an empty string,
        /// objects give compact JSON, and scalars give their text. Arrays are flattened recursively
        /// and joined with ", ", dropping blank parts. For example, ["a", null, ["b","c"]] becomes
        /// "a, b, c", because the null element gives "" and is filtered out.
        /// </summary>
        private static string FormatExportListPageCheckValue(JToken valueToken)
        {
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            if (valueToken is JArray array)
            {
                if (array.Count == 0)
                {
                    return string.Empty;
                }

                // A lone scalar is returned directly, so a single whitespace-only value comes back
                // as is instead of being filtered out by the join below.
                if (array.Count == 1 && array[0].Type != JTokenType.Object && array[0].Type != JTokenType.Array)
                {
                    return array[0].ToString();
                }

                return string.Join(", ", array
                    .Select(FormatExportListPageCheckValue)
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            if (valueToken.Type == JTokenType.Object)
            {
                return valueToken.ToString(Formatting.None);
            }

            return valueToken.ToString();
        }

        /// <summary>
        /// Mutates the filter in place so the start covers the whole first local day and the end
        /// covers the whole last local day. For example, in a fixed UTC+2 zone a start at 15:30
        /// becomes 22:00 UTC of the previous day, and the end becomes 21:59:59.9999999 UTC of the
        /// same day. ConvertTimeToUtc expects Unspecified-kind values here unless the zone matches
        /// the value's Kind.
        /// </summary>
        private static void NormalizeDateFilterToUtc(ActionTrackerListFilter filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.StartDate.HasValue)
            {
                DateTime localDate = filter.StartDate.Value.Date;
                filter.StartDate = TimeZoneInfo.ConvertTimeToUtc(localDate, orgTimeZone);
            }

            if (filter.EndDate.HasValue)
            {
                DateTime localDate = filter.EndDate.Value.Date;
                // One day minus one tick gives the last instant of the local end day, so records
                // stamped late that day still pass an inclusive end filter.
                filter.EndDate = TimeZoneInfo.ConvertTimeToUtc(localDate.AddDays(1).AddTicks(-1), orgTimeZone);
            }
        }
        
        /// <summary>
        /// Checks that the organisation exists and that the tracker exists within it, deletes the
        /// tracker's checks, and then soft-deletes the tracker row with the current user and UTC
        /// time. A missing organisation or tracker, or zero affected rows, gives Fail with a
        /// message. Any exception gives Error with a generic message and is logged.
        /// </summary>
        public async Task<BaseResponse> DeleteActionTrackerById(int orgId, int actionTrackerId)
        {
            // Starting at Fail means every early return below reports failure without setting the
            // status again.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                //validate the orgId
                OrganisationRepo orgRepo = new OrganisationRepo(_connectionString);
                OrganisationDBO org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                //validate whether action tracker exists?
                var actionTracker = await _actionTrackersRepo.GetActionTrackerByIdAsync(orgId, actionTrackerId).ConfigureAwait(false);
                
                if (actionTracker == null)
                {
                    response.Message = "Action tracker not found by given ID";
                    return response;
                }

                var deletedOn = DateTime.UtcNow;
                var deletedBy = _currentUserDetails.CurentUserId;

                // The checks are removed before the tracker is soft-deleted, and this call runs
                // even if the soft delete below then affects no rows.
                await _actionTrackersRepo.DeleteActionTrackerChecksByFirIdAsync(orgId, actionTrackerId, deletedBy).ConfigureAwait(false);

                var rowsAffected = await _actionTrackersRepo.SoftDeleteActionTrackerByIdAsync(orgId, actionTrackerId, deletedBy, deletedOn).ConfigureAwait(false);
                
                if (rowsAffected <= 0)
                {
                    response.Message = "Action tracker delete failed";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Action tracker deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteActionTrackerById");
            }
            return response;
        }
        /// <summary>
        /// Reads PageFlags, a JSON list of dictionaries, and takes the first entry holding
        /// ActionTrackerUidFormatOptions. It then maps each configured attribute, in order, to a
        /// UID part. For example, attributes [OrganisationShortCode, SiteShortCode, CurrentYear]
        /// with organisation "ORG", an empty site code and no separator give parts ["ORG",
        /// "&lt;last two year digits&gt;"] joined by "/". Throws when the entry is missing or has
        /// no attributes.
        /// </summary>
        private async Task<UidPartsResult> PrepareUidPartsAsync(int orgId, SingleSiteShortCodeDto shortCodes)
        {
            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            OrganisationPreferences orgPreferences = await orgRepo.GetOrganisationPreferences(orgId);
            var pagePrefs = string.IsNullOrWhiteSpace(orgPreferences.PageFlags)
                ? new List<Dictionary<string, object>>()
                : JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags);

            var prefObj = pagePrefs.FirstOrDefault(p => p.ContainsKey("ActionTrackerUidFormatOptions"));
            if (prefObj == null)
                throw new InvalidOperationException("ActionTrackerUidFormatOptions not found in PageFlags");

            // Nested objects deserialised into Dictionary<string, object> arrive as JObject.
            // Anything else leaves uidFormat null, which the next check reports as an invalid
            // configuration.
            var uidFormat = (prefObj["ActionTrackerUidFormatOptions"] as JObject)?.ToObject<ActionTrackerUidFormatOptions>();
            if (uidFormat?.Attributes == null || !uidFormat.Attributes.Any())
                throw new InvalidOperationException("Invalid Ticket UID format configuration.");

            string separator = uidFormat.Separator ?? "/";
            var optionalAttributes = uidFormat.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();
            foreach (var attr in uidFormat.Attributes)
            {
                // An optional SiteShortCode that is empty is skipped here. The empty check further
                // down also drops any empty value, optional or not, so a missing required code
                // leaves a shorter UID instead of an error.
                if (attr == "SiteShortCode" &&
                    optionalAttributes.Contains(attr) &&
                    string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                // CurrentYear takes the last two digits of the UTC year, At_SSC is a fixed "AT",
                // and unknown attribute names map to null and are dropped.
                string value = attr switch
                {
                    "OrganisationShortCode" => shortCodes.OrganisationShortCode,
                    "SiteShortCode" => shortCodes.SiteShortCode,
                    "ActionTrackerCategoryShortCode" => shortCodes.ActionTrackerCategoryShortCode,
                    "CurrentYear" => DateTime.UtcNow.Year.ToString().Substring(2),
                    "At_SSC" => "AT",
                    _ => null
                };

                if (!string.IsNullOrEmpty(value))
                    parts.Add(value);
            }

            return new UidPartsResult
            {
                Parts = parts,
                Separator = separator
            };
        }

        /// <summary>
        /// Returns a deep copy of the checks in which each module-association check of the first
        /// section with no Value takes its single mapped selection from MultiRecordValues[Id]. For
        /// example, a check with Id "c1", Type "Module-Association" and a null Value, with
        /// MultiRecordValues {"c1": [x]}, gets a copy of x as its Value; with two entries it stays
        /// null. The input token is never modified, and the original is returned when the shape
        /// does not match.
        /// </summary>
        private static JToken GetActionTrackerAssociationChecks(JToken checks)
        {
            if (checks == null)
            {
                return null;
            }

            if (checks.DeepClone() is not JObject clonedChecks)
            {
                return checks;
            }

            // Only the first section is examined, and it must have both MultiRecordValues as an
            // object and Checks as an array.
            var section = clonedChecks["Sections"]?.FirstOrDefault() as JObject;
            if (section?["MultiRecordValues"] is not JObject multiRecordValues || section["Checks"] is not JArray sectionChecks)
            {
                return checks;
            }

            foreach (var checkObject in sectionChecks.OfType<JObject>())
            {
                if (!string.Equals(checkObject["Type"]?.ToString(), "module-association", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var valueToken = checkObject["Value"];
                // A Value that is already set is kept, so only empty association checks are filled
                // in.
                if (valueToken != null && valueToken.Type != JTokenType.Null)
                {
                    continue;
                }

                string checkId = checkObject["Id"]?.ToString();
                JArray mappedSelection = checkId != null ? multiRecordValues[checkId] as JArray : null;

                if (mappedSelection?.Count == 1)
                {
                    checkObject["Value"] = mappedSelection[0]?.DeepClone();
                }
            }

            return clonedChecks;
        }

        /// <summary>
        /// Builds one create DTO for each site, each tracker and each expanded check set, looping
        /// over sites first, then trackers, then check sets. For example, two sites, one tracker
        /// and an expansion into three check sets give six DTOs, three per site. Returns an empty
        /// list when there are no sites or trackers. Returns null and sets errorMessage when
        /// expansion fails, which discards any DTOs already built.
        /// </summary>
        private List<CreateActionTrackersRequestDto> GroupActionTrackers(
            RequestActionTrackerDto request,
            bool isMultiCreationAllowed,
            out string errorMessage)
        {
            errorMessage = null;
            var result = new List<CreateActionTrackersRequestDto>();
            if (request?.SiteIds == null)
                return result;

            var actionTrackersList = request.ActionTrackers;

            // Backward compatibility: for org-enabled multi creation, support legacy payloads
            // that send checks at root without explicit actionTrackers entries.
            if ((actionTrackersList == null || !actionTrackersList.Any()) &&
                isMultiCreationAllowed &&
                request.Checks != null)
            {
                actionTrackersList = new List<CreateActionTrackersRequestDto>
                {
                    new CreateActionTrackersRequestDto
                    {
                        Checks = request.Checks
                    }
                };
            }

            if (actionTrackersList == null || !actionTrackersList.Any())
                return result;

            foreach (var siteId in request.SiteIds)
            {
                foreach (var tracker in actionTrackersList)
                {
                    // Null tracker entries are skipped, so they produce no DTO for any site.
                    if (tracker == null)
                        continue;

                    // A tracker without its own checks falls back to the request's root checks.
                    var checksToSave = tracker.Checks ?? request.Checks;
                    List<JToken> expandedChecks;

                    if (isMultiCreationAllowed)
                    {
                        if (!MultiRecordCreationHelper.TryExpandChecks(
                                checksToSave,
                                out expandedChecks,
                                out var expandChecksError))
                        {
                            errorMessage = expandChecksError;
                            return null;
                        }
                    }
                    else
                    {
                        // Without multi creation, each tracker yields exactly one DTO per site,
                        // even when its checks are null.
                        expandedChecks = new List<JToken> { checksToSave };
                    }

                    foreach (var expandedChecksToken in expandedChecks)
                    {
                        result.Add(CreateTrackerForSite(tracker, siteId, request, expandedChecksToken));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Shares request-level fields (category, module, entity, section, check) across all DTOs
        /// and takes per-tracker fields from the tracker. ReportedBy is always the current user.
        /// AssignedTo and Department are copied into new lists, so DTOs for different sites do not
        /// share one list instance, but the checks token is assigned as is without cloning.
        /// </summary>
        private CreateActionTrackersRequestDto CreateTrackerForSite(
            CreateActionTrackersRequestDto tracker,
            int siteId,
            RequestActionTrackerDto request,
            JToken checksToSave)
        {
            return new CreateActionTrackersRequestDto
            {
                SiteId = siteId,
                CategoryId = request.CategoryId,
                Description = tracker.Description,
                ReportedBy = _currentUserDetails.CurentUserId,
                ActionTrackerTimestamp = tracker.ActionTrackerTimestamp,
                DueDate = tracker.DueDate,
                AssignedTo = tracker.AssignedTo != null ? new List<int>(tracker.AssignedTo) : null,
                Department = tracker.Department != null ? new List<int>(tracker.Department) : null,
                Checks = checksToSave ?? tracker.Checks ?? request.Checks,
                Priority = tracker.Priority,
                ModuleId = request.ModuleId,
                EntityId = request.EntityId,
                SectionId = request.SectionId,
                CheckId = request.CheckId,
            };
        }


        /// <summary>
        /// Turns a base UID into count consecutive UIDs. For example, with separator "/", base
        /// "ABC" and count 2 give "ABC/00000" and "ABC/00001", and count 0 gives an empty list.
        /// </summary>
        private static List<string> GenerateBulkUids(string baseUid, int count, string separator)
        {
            var uids = new List<string>();

            int startingSequence = 0;
            string prefix = baseUid;

            // The sequence is taken only after the last occurrence of the configured separator.
            // If the base has no separator, or the tail is not numeric, the sequence starts
            // at 0 and the whole base becomes the prefix.
            int lastSlashIndex = string.IsNullOrEmpty(separator) ? -1 : baseUid.LastIndexOf(separator, StringComparison.Ordinal);
            if (lastSlashIndex > -1)
            {
                prefix = baseUid.Substring(0, lastSlashIndex);
                // When the tail is not numeric, TryParse leaves startingSequence at 0 but the
                // prefix is still cut before the last separator, so base "A/B" gives "A/00000"
                // first.
                int.TryParse(baseUid.Substring(lastSlashIndex + separator.Length), out startingSequence);
            }

            for (int siteId = 0; siteId < count; siteId++)
            {
                // Each UID is the prefix, the separator and the sequence padded to five digits, starting
                // at the parsed base number. For example, base "ORG/SITE/AT/26/00005" with count 3
                // gives 00005, 00006 and 00007. A sequence past 99999 simply gets wider.
                uids.Add($"{prefix}{separator}{(startingSequence + siteId).ToString("D5")}");
            }

            return uids;
        }

        /// <summary>
        /// Groups the DTOs by site and, for each site, asks GenerateActionTrackerUidAsync for the
        /// next free UID. It then reads the separator again from PrepareUidPartsAsync and expands
        /// the UID into one per DTO of that site. For example, if the highest stored sequence for a
        /// site's prefix is 00004, a group of three gets 00005, 00006 and 00007. Each site's block
        /// is worked out only from UIDs already stored, not from blocks made earlier in this loop.
        /// </summary>
        private async Task<Dictionary<int, List<string>>> GenerateBulkUidsPerSite(
            int orgId,
            ActionTrackerShortCodesDto shortCodes,
            List<CreateActionTrackersRequestDto> trackers)
        {
            var result = new Dictionary<int, List<string>>();

            var groups = trackers.GroupBy(x => x.SiteId).ToList();
            foreach (var group in groups)
            {
                int siteId = group.Key;

                // A site with no short code gets null, which PrepareUidPartsAsync drops from the
                // parts.
                string siteShortCode = shortCodes.SiteShortCodes.ContainsKey(siteId) ? shortCodes.SiteShortCodes[siteId] : null;

                var singleSiteShortCodeDto = new SingleSiteShortCodeDto()
                {
                    OrganisationShortCode = shortCodes.OrganisationShortCode,
                    ActionTrackerCategoryShortCode = shortCodes.ActionTrackerCategoryShortCode,
                    SiteShortCode = siteShortCode
                };

                // Assuming this generates a Base UID like "ORG/SITE/CAT/2026/00005"
                var baseUid = await GenerateActionTrackerUidAsync(orgId, singleSiteShortCodeDto);

                // Generate the block of UIDs for this specific site
                var uidParts = await PrepareUidPartsAsync(orgId, singleSiteShortCodeDto);
                var uids = GenerateBulkUids(baseUid, group.Count(), uidParts.Separator);

                result[siteId] = uids;
            }

            return result;
        }

        /// <summary>
        /// Builds one row per request, taking the site's UIDs in the order its requests appear,
        /// with a counter per site. For example, requests for sites [5, 7, 5] take site 5's first
        /// and second UIDs and site 7's first UID. The map must have an entry for every site and
        /// enough UIDs for all of its requests, or the lookup throws. Category, state, module and
        /// audit fields come from the context, and the timestamp is the current UTC time rather
        /// than the request's value.
        /// </summary>
        private List<ActionTrackersDbo> PrepareActionTrackers(
            List<CreateActionTrackersRequestDto> requests,
            Dictionary<int, List<string>> siteUidMap,
            ActionTrackerBulkContext context)
        {
            var actionTrackers = new List<ActionTrackersDbo>();
            var siteCounter = new Dictionary<int, int>();

            foreach (var request in requests)
            {
                if (!siteCounter.ContainsKey(request.SiteId))
                {
                    siteCounter[request.SiteId] = 0;
                }

                int index = siteCounter[request.SiteId];
                string uid = siteUidMap[request.SiteId][index];

                siteCounter[request.SiteId]++;

                actionTrackers.Add(new ActionTrackersDbo
                {
                    OrganisationId = context.OrgId,
                    SiteId = request.SiteId,
                    CategoryId = context.CategoryId,
                    Description = request.Description,
                    ActionTrackerState = context.StateName,
                    ActionTrackerStateTypeId = context.StateTypeId,
                    ReportedBy = _currentUserDetails.CurentUserId,
                    ActionTrackerTimestamp = DateTime.UtcNow,
                    DueDate = request.DueDate,
                    Priority = request.Priority,
                    CreatedOn = context.Now,
                    ModifiedOn = context.Now,
                    CreatedBy = context.UserId,
                    ModifiedBy = context.UserId,
                    Status = RecordStatus.Active,
                    ModuleId = context.ModuleId,
                    Uid = uid
                });
            }

            return actionTrackers;
        }

        /// <summary>
        /// Builds the prefix from the configured parts and scans all stored UIDs of the
        /// organisation. It keeps those that start with prefix plus separator and whose rest parses
        /// as an integer, then appends the highest such sequence plus one, padded to five digits.
        /// For example, prefix "ORG/AT/26" with "ORG/AT/26/00007", "ORG/AT/26/00012" and
        /// "ORG/AT/26/X1" stored gives "ORG/AT/26/00013". With no match the sequence is 00001.
        /// Throws when shortCodes is null.
        /// </summary>
        public async Task<string> GenerateActionTrackerUidAsync(int orgId, SingleSiteShortCodeDto shortCodes)
        {
            if (shortCodes == null)
            {
                throw new InvalidOperationException("Short codes not found");
            }
           
            var prepareUidResult = await PrepareUidPartsAsync(orgId, shortCodes);
            var result = prepareUidResult;
            string basePrefix = string.Join(result.Separator, result.Parts);
            List<string> existingUids = await _actionTrackersRepo.GetExistingActionTrackerUids(orgId);

            int maxSequence = 0;

            foreach (var uid in existingUids)
            {
                if (uid.StartsWith(basePrefix + result.Separator))
                {
                    string seqPart = uid.Substring((basePrefix + result.Separator).Length);

                    if (int.TryParse(seqPart, out int seq))
                    {
                        if (seq > maxSequence)
                            maxSequence = seq;
                    }
                }
            }

            // Parts comes from a result that PrepareUidPartsAsync builds fresh on each call, so
            // appending the sequence here changes no shared list.
            result.Parts.Add((maxSequence + 1).ToString("D5"));
            return string.Join(result.Separator, result.Parts);
        }


        /// <summary>
        /// Parses the upload request, checks that every tracker referenced with file indexes exists
        /// in the organisation, and then saves each indexed file using the organisation's settings.
        /// History rows are inserted only after every file has succeeded, so any failure inserts
        /// none. On success Data carries the relative paths of the saved files.
        /// </summary>
        public async Task<BaseResponse> UploadActionTrackersAttachments(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            var filePaths = new List<string>();

            try
            {
                var requestModels = ParseRequest();
                if (requestModels == null || requestModels.Count == 0)
                {
                    response.Message = "Invalid request";
                    return response;
                }

                // Only models that actually reference files are checked, and Distinct avoids
                // looking up the same tracker twice.
                var actionTrackerIds = requestModels
                    .Where(m => m != null && m.FileIndexes != null && m.FileIndexes.Count > 0)
                    .Select(m => m.ActionTrackerId)
                    .Distinct()
                    .ToList();

                foreach (var actionTrackerId in actionTrackerIds)
                {
                    var actionTracker = await _actionTrackersRepo.GetActionTrackerByIdAsync(orgId, actionTrackerId);
                    if (actionTracker == null)
                    {
                        response.Message = "Action tracker not found by given ID";
                        return response;
                    }
                }

                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var organisationSettings = await organisationRepo.GetOrganisationSettings(orgId);
                var result = ProcessAttachments(requestModels, organisationSettings, orgId, filePaths);
                if (!result.IsSuccess)
                {
                    response.Message = result.ErrorMessage;
                    return response;
                }
                if (result.Data != null && result.Data.Count > 0)
                {
                    var incidentRepo = new IncidentsRepo(_connectionString);
                    incidentRepo.InsertIncidentHistoryAttachments(result.Data);
                }

                response.Status = ResponseStatus.Success;
                response.Data = new { filePaths = filePaths };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UploadActionTrackersAttachments");
            }

            return response;
        }


        /// <summary>
        /// Reads the JSON list from the form field "Request". A blank field or malformed JSON gives
        /// an empty list, and the literal JSON null gives null; the caller treats both as an
        /// invalid request.
        /// </summary>
        private static List<ActionTrckerAttachmentsDbo> ParseRequest()
        {
            var json = HttpContext.Current.Request.Form["Request"];
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<ActionTrckerAttachmentsDbo>();
            }

            try
            {
                return JsonConvert.DeserializeObject<List<ActionTrckerAttachmentsDbo>>(json);
            }
            catch
            {
                return new List<ActionTrckerAttachmentsDbo>();
            }
        }


        /// <summary>
        /// Processes every file index of every model in order with one shared context. The first
        /// failing file returns its own result, with its message and no rows, and the rows gathered
        /// so far are dropped. Paths added to filePaths before that failure stay in the list.
        /// </summary>
        private AttachmentProcessResult ProcessAttachments(List<ActionTrckerAttachmentsDbo> requestModels, OrganisationSettings organisationSettings, int orgId, List<string> filePaths)
        {
            var result = new AttachmentProcessResult
            {
                IsSuccess = false,
                Data = new List<IncidentHistoryAttachmentDBO>()
            };

            var context = new AttachmentContext
            {
                Files = HttpContext.Current.Request.Files,
                OrganisationSettings = organisationSettings,
                OrgId = orgId,
                BaseFolder = ConfigurationManager.AppSettings["ACTION_TRACKER_ATTACHMENTS_FOLDER"]
            };

            // Indexes point into Request.Files, so the same index used twice, even by different
            // trackers, processes and records that file twice.
            foreach (var model in requestModels)
            {
                var indexes = model.FileIndexes;
                if (indexes == null || indexes.Count == 0)
                {
                    continue;
                }

                foreach (var idx in indexes)
                {
                    var singleResult = ProcessSingleFile(
                        idx,
                        model.ActionTrackerId,
                        context,
                        filePaths);

                    if (!singleResult.IsSuccess)
                    {
                        return singleResult;
                    }

                    result.Data.AddRange(singleResult.Data);
                }
            }

            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// Rejects an index outside Request.Files, validates and stores the file, then builds its
        /// history row and records its relative path. Both kinds of failure give the same message.
        /// </summary>
        private AttachmentProcessResult ProcessSingleFile(int index, int actionTrackerId, AttachmentContext context, List<string> filePaths)
        {
            var result = new AttachmentProcessResult
            {
                IsSuccess = false
            };

            if (index < 0 || index >= context.Files.Count)
            {
                result.ErrorMessage = "Upload request contains invalid attachment.";
                return result;
            }

            var attachment = ValidateAndCreateAttachment(context.Files[index], context);
            if (attachment == null)
            {
                result.ErrorMessage = "Upload request contains invalid attachment.";
                return result;
            }

            var dbObj = CreateDbObject(actionTrackerId, attachment);

            filePaths.Add(attachment.RelativePath);

            result.IsSuccess = true;
            result.Data = new List<IncidentHistoryAttachmentDBO> { dbObj };

            return result;
        }

        /// <summary>
        /// Converts the posted file, requires a known attachment type, and checks its size against
        /// the organisation's limits for that type before SaveAttachment is called. SaveAttachment
        /// stores the file under the folder from the ACTION_TRACKER_ATTACHMENTS_FOLDER app setting
        /// and the organisation. Any failed step, including a blank returned path, gives null.
        /// </summary>
        private static Attachment ValidateAndCreateAttachment(
            HttpPostedFile postedFile,
            AttachmentContext context)
        {
            var attachment = AttachmentsHelper.ConvertToAttachment(postedFile);

            if (attachment == null || !attachment.AttachmentType.HasValue)
                return null;

            if (!AttachmentsHelper.ValidateFileSize(
                    attachment.AttachmentType.Value,
                    attachment.FileSize,
                    context.OrganisationSettings))
                return null;

            string relativePath = AttachmentsHelper.SaveAttachment(
                attachment,
                context.BaseFolder,
                context.OrgId);

            if (string.IsNullOrWhiteSpace(relativePath))
                return null;

            attachment.RelativePath = relativePath;
            return attachment;
        }
        /// <summary>
        /// Maps a saved attachment to an incident history row tagged as an ActionTrackers entity.
        /// The type name comes from the nullable enum, which ValidateAndCreateAttachment has
        /// already checked holds a value, so it is the enum member's name.
        /// </summary>
        private IncidentHistoryAttachmentDBO CreateDbObject(int actionTrackerId, Attachment attachment)
        {
            return new IncidentHistoryAttachmentDBO
            {
                AttachmentTypeName = attachment.AttachmentType.ToString(),
                Path = attachment.RelativePath,
                EntityType = EntityType.ActionTrackers,
                EntityId = actionTrackerId,
                Created = DateTime.UtcNow,
                CreatedBy = _currentUserDetails.CurentUserId,
                FileName = attachment.FileName
            };
        }
    }
}
