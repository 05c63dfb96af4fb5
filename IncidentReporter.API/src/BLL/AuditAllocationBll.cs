/*
 * Works out which users can be allocated to one audit check and labels each user as eligible or
 * not. GetEligibleUsersAsync checks the request and resolves three module ids by name. It then
 * loads the rule JSON, either from the audit's stored checks or from the category configuration,
 * and reads the allocation context from it. If the check has no allocation entry, candidates are
 * listed with no date window. Otherwise a date range is resolved in the organisation's time zone
 * and handed to the evaluator. Expected failures come back as a BaseResponse carrying Message and
 * HttpStatusCode, not as exceptions.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.AuditV2;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public class AuditAllocationBll : BaseBLL
    {
        /// <summary>
        /// Each repository and the evaluator are built fresh from this string on every call, so the
        /// instance keeps no other state between requests.
        /// </summary>
        private readonly string _connectionString;

        public AuditAllocationBll(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// All three names must resolve; if any lookup returns no id the whole result is null,
        /// which GetEligibleUsersAsync reports as "not set up".
        /// </summary>
        public static async Task<AllocationModuleIds> ResolveModuleIdsAsync(string connectionString)
        {
            SkillsRepo repo = new SkillsRepo(connectionString);
            int? skills = await repo.GetMimetoModuleIdByNameAsync("Skills").ConfigureAwait(continueOnCapturedContext: false);
            int? users = await repo.GetMimetoModuleIdByNameAsync("Users").ConfigureAwait(continueOnCapturedContext: false);
            int? audit = await repo.GetMimetoModuleIdByNameAsync("Audit V2").ConfigureAwait(continueOnCapturedContext: false);
            if (!skills.HasValue || !users.HasValue || !audit.HasValue)
            {
                return null;
            }
            return new AllocationModuleIds
            {
                SkillsModuleId = skills.Value,
                UsersModuleId = users.Value,
                AuditModuleId = audit.Value,
            };
        }

        public async Task<BaseResponse> GetEligibleUsersAsync(int orgId, EligibleUsersRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only CheckId is required here; dates, site, audit and category are optional at
                // this point.
                if (request == null || string.IsNullOrWhiteSpace(request.CheckId))
                {
                    return Fail(response, "Invalid request payload. Missing required fields.", 400);
                }

                AllocationModuleIds moduleIds = await ResolveModuleIdsAsync(_connectionString).ConfigureAwait(continueOnCapturedContext: false);
                if (moduleIds == null)
                {
                    return Fail(response, "Skills allocation is not set up.", 400);
                }

                // Null covers three cases: an AuditId for an audit that is not in this
                // organisation, a missing category configuration, and a configuration with no
                // text. All three become the same 404.
                string ruleSourceJson = await LoadRuleSourceAsync(orgId, moduleIds, request).ConfigureAwait(continueOnCapturedContext: false);
                if (ruleSourceJson == null)
                {
                    return Fail(response, "Audit v2 not found by given ID", 404);
                }
                // Malformed JSON throws here and ends up in the catch below as an Error, not a
                // 400.
                JToken ruleSource = ParseJson(ruleSourceJson);
                AllocationContext context = AllocationHelper.Read(ruleSource, moduleIds);

                // If allocation is off, or this check has no user entry, the check must still
                // exist somewhere in the rule source. When it does, candidates are listed with no
                // date window, no excluded audit and an empty context. That leaves nothing for the
                // evaluator's date-based rules to use.
                if (!context.HasAllocation || !context.UsersChecks.ContainsKey(request.CheckId))
                {
                    if (AllocationHelper.FindCheck(AllocationHelper.EnumerateChecks(ruleSource), request.CheckId) == null)
                    {
                        return Fail(response, string.Format("Check '{0}' was not found.", request.CheckId), 400);
                    }
                    response.Data = await BuildEligibleUsersAsync(new AllocationCheckInput
                    {
                        OrgId = orgId,
                        Context = context.HasAllocation ? context : new AllocationContext(),
                        ModuleIds = moduleIds,
                        CheckId = request.CheckId,
                    }, request).ConfigureAwait(continueOnCapturedContext: false);
                    response.Status = ResponseStatus.Success;
                    return response;
                }

                // The organisation's time zone is used both to turn the requested dates into UTC
                // and for the evaluator's later day handling.
                string timeZoneId = new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId);
                AllocationDates dates = AllocationHelper.GetDatesFromValues(ruleSource, context, request.FromDate, request.ToDate, timeZoneId);
                // A start equal to the end passes, so a single instant or day is valid. Only a
                // missing bound or an end before the start is rejected.
                if (!dates.StartUtc.HasValue || !dates.EndUtc.HasValue || dates.EndUtc.Value < dates.StartUtc.Value)
                {
                    return Fail(response, "A valid FromDate and ToDate are required.", 400);
                }

                AllocationCheckInput input = new AllocationCheckInput
                {
                    OrgId = orgId,
                    SiteId = request.SiteId,
                    Context = context,
                    ModuleIds = moduleIds,
                    CheckId = request.CheckId,
                    FromUtc = dates.StartUtc.Value,
                    ToUtc = dates.EndUtc.Value,
                    TimeZoneId = timeZoneId,
                    ExcludeAuditId = request.AuditId ?? 0,
                    HoldsDays = true,
                };
                response.Data = await BuildEligibleUsersAsync(input, request).ConfigureAwait(continueOnCapturedContext: false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, null, "GetEligibleUsersAsync");
            }
            return response;
        }

        private async Task<string> LoadRuleSourceAsync(int orgId, AllocationModuleIds moduleIds, EligibleUsersRequestDto request)
        {
            // The audit's own stored checks win only when their text contains
            // "AllocationConfiguration", and this is a plain substring test. An existing audit
            // without that text falls through to the category configuration. A missing audit
            // returns null at once, with no fallback.
            if (request.AuditId.HasValue)
            {
                AuditV2Repo repo = new AuditV2Repo(_connectionString);
                AuditV2Dbo audit = await repo.GetAuditV2RecordByIdAsync(orgId, request.AuditId.Value).ConfigureAwait(continueOnCapturedContext: false);
                if (audit == null)
                {
                    return null;
                }
                AuditV2ChecksDbo header = await repo.GetAuditChecksAsync(request.AuditId.Value).ConfigureAwait(continueOnCapturedContext: false);
                if (header?.Checks != null && header.Checks.Contains("AllocationConfiguration"))
                {
                    return header.Checks;
                }
            }

            CategoryConfigurationsDbo config = await new CategoryConfigurationsRepo(_connectionString).GetCategoryConfigurationByIdAsync(orgId, moduleIds.AuditModuleId, request.CategoryId).ConfigureAwait(continueOnCapturedContext: false);
            return config?.Configuration;
        }

        private async Task<EligibleUsersResponseDto> BuildEligibleUsersAsync(AllocationCheckInput input, EligibleUsersRequestDto request)
        {
            // The filters come from the request, not from input. So the site filter still applies
            // on the no-allocation path, where input.SiteId is not set.
            List<AllocationUserRow> candidates = await new AllocationRepo(_connectionString).GetCandidateUsersAsync(input.OrgId, request.SiteId, request.SearchText, request.EligibilityRoleIds, request.DepartmentIds).ConfigureAwait(continueOnCapturedContext: false);
            List<AllocationConflictDto> conflicts = await new AllocationEvaluator(_connectionString).EvaluateAsync(input, candidates.Select((AllocationUserRow c) => c.UserId).ToList()).ConfigureAwait(continueOnCapturedContext: false);
            // A user with no conflicts gets an empty group from the lookup, so every candidate
            // gets a list and none are skipped.
            ILookup<int, AllocationConflictDto> byUser = conflicts.ToLookup((AllocationConflictDto c) => c.UserId);
            // OrderBy is stable, so users keep the repository's order within each status. For
            // example, candidates A (Unavailable), B (Eligible), C (Eligible) come out as B, C, A.
            List<EligibleUserDto> users = candidates.Select((AllocationUserRow c) => ToEligibleUser(c, byUser[c.UserId].ToList())).OrderBy((EligibleUserDto u) => StatusOrder(u.Status)).ToList();
            return new EligibleUsersResponseDto
            {
                Users = users,
                TotalCount = users.Count,
            };
        }

        /// <summary>
        /// An InsufficientSkill conflict outranks all others. For example, conflicts with rules "X"
        /// and "InsufficientSkill" give InsufficientSkill; any other non-empty list gives
        /// Unavailable.
        /// </summary>
        private static EligibleUserDto ToEligibleUser(AllocationUserRow user, List<AllocationConflictDto> conflicts)
        {
            string status = "Eligible";
            if (conflicts.Any((AllocationConflictDto c) => c.Rule == "InsufficientSkill"))
            {
                status = "InsufficientSkill";
            }
            else if (conflicts.Count > 0)
            {
                status = "Unavailable";
            }
            return new EligibleUserDto
            {
                UserId = user.UserId,
                Name = user.DisplayName,
                Email = user.Email,
                Status = status,
            };
        }

        /// <summary>
        /// Eligible sorts as 0 and Unavailable as 1. Any other value, including InsufficientSkill,
        /// sorts last as 2.
        /// </summary>
        private static int StatusOrder(string status)
        {
            if (!(status == "Eligible"))
            {
                if (status == "Unavailable")
                {
                    return 1;
                }
                return 2;
            }
            return 0;
        }

        private static JToken ParseJson(string json)
        {
            return JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings
            {
                // Keep date-like string values exactly as entered instead of
                // letting Newtonsoft convert them to dates.
                DateParseHandling = DateParseHandling.None,
            });
        }

        /// <summary>
        /// The response passed in is changed and returned, so callers can return the result
        /// directly. Status is forced back to Fail even if it was set earlier.
        /// </summary>
        private static BaseResponse Fail(BaseResponse response, string message, int httpStatusCode)
        {
            response.Status = ResponseStatus.Fail;
            response.Message = message;
            response.HttpStatusCode = httpStatusCode;
            return response;
        }
    }
}
