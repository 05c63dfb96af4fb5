/*
 * Handles visitor management: verifying a visitor's gate OTP, reading visitor fields out of a
 * record's dynamic Checks JSON, and reacting to the callback sent after a visitor user account is
 * created. GateVerifyOtpAsync looks up the OTP and its visitor record through the repository built
 * on this instance's connection. It consumes the OTP, marks the visitor verified, and merges
 * values pulled from Checks with the linked user's profile into the response.
 * ExtractVisitorDataFromChecks first runs NormalizeTableSectionsForRead on a copy of the JSON, so
 * empty table cells pick up values from the first table row, then maps check labels onto
 * VisitorChecksData. HandleTriggerCallback replies at once and gathers user, site and batch data
 * in a background task before calling SendVisitorPwaLinkAsync. BuildVisitorPwaLinkPayload
 * serialises a WhatsApp template message whose three body parameters are visitor name, site name
 * and training URL.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.API.Services;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class VisitorManagementBll : BaseBLL
    {
        /// <summary>
        /// Name of an app-settings key, not a folder path itself.
        /// </summary>
        private const string VisitorManagementExportsFolderKey = "VISITOR_MANAGEMENT_EXPORTS_FOLDER";
        /// <summary>
        /// Read once per instance when the object is built; falls back to an empty string when the
        /// API_BASE_URL setting is absent, so it is never null.
        /// </summary>
        private readonly string _apiBaseUrl = ConfigurationManager.AppSettings["API_BASE_URL"] ?? string.Empty;
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        /// <summary>
        /// One connection per instance, handed to _visitorManagementRepo; the background work in
        /// HandleTriggerCallback builds separate repositories from _connectionString instead.
        /// </summary>
        private readonly MySql.Data.MySqlClient.MySqlConnection _conn;

        private readonly VisitorManagementRepo _visitorManagementRepo;

        public VisitorManagementBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            // The raw string is kept so UsersRepo, CoursesRepo and a second VisitorManagementRepo
            // can be created from it later, independent of _conn.
            _connectionString = connectionString;
            _conn = new MySql.Data.MySqlClient.MySqlConnection(connectionString);
            _visitorManagementRepo = new VisitorManagementRepo(_conn);
        }

        /// <summary>
        /// Replaces empty table cells in staging-saved checks with the value
        /// stored in the single-record cell, so the trigger picks it up.
        /// Non-table sections are untouched.
        /// </summary>
        private static JToken NormalizeTableSectionsForRead(JToken checks)
        {
            if (checks == null) return null;

            // Works on a deep copy so the caller's token is never modified.
            var deepClone = checks.DeepClone();
            var root = deepClone as JObject;

            // A root that is not an object, such as a bare array, is returned as the original
            // token rather than the copy, since there is nothing to normalise.
            if (root == null) return checks;
            var sections = root["Sections"] as JArray;
            // Without a Sections array the unchanged copy is returned.
            if (sections == null) return root;

            foreach (var section in sections)
            {
                if (!string.Equals(section["SectionType"]?.ToString(), "table", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only the first row of TableConfig.Rows is used as the source of single-record
                // values; tables with no rows, or a first row that is not an object, are skipped.
                var rows = section["TableConfig"]?["Rows"] as JArray;
                var firstRow = rows != null && rows.Count > 0 ? rows[0] as JObject : null;
                if (firstRow == null) continue;

                var tableChecks = section["Checks"] as JArray;
                if (tableChecks == null) continue;

                foreach (var tc in tableChecks)
                {
                    var valueToken = tc["Value"];
                    // Only a missing Value or a JSON null Value counts as empty; an empty string
                    // or false is a real answer and is left alone.
                    bool isEmpty = valueToken == null || valueToken.Type == JTokenType.Null;
                    if (!isEmpty) continue;

                    var cellId = tc["Id"]?.ToString();
                    if (string.IsNullOrEmpty(cellId)) continue;

                    // cellId format: "{sectionId}_table_{rI}_{ci}_{cj}"
                    var parts = cellId.Split('_');
                    // The last underscore-separated segment selects the column, so underscores
                    // inside the section id do not matter. Example: "s1_table_0_2_5" splits into
                    // five parts and maps to firstRow["check_5"]; an id with no underscore has one
                    // part and is skipped.
                    if (parts.Length < 2) continue;

                    var checkName = "check_" + parts[parts.Length - 1];
                    var single = firstRow[checkName];
                    // A missing or null first-row value leaves the cell empty rather than
                    // overwriting it.
                    if (single != null && single.Type != JTokenType.Null)
                        tc["Value"] = single;
                }
            }

            return root;
        }

        /// <summary>
        /// Extract visitor data from a Checks token.
        /// </summary>
        private VisitorChecksData ExtractVisitorDataFromChecks(JToken checks)
        {
            // Returned even on null input or failure, so callers always get an object, possibly
            // with every field null.
            var result = new VisitorChecksData();

            try
            {
                if (checks == null) return result;

                // Normalise cached table sections so table checks have values for extraction.
                checks = NormalizeTableSectionsForRead(checks);
                // JSONPath flattens every check of every section into one sequence; a later match
                // for the same field overwrites an earlier one.
                var checkItems = checks.SelectTokens("$.Sections[*].Checks[*]");

                foreach (var checkItem in checkItems)
                {
                    // Check takes priority over Id as the field's label; if both are missing, the
                    // label is empty and matches no case.
                    var check = checkItem["Check"]?.ToString() ?? checkItem["Id"]?.ToString() ?? string.Empty;
                    var valueToken = checkItem["Value"];
                    // Option-style answers are objects: OptionText is preferred, then OptionId;
                    // any other token is taken in its string form.
                    var value = valueToken is JObject obj
                        ? (obj["OptionText"]?.ToString() ?? obj["OptionId"]?.ToString() ?? string.Empty)
                        : (valueToken?.ToString() ?? string.Empty);

                    // Normalise: lower-case, remove spaces and underscores
                    var normalized = check.Replace(" ", "").Replace("_", "").ToLowerInvariant();

                    // Example: the labels "Visitor Name", "visitor_name" and "VisitorName" all
                    // normalise to "visitorname" and fill Name; labels that match no case are
                    // ignored.
                    switch (normalized)
                    {
                        case "visitorname":
                        case "name":
                            result.Name = value;
                            break;
                        case "firstname":
                            result.FirstName = value;
                            break;
                        case "lastname":
                            result.LastName = value;
                            break;
                        case "visitorphone":
                        case "mobilephone":
                        case "mobilenumber":
                            result.Phone = value;
                            break;
                        case "visitorcountrycode":
                        case "countrycode":
                            result.CountryCode = value;
                            break;
                        case "persontovisit":                    // display name
                        case "persontovisituserid":              // ID
                        case "employee":
                            // Try to parse the ID; if it fails it's still a name — leave ID unchanged
                            var idRaw = valueToken is JObject optObj && optObj["OptionId"] != null
                                        ? optObj["OptionId"].ToString()
                                        : value;
                            // For an option object the OptionId is parsed, otherwise the text
                            // itself; "42" sets the id to 42, while a display name, "0" or a
                            // negative number leaves PersonToVisitUserId unchanged.
                            if (int.TryParse(idRaw, out int parsedId) && parsedId > 0)
                                result.PersonToVisitUserId = parsedId;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; fields set before the failure are kept, and
                // the name fallback below still runs.
                LogError(ex, null, "ExtractVisitorDataFromChecks");
            }
            // When no full-name field was found, FirstName and LastName are joined with one space
            // and blank parts are skipped; a first name alone gives just that name, and two blanks
            // leave Name unset.
            if (string.IsNullOrWhiteSpace(result.Name))
            {
                var fullName = string.Join(" ", new[] { result.FirstName, result.LastName }
                    .Where(part => !string.IsNullOrWhiteSpace(part)));

                if (!string.IsNullOrWhiteSpace(fullName))
                    result.Name = fullName;
            }
            return result;
        }

        /// <summary>
        /// Verify OTP at the gate. If valid, consume the OTP and mark visitor as OTP-verified.
        /// Returns the full visitor details payload.
        /// </summary>
        public async Task<BaseResponse> GateVerifyOtpAsync(int orgId, GateVerifyOtpRequestDto request)
        {
            // Defaults to Fail, which is what a missing payload returns; lookup misses and
            // exceptions switch the status to Error.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Otp))
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The OTP is resolved within the organisation; a null result is reported to the
                // caller as an invalid or expired code.
                var otpRecord = await _visitorManagementRepo.GetGateOtpByCodeAsync(
                    request.Otp,
                    orgId).ConfigureAwait(false);

                if (otpRecord == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid or expired OTP.";
                    return response;
                }

                // The visitor record is loaded through the OTP's VisitorManagementId, again scoped
                // by orgId.
                var vmRecord = await _visitorManagementRepo.GetByIdAsync(orgId, otpRecord.VisitorManagementId).ConfigureAwait(false);

                if (vmRecord == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No visitor management record found for this mobile number.";
                    return response;
                }

                // Both writes run before the response is built, so if anything after them throws,
                // the OTP is already consumed when the catch returns the generic error.
                await _visitorManagementRepo.ConsumeGateOtpAsync(otpRecord.Id.Value).ConfigureAwait(false);
                await _visitorManagementRepo.UpdateGateOtpVerifiedAsync(otpRecord.VisitorManagementId).ConfigureAwait(false);

                // Checks is converted to a JToken so the JSON helpers can read it; a null Checks
                // gives an empty VisitorChecksData.
                var checksData = ExtractVisitorDataFromChecks(vmRecord.Checks != null
                    ? JToken.FromObject(vmRecord.Checks)
                    : null);

                // Name starts empty and is filled only from the linked user's DisplayName; the
                // name extracted from Checks is not placed in this response.
                string visitorName = string.Empty;
                string visitorPhone = checksData.Phone ?? string.Empty;
                string visitorCountryCode = checksData.CountryCode ?? string.Empty;

                // A linked user's profile overrides the phone and country code from Checks, field
                // by field, only where the profile value is not null.
                if (vmRecord.VisitorUserId.HasValue && vmRecord.VisitorUserId.Value > 0)
                {
                    var usersRepo = new UsersRepo(_connectionString);
                    var userDbo = usersRepo.GetUserById(vmRecord.VisitorUserId.Value);
                    if (userDbo != null)
                    {
                        visitorName = userDbo.DisplayName ?? string.Empty;
                        visitorPhone = userDbo.MobileNumber ?? visitorPhone;
                        visitorCountryCode = userDbo.CountryCode ?? visitorCountryCode;
                    }
                }

                response.Status = ResponseStatus.Success;
                // The anonymous object's property names come from the record members plus the
                // three merged contact fields Name, Phone and CountryCode.
                response.Data = new
                {
                    vmRecord.Id,
                    vmRecord.Uid,
                    vmRecord.OrganisationId,
                    vmRecord.SiteId,
                    vmRecord.SiteName,
                    vmRecord.CategoryName,
                    vmRecord.VisitorStatusName,
                    vmRecord.PersonToVisitUserId,
                    vmRecord.PersonToVisitName,
                    vmRecord.InductionResult,
                    vmRecord.InductionScore,
                    Name = visitorName,
                    Phone = visitorPhone,
                    CountryCode = visitorCountryCode
                };
            }
            catch (Exception ex)
            {
                // The exception detail is only logged; the client gets a fixed message.
                LogError(ex, null, "GateVerifyOtpAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Called when a visitor user creation trigger reports back.
        ///
        /// On success:
        ///   1. Looks up the user by TargetRecordId → CountryCode, MobileNumber, DisplayName
        ///   2. Looks up the site from the VM record and resolves the site name
        ///   3. Looks up latest default batch via CoursesRepo → CourseId, BatchId
        ///   4. Sends the PWA link to the visitor
        ///
        /// On failure (payload.Status == "failed"):
        ///   - Logs failure with triggerConfigId + executionLogId for audit trail
        /// </summary>
        public BaseResponse HandleTriggerCallback(int orgId, TriggerCallbackPayloadDto payload)
        {
            // ── Failure path — log and exit ───────────────────────────────────────
            if (string.Equals(payload.Status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                // Status is compared case-insensitively, so "FAILED" also takes this path; any
                // other status, including null, is treated as success.
                LogError(
                    new Exception(
                        $"[VM-TriggerCallback] User creation FAILED — orgId={orgId} " +
                        $"triggerConfigId={payload.TriggerConfigId} executionLogId={payload.ExecutionLogId} " +
                        $"reason={payload.FailureReason}"),
                    null, "HandleTriggerCallback");

                // The trigger's own FailureReason is passed back as the message when one is
                // present.
                var failResponse = new BaseResponse(ResponseStatus.Error);
                failResponse.Message = payload.FailureReason ?? "An unexpected error occurred.";
                return failResponse;
            }

            LogInfo(
                $"[VM-TriggerCallback] User created — orgId={orgId} " +
                $"targetRecordId={payload.TargetRecordId} triggerConfigId={payload.TriggerConfigId} " +
                $"status={payload.Status}",
                null, "HandleTriggerCallback");

            // Without a positive user id there is nobody to message, so the callback still reports
            // success and stops.
            if (!payload.TargetRecordId.HasValue || payload.TargetRecordId.Value <= 0)
            {
                LogInfo(
                    "[VM-TriggerCallback] No TargetRecordId — skipping PWA link. " +
                    $"orgId={orgId}",
                    null, "HandleTriggerCallback");

                return new BaseResponse(ResponseStatus.Success);
            }

            // ── Fetch everything in the background ───────────────────────────────
            // Fire-and-forget: callback must return immediately.
            // All user + site + batch lookups happen inside the task.
            Task.Run(async () =>
            {
                try
                {
                    // Every early return in this task only logs and skips the message; none of
                    // them can change the response, which has already been returned.
                    int visitorUserId = payload.TargetRecordId.Value;

                    // ── Step 1: Get full user details by ID ───────────────────────
                    // Single source of truth — UserDBO has CountryCode directly.
                    var usersRepo = new UsersRepo(_connectionString);
                    // The user record is the only source of phone, country code and display name
                    // for the message; Checks are not consulted here.
                    var userDbo = usersRepo.GetUserById(visitorUserId);

                    if (userDbo == null)
                    {
                        LogInfo(
                            $"[VM-TriggerCallback] User not found for visitorUserId={visitorUserId} — skipping PWA link.",
                            null, "HandleTriggerCallback");
                        return;
                    }

                    string countryCode = userDbo.CountryCode ?? string.Empty;
                    string mobileNumber = userDbo.MobileNumber ?? string.Empty;
                    string displayName = userDbo.DisplayName ?? string.Empty;

                    LogInfo(
                        $"[VM-TriggerCallback] Fetched user — visitorUserId={visitorUserId} " +
                        $"displayName={displayName} countryCode={countryCode} mobile={mobileNumber}",
                        null, "HandleTriggerCallback");

                    // ── Step 2: Guard — skip if phone data is missing ─────────────
                    if (string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(mobileNumber))
                    {
                        LogInfo(
                            $"[VM-TriggerCallback] Missing phone/country — skipping PWA link. " +
                            $"visitorUserId={visitorUserId}",
                            null, "HandleTriggerCallback");
                        return;
                    }

                    // ── Step 3: Get VM record for site ID ─────────────────────────
                    // Site name is resolved separately.
                    var vmRepo = new VisitorManagementRepo(_connectionString);
                    // The visitor record is found by user id, and only its SiteId is read from it.
                    var vmRecord = await vmRepo.GetSiteByVisitorUserIdAsync(visitorUserId).ConfigureAwait(false);

                    if (vmRecord == null)
                    {
                        LogInfo(
                            $"[VM-TriggerCallback] VM record not found for visitorUserId={visitorUserId} — skipping PWA link.",
                            null, "HandleTriggerCallback");
                        return;
                    }

                    // ── Step 4: Resolve site name ─────────────────────────────────
                    string siteName = await vmRepo.GetSiteNameAsync(vmRecord.SiteId).ConfigureAwait(false);

                    // ── Step 5: Get latest default batch ──────────────────────────
                    var coursesRepo = new CoursesRepo(_connectionString);
                    // The batch lookup is keyed by user, organisation and site; a null result
                    // means no link is sent.
                    var batchInfo = await coursesRepo.GetLatestDefaultBatchForUserAsync(
                        visitorUserId, orgId, vmRecord.SiteId).ConfigureAwait(false);

                    if (batchInfo == null)
                    {
                        LogInfo(
                            $"[VM-TriggerCallback] No default batch — skipping PWA link. " +
                            $"visitorUserId={visitorUserId} orgId={orgId} siteId={vmRecord.SiteId}",
                            null, "HandleTriggerCallback");
                        return;
                    }

                    // ── Step 6: Send PWA link ─────────────────────────────────────
                    string fullPhone = (countryCode + mobileNumber).Replace("+", string.Empty);

                    // fullPhone joins the country code and the number and drops every plus sign,
                    // e.g. "+61" and "400111222" become "61400111222".
                    LogInfo(
                        $"[VM-TriggerCallback] Sending PWA link — to={fullPhone} " +
                        $"visitor={displayName} site={siteName} visitorUserId={visitorUserId} " +
                        $"courseId={batchInfo.CourseId} batchId={batchInfo.BatchId}",
                        null, "HandleTriggerCallback");

                    // SendVisitorPwaLinkAsync receives the digits-only number, the display names
                    // and the ids that identify the training batch.
                    await SendVisitorPwaLinkAsync(
                        fullPhone, displayName, siteName,
                        orgId, batchInfo.CourseId, batchInfo.BatchId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogError(ex, null, "HandleTriggerCallback");
                }
            });

            return new BaseResponse(ResponseStatus.Success);
        }

        // ── Private helpers ────────────────────────────────────────────────────────

        /// <summary>
        /// Builds the 360Dialog MessageModuleApiModel payload for the PWA link.
        /// Body params: [0] = visitor name, [1] = site name, [2] = training registration URL
        /// </summary>
        private string BuildVisitorPwaLinkPayload(
            string fullPhone, string visitorName, string siteName,
            int orgId, int courseId, int batchId)
        {
            // The provider id setting becomes the numeric channelId; a missing setting converts to
            // 0, while non-numeric text throws FormatException here.
            string providerId = ConfigurationManager.AppSettings["ALRATEC-X-360WA_PROVIDER_ID"];
            int channelId = Convert.ToInt32(providerId);
            string nameSpace = AppConfig.Get("360_DIALOG_NAME_SPACE");

            // From App.config — template name registered on 360Dialog for this message flow
            string templateName = ConfigurationManager.AppSettings["VISITOR_INDUCTION_TEMPLATE_NAME"];

            // PWA base URL
            string baseUrl = ConfigurationManager.AppSettings["PWA_APP_URL"]
                              ?? string.Empty;

            // Training registration URL — construct from base URL + org/course/batch
            string trainingUrl = string.Empty;
            string pwaTrainingUrlPattern = System.Configuration.ConfigurationManager.AppSettings["PWA_TRAINING_URL"] ?? string.Empty;
            // The pattern is a composite format string with {0} for the org, {1} for the course
            // and {2} for the batch; e.g. "/train/{0}/{1}/{2}" with 7, 12, 30 gives
            // "/train/7/12/30".
            if (!string.IsNullOrEmpty(pwaTrainingUrlPattern))
            {
                try
                {
                    trainingUrl = string.Format(pwaTrainingUrlPattern, orgId, courseId, batchId);
                }
                catch (FormatException fex)
                {
                    // On a bad pattern trainingUrl stays empty, so the link falls back to the base
                    // URL alone.
                    LogInfo(
                        "[VM-Notify] Malformed PWA_TRAINING_URL — using base URL only. " +
                        $"value={pwaTrainingUrlPattern} error={fex.Message}",
                        null, "BuildVisitorPwaLinkPayload");
                }
            }
            // Plain concatenation, so the base URL and the pattern must agree on the slash between
            // them; with both settings missing, the URL parameter is an empty string.
            string trainingRegistrationUrl = baseUrl + trainingUrl;

            // The anonymous type mirrors the JSON field names of the message request; namespace
            // needs the @ prefix because it is a C# keyword.
            var payload = new
            {
                channelId = channelId,
                message = new
                {
                    to = fullPhone,
                    channel = "whatsapp",
                    type = "template",
                    template = new
                    {
                        @namespace = nameSpace,
                        name = templateName,
                        language = new { policy = "deterministic", code = "en" },
                        components = new object[]
                        {
                    new
                    {
                        // sub_type is serialised as an explicit null by the default JsonConvert
                        // settings, and the three parameters fill the template's body placeholders
                        // in order.
                        type       = "body",
                        sub_type   = default(string),
                        parameters = new object[]
                        {
                            new { type = "text", text = visitorName        },
                            new { type = "text", text = siteName           },
                            new { type = "text", text = trainingRegistrationUrl }
                        }
                    }
                }
                    }
                }
            };

            // Returns the JSON text only; sending it is left to the caller.
            return JsonConvert.SerializeObject(payload);
        }
    }
}
