/*
 * Evaluates a batch of workflow dependency rules for one module and, when a record id is given,
 * for that saved record. EvaluateAsync first checks the payload, then opens a single MySQL
 * connection and loads the active module table configs keyed by module id. It validates the route
 * module and every rule module, reads the record's saved checks, links and linked-record state
 * types, and asks DependencyRuleEvaluator for one outcome per rule. BuildResultAsync then names
 * the failed rules and builds the response. Bad input returns 400, a missing record 404, and any
 * exception an Error status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business layer for dependency-rule checks; every call opens its own connection from the
    /// stored connection string and closes it when the call ends.
    /// </summary>
    public class WorkflowDependencyRulesBll : BaseBLL
    {
        private readonly string _connectionString;
        private readonly RequestParams _currentUserDetails;

        public WorkflowDependencyRulesBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Unified batch evaluation. The source module comes from the route and its saved checks
        /// from the record; the rule modules are validated first, then each rule is evaluated
        /// against the states of the linked records.
        /// </summary>
        public async Task<BaseResponse> EvaluateAsync(int orgId, int moduleId,
            ValidateDependencyRulesRequestDto request)
        {
            // Starts as Fail, so the 404 path can return it after setting only the message and
            // status code.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null result means the payload is acceptable; any other value is sent back as
                // the 400 message.
                string payloadError = DependencyRuleValidator.Validate(request);
                if (payloadError != null)
                    return BadRequest(response, payloadError);

                List<DependencyRuleDto> rules = request.Rules;

                //-------------- No rules means nothing to enforce. --------------
                if (rules.Count == 0)
                    return Success(response, new ValidateDependencyRulesResponseDto { IsAllowed = true });

                List<ModuleTableConfigDbo> configs;
                Dictionary<int, ModuleTableConfigDbo> configByModule;
                ModuleTableConfigDbo sourceConfig;
                string routeError;
                string activeModuleError;
                List<bool> outcomes;

                ValidateDependencyRulesResponseDto result;

                using (MySqlConnection conn = new MySqlConnection(_connectionString))
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                    WorkflowDependencyRulesRepo repo = new WorkflowDependencyRulesRepo(conn);

                    //-------------- Active modules, and the config of the source one in the route. --------------
                    configs = await repo.GetActiveModuleTableConfigsAsync().ConfigureAwait(false);
                    // Grouping keeps the first config per module id, so duplicate rows for one
                    // module cannot make ToDictionary throw.
                    configByModule = configs
                        .GroupBy(c => c.MimetoModuleId)
                        .ToDictionary(g => g.Key, g => g.First());

                    // sourceConfig stays null when the route module has no active config, and
                    // ValidateRouteModule receives that null.
                    configByModule.TryGetValue(moduleId, out sourceConfig);

                    //-------------- A record belongs to exactly one table; refuse a module without one. --------------
                    routeError = DependencyRuleValidator.ValidateRouteModule(moduleId, sourceConfig);
                    if (routeError != null)
                        return BadRequest(response, routeError);

                    //-------------- Every rule module must have a state type column to check. --------------
                    activeModuleError = DependencyRuleValidator.ValidateRuleModules(rules,
                        id => GetStateTypeColumn(configByModule, id) != null);
                    // The predicate accepts a module only if it has a config whose table name is
                    // in STATE_TYPE_COLUMN_MAP; these are the config and column lookups used later
                    // when reading states.
                    if (activeModuleError != null)
                        return BadRequest(response, activeModuleError);

                    Dictionary<int, string> mimetoNames = new Dictionary<int, string>();

                    // Maps module id to record id to state type id; the state type can be null.
                    Dictionary<int, Dictionary<int, int?>> stateTypesByModule =
                        new Dictionary<int, Dictionary<int, int?>>();
                    List<HashSet<int>> linkedIds;

                    //-------------- A brand-new form (or edit) has no saved self to look up. --------------
                    if (request.RecordId == null)
                    {
                        // One empty set per rule keeps linkedIds index-aligned with rules, which
                        // Evaluate depends on; stateTypesByModule stays empty on this path.
                        linkedIds = rules.Select(r => new HashSet<int>()).ToList();
                    }
                    else
                    {
                        int recordId = request.RecordId.Value;

                        //-------------- The source record's own checks, read from the table. --------------
                        DependencyRuleRecordChecksRow source =
                            await repo.GetRecordChecksJsonAsync(sourceConfig, recordId, orgId).ConfigureAwait(false);
                        // No checks row for this record id within orgId is reported as 404 and
                        // keeps the Fail status.
                        if (source == null)
                        {
                            response.Message = "Record not found.";
                            response.HttpStatusCode = 404;
                            return response;
                        }

                        // Unreadable or missing checks only log a warning; evaluation continues
                        // with whatever TryReadSections put in sections.
                        if (!DependencyRuleEvaluator.TryReadSections(source.ChecksJson, out JArray sections))
                            LogWarn("Saved checks are missing or not valid JSON; evaluating without the form.",
                                new Dictionary<string, object>
                                {
                                    ["OrgId"] = orgId,
                                    ["ModuleId"] = moduleId,
                                    ["RecordId"] = recordId
                                }, "EvaluateAsync");

                        //-------------- Action Trackers' module id is what decides whether a
                        // forward module-association rule applies. --------------
                        List<DependencyRuleMimetoModuleRow> activeMimetoModules = await repo.GetActiveMimetoModulesAsync().ConfigureAwait(false);

                        // Keeps the first name per module id; GetModuleName falls back to these
                        // names when configuration has no display name.
                        mimetoNames = activeMimetoModules
                            .GroupBy(m => m.Id)
                            .ToDictionary(g => g.Key, g => g.First().Name);

                        MimetoModuleNameResolver resolver = new MimetoModuleNameResolver(activeMimetoModules);
                        const string ACTION_TRACKERS = "Action Trackers";

                        // Null when no active module matches the name exactly; this value goes to
                        // both GetLinkNeeds and CollectLinkedIds.
                        int? atModuleId = resolver.ResolveExact(ACTION_TRACKERS);

                        // The callback runs with the unresolved target module name and logs it
                        // together with the org, module and record ids.
                        DependencyRuleEvaluator.Form form = DependencyRuleEvaluator.ParseForm(sections, resolver,
                            targetModule => LogWarn(
                                "Module-association target module name did not resolve; check skipped.",
                                new Dictionary<string, object>
                                {
                                    ["OrgId"] = orgId,
                                    ["ModuleId"] = moduleId,
                                    ["RecordId"] = recordId,
                                    ["TargetModule"] = targetModule
                                }, "EvaluateAsync"));

                        //-------------- Fetch only the links the rules need. --------------
                        DependencyRuleEvaluator.LinkNeeds needs = DependencyRuleEvaluator.GetLinkNeeds(
                            rules, form, atModuleId);

                        // The link query is skipped when no rule needs links; the forward module
                        // id is passed only when NeedForward is set, otherwise null.
                        List<DependencyRuleLinkRow> links = needs.Any
                            ? await repo.GetLinksAsync(orgId, moduleId, recordId,
                                    needs.NeedForward ? atModuleId : null,
                                    needs.ReverseModuleIds).ConfigureAwait(false)
                            : new List<DependencyRuleLinkRow>();

                        // Yields one set of linked record ids per rule, in the same order as
                        // rules.
                        linkedIds = DependencyRuleEvaluator.CollectLinkedIds(rules, form, links, atModuleId);

                        //-------------- Read the state types of the linked records, one query per module. --------------
                        Dictionary<int, HashSet<int>> idsByModule = new Dictionary<int, HashSet<int>>();
                        // Merges the ids of rules that share a module, so each module is queried
                        // once; for example, two rules on module 5 with ids {1,2} and {2,3} lead
                        // to one query for {1,2,3}.
                        for (int i = 0; i < rules.Count; i++)
                        {
                            if (!idsByModule.TryGetValue(rules[i].ModuleId, out HashSet<int> ids))
                            {
                                ids = new HashSet<int>();
                                idsByModule[rules[i].ModuleId] = ids;
                            }
                            ids.UnionWith(linkedIds[i]);
                        }

                        // Modules with no linked ids are skipped and so get no entry in
                        // stateTypesByModule.
                        foreach (KeyValuePair<int, HashSet<int>> entry in idsByModule.Where(e => e.Value.Count > 0))
                        {
                            // These module ids come from the rules, which the ValidateRuleModules
                            // predicate required to have a config here.
                            ModuleTableConfigDbo config = configByModule[entry.Key];

                            List<DependencyRuleRecordStateRow> states = await repo.GetRecordStateTypesAsync(
                                config.TableName, GetStateTypeColumn(configByModule, entry.Key),
                                entry.Value.ToList(), orgId).ConfigureAwait(false);

                            // If a record id comes back more than once, only its first state type
                            // is kept.
                            stateTypesByModule[entry.Key] = states
                                .GroupBy(s => s.RecordId)
                                .ToDictionary(g => g.Key, g => g.First().StateTypeId);
                        }
                    }

                    // outcomes holds one bool per rule in rule order; BuildResultAsync treats
                    // false as a failed rule.
                    outcomes = DependencyRuleEvaluator.Evaluate(rules, linkedIds, stateTypesByModule);
                    // mimetoNames stays empty when RecordId is null, so module names then come only
                    // from configuration or fall back to the id.
                    result = await BuildResultAsync(orgId, rules, outcomes, configByModule, mimetoNames).ConfigureAwait(false);
                }

                return Success(response, result);
            }
            catch (Exception ex)
            {
                // The client gets only a generic message; the exception itself goes to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "EvaluateAsync");
            }

            return response;
        }

        /// <summary>
        /// The returned rules carry the IDs they were sent with; name them from configuration and
        /// each target module's State Router so the messages read as written in Configuration.
        /// </summary>
        private async Task<ValidateDependencyRulesResponseDto> BuildResultAsync(int orgId,
            List<DependencyRuleDto> rules, List<bool> outcomes,
            Dictionary<int, ModuleTableConfigDbo> configByModule, Dictionary<int, string> mimetoNames)
        {
            //-------------- Resolve names only for the modules of failed rules without a custom message. --------------
            Dictionary<int, Dictionary<int, string>> namesByModule = new Dictionary<int, Dictionary<int, string>>();

            // The index overload pairs each rule with its outcome; Distinct means each module's
            // state names are fetched once even if several of its rules fail.
            IEnumerable<int> failedModules = rules
                .Where((rule, i) => !outcomes[i] && string.IsNullOrWhiteSpace(rule.Message))
                .Select(rule => rule.ModuleId)
                .Distinct();

            foreach (int stateModuleId in failedModules)
            {
                // The lookups run one after another, each with a new handler; the error callback
                // logs a warning with the module id and exception message.
                namesByModule[stateModuleId] = await DependencyRuleEvaluator.GetStateNamesSafeAsync(
                    () => new EntityStateWorkflowHandler().GetStateTypesAsync(orgId, stateModuleId),
                    ex => LogWarn("State Router naming call failed; using the generic status wording.",
                        new Dictionary<string, object>
                        {
                            ["OrgId"] = orgId,
                            ["ModuleId"] = stateModuleId,
                            ["Error"] = ex.Message
                        }, "BuildResultAsync")).ConfigureAwait(false);
            }

            // ToResponse asks for each rule's message by index; names is null for modules that
            // were not looked up, such as rules that passed or carry a custom message.
            return DependencyRuleEvaluator.ToResponse(outcomes,
                i => DependencyRuleEvaluator.BuildMessage(
                    rules[i],
                    GetModuleName(configByModule, mimetoNames, rules[i].ModuleId),
                    namesByModule.TryGetValue(rules[i].ModuleId, out Dictionary<int, string> names) ? names : null));
        }

        private static string GetModuleName(Dictionary<int, ModuleTableConfigDbo> configByModule,
            Dictionary<int, string> mimetoNames, int moduleId)
        {
            // Configuration's display name takes priority over the MIMETO module name; blank names in
            // either source are skipped.
            if (configByModule.TryGetValue(moduleId, out ModuleTableConfigDbo config)
                && !string.IsNullOrWhiteSpace(config.ModuleDisplayName))
                return config.ModuleDisplayName;

            // For example, module 7 with no config display name and no MIMETO name is shown as "7".
            return mimetoNames.TryGetValue(moduleId, out string name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : moduleId.ToString(); //No name known; fall back to the id
        }

        /// <summary>
        /// Returns the state type column only when the module has a config and its table name is
        /// mapped; null in every other case, which is what the rule-module check tests.
        /// </summary>
        private static string GetStateTypeColumn(Dictionary<int, ModuleTableConfigDbo> configByModule, int moduleId)
        {
            return configByModule.TryGetValue(moduleId, out ModuleTableConfigDbo config)
                && ModuleAssociationConstants.STATE_TYPE_COLUMN_MAP.TryGetValue(config.TableName, out string column)
                    ? column
                    : null;
        }

        /// <summary>
        /// Reuses the caller's response object, so any earlier data stays on it; sets Fail, the
        /// message and HTTP 400.
        /// </summary>
        private static BaseResponse BadRequest(BaseResponse response, string message)
        {
            response.Status = ResponseStatus.Fail;
            response.Message = message;
            response.HttpStatusCode = 400;
            return response;
        }

        /// <summary>
        /// Sets Success, a fixed message and the evaluation result; the HTTP status code is left as
        /// it was.
        /// </summary>
        private static BaseResponse Success(BaseResponse response, ValidateDependencyRulesResponseDto data)
        {
            response.Status = ResponseStatus.Success;
            response.Message = "Successfully evaluated dependency rules.";
            response.Data = data;
            return response;
        }
    }
}
