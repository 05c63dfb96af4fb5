using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Exceptions;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Dependency rule evaluation for workflow state changes:
    ///   1. INPUT — a read-only walk of the form's checks.json (<see cref="ParseForm"/>) that lifts the
    ///      Section navigation-flag tokens (AllowTaskAssociationV2 / ShowAllActionTrackersOfRecord /
    ///      V2ListModuleKey / AllowTaskListPageIntegrationV2) and every module-association check (Type
    ///      `module-association`, target resolved to a ModuleId by <see cref="MimetoModuleNameResolver"/>).
    ///   2. DATA — which links must be fetched, the linked record ids per rule, the every-rule evaluation,
    ///      and the failed-rule messages.
    /// </summary>
    public static class DependencyRuleEvaluator
    {
        private const string ModuleAssociationType = "module-association";
        private const string ActionTrackerListKey = "action-tracker-v2";

        // ===== INPUT =====

        /// <summary>
        /// Read the Sections array of a checks.json document (either a root object with "Sections" or a root array).
        /// </summary>
        public static bool TryReadSections(string checksJson, out JArray sections)
        {
            sections = null;
            if (string.IsNullOrWhiteSpace(checksJson))
            {
                return false;
            }

            JToken root;
            try
            {
                root = JToken.Parse(checksJson);
            }
            catch (JsonReaderException)
            {
                return false;
            }

            // A root object without a Sections array is not retried as an array; either shape
            // yields null when no array is found, so the method returns false.
            sections = (root as JObject)?["Sections"] as JArray ?? root as JArray;
            return sections != null;
        }

        /// <summary>
        /// Walk a parsed checks.json array into the form tree. <paramref name="onUnresolvedTargetModule"/>
        /// is called for each target module name the resolver could not match.
        /// </summary>
        public static Form ParseForm(JArray sections, MimetoModuleNameResolver resolver, Action<string> onUnresolvedTargetModule)
        {
            var form = new Form();
            if (sections == null)
            {
                return form;
            }

            // Module-association checks, keyed by their check id.
            var checks = ModuleAssociationHelper.ExtractModuleAssociationChecks(sections);
            // Check ids are matched case-sensitively, and repeated checks with the same id merge
            // their target record ids with duplicates removed.
            var valuesByCheckId = checks
                .GroupBy(c => c.CheckId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.SelectMany(c => c.TargetRecordIds).Distinct().ToList(), StringComparer.Ordinal);

            foreach (var token in sections)
            {
                // Non-object entries in the Sections array are skipped rather than failing the
                // whole parse.
                if (!(token is JObject section))
                {
                    continue;
                }

                var s = new FormSection
                {
                    SectionId = ReadPositiveInt(section["SectionId"]),
                    AllowTaskAssociationV2 = ReadBool(section["AllowTaskAssociationV2"]),
                    ShowAllActionTrackersOfRecord = ReadBool(section["ShowAllActionTrackersOfRecord"]),
                    ListModuleKey = ReadListModuleKey(section)
                };
                // Unknown list keys leave ListModuleId null, so such a section never matches a
                // rule's module for reverse links.
                if (s.ListModuleKey != null && ModuleAssociationConstants.V2_LIST_MODULE_KEY_MAP.TryGetValue(s.ListModuleKey, out var mimetoName))
                {
                    s.ListModuleId = resolver.ResolveExact(mimetoName);
                }

                if (section["Checks"] is JArray sectionChecks)
                {
                    foreach (var check in sectionChecks)
                    {
                        var fc = ParseModuleAssociationCheck(check, resolver, onUnresolvedTargetModule, valuesByCheckId);
                        if (fc != null)
                        {
                            s.Checks.Add(fc);
                        }
                    }
                }

                form.Sections.Add(s);
            }

            return form;
        }

        // ===== DATA =====

        /// <summary>Which record links the batch fetch must pull.</summary>
        public class LinkNeeds
        {
            public bool NeedForward { get; set; }
            public List<int> ReverseModuleIds { get; set; } = new List<int>();
            public bool Any => NeedForward || ReverseModuleIds.Count > 0;
        }

        public static LinkNeeds GetLinkNeeds(List<DependencyRuleDto> rules, Form form, int? atModuleId)
        {
            var needs = new LinkNeeds();
            var reverseModules = new HashSet<int>();
            foreach (var rule in rules)
            {
                // Rules with CheckIds read only the form's checks in CollectLinkedIds, so they
                // never need forward or reverse links fetched.
                if (HasItems(rule.CheckIds))
                {
                    continue;
                }

                if (atModuleId.HasValue && rule.ModuleId == atModuleId.Value)
                {
                    needs.NeedForward = true;
                }

                // Must match the reverse-link condition in CollectLinkedIds, or the fetch would
                // omit rows that the collection step expects.
                if (!HasItems(rule.SectionIds) || ChosenSections(rule, form).Any(s => s.ListModuleId == rule.ModuleId))
                {
                    reverseModules.Add(rule.ModuleId);
                }
            }
            // Sorted so the fetch request lists modules in a stable order regardless of rule
            // order.
            needs.ReverseModuleIds = reverseModules.OrderBy(id => id).ToList();
            return needs;
        }

        /// <summary>
        /// The linked target-record ID set of each rule, in rule order. Rules with CheckIds read only
        /// those checks; all other rules read the chosen sections' checks and the record links.
        /// </summary>
        public static List<HashSet<int>> CollectLinkedIds(List<DependencyRuleDto> rules, Form form, List<DependencyRuleLinkRow> links, int? atModuleId)
        {
            form = form ?? new Form();
            links = links ?? new List<DependencyRuleLinkRow>();
            var collected = new List<HashSet<int>>();
            foreach (var rule in rules)
            {
                var hs = new HashSet<int>();
                // Added before filling so the result stays index-aligned with rules, including
                // rules that collect nothing.
                collected.Add(hs);
                var module = rule.ModuleId;

                // (1) V2 — every listed check of the form whose TargetModuleId is this module.
                if (HasItems(rule.CheckIds))
                {
                    var wanted = new HashSet<string>(rule.CheckIds, StringComparer.Ordinal);
                    foreach (var c in form.Sections.SelectMany(s => s.Checks))
                    {
                        if (wanted.Contains(c.Id) && c.TargetModuleId == module)
                        {
                            hs.UnionWith(c.Values);
                        }
                    }
                    continue;
                }

                // (2) Legacy — checks of the chosen sections, then forward and reverse links.
                bool allSections = !HasItems(rule.SectionIds);
                var chosen = ChosenSections(rule, form);

                foreach (var c in chosen.SelectMany(s => s.Checks))
                {
                    if (c.TargetModuleId == module)
                    {
                        hs.UnionWith(c.Values);
                    }
                }

                // Forward links of the current record into the rule's module.
                if (atModuleId.HasValue && module == atModuleId.Value)
                {
                    // Deferred query, enumerated once by whichever branch below runs.
                    var forms = links.Where(l => l.Direction == "F" && l.ModuleId == module);
                    // Reading all sections, or any chosen section set to show all trackers, takes
                    // every forward link; otherwise only links stamped with a chosen
                    // action-tracker section id count, and links without a section id are dropped.
                    if (allSections || chosen.Any(s => s.ShowAllActionTrackersOfRecord))
                    {
                        hs.UnionWith(forms.Select(l => l.RecordId));
                    }
                    else
                    {
                        var atSectionIds = new HashSet<int>(chosen.Where(s => s.LinksActionTrackers && s.SectionId.HasValue).Select(s => s.SectionId.Value));
                        hs.UnionWith(forms.Where(l => l.SectionId.HasValue && atSectionIds.Contains(l.SectionId.Value)).Select(l => l.RecordId));
                    }
                }

                // Reverse links from the rule's module.
                if (allSections || chosen.Any(s => s.ListModuleId == module))
                {
                    hs.UnionWith(links.Where(l => l.Direction == "R" && l.ModuleId == module).Select(l => l.RecordId));
                }
            }
            return collected;
        }

        /// <summary>
        /// Evaluate every rule in order. <paramref name="stateTypesByModule"/> holds the statuses of the
        /// linked records per module; linked ids absent from it are not counted, records with no status
        /// are counted but never match. Modules with no entry fall back to empty.
        /// </summary>
        public static List<bool> Evaluate(List<DependencyRuleDto> rules, List<HashSet<int>> linkedIds, Dictionary<int, Dictionary<int, int?>> stateTypesByModule)
        {
            var outcomes = new List<bool>();
            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                // A module absent from the map acts like an empty map: no ids are counted for that
                // rule.
                if (stateTypesByModule == null
                    || !stateTypesByModule.TryGetValue(rule.ModuleId, out var statesByRecordId))
                {
                    statesByRecordId = new Dictionary<int, int?>();
                }
                // A missing or short linkedIds list is treated as no linked records, which still
                // passes an "all" rule.
                var ids = linkedIds != null && i < linkedIds.Count && linkedIds[i] != null ? linkedIds[i] : new HashSet<int>();
                var statusIds = new HashSet<int>(rule.StatusIds);
                int linked = 0, inStatus = 0;
                foreach (int recordId in ids)
                {
                    // Ids missing from the status map are skipped entirely, so they count toward
                    // neither total and cannot fail an "all" rule; an id present with a null
                    // status raises linked but never inStatus.
                    if (statesByRecordId.TryGetValue(recordId, out var stateTypeId))
                    {
                        linked++;
                        if (stateTypeId.HasValue && statusIds.Contains(stateTypeId.Value))
                        {
                            inStatus++;
                        }
                    }
                }
                // With MinCount set, only the count of linked records in a required status
                // matters; without it, every linked record must be in one, so a rule with no
                // linked records passes (0 == 0). Example: 3 linked, 2 in status, MinCount 2
                // passes, no MinCount fails.
                outcomes.Add(rule.MinCount.HasValue ? inStatus >= rule.MinCount.Value : inStatus == linked);
            }
            return outcomes;
        }

        /// <summary>IsAllowed plus the per-rule message for every failed rule.</summary>
        public static ValidateDependencyRulesResponseDto ToResponse(List<bool> outcomes, Func<int, string> failedMessage)
        {
            // All() on an empty outcome list is true, so no rules means the change is allowed.
            var response = new ValidateDependencyRulesResponseDto { IsAllowed = outcomes.All(o => o) };
            for (int i = 0; i < outcomes.Count; i++)
            {
                response.RuleResults.Add(new DependencyRuleResultDto
                {
                    Index = i,
                    IsMet = outcomes[i],
                    Message = outcomes[i] ? null : failedMessage(i)
                });
            }
            return response;
        }

        /// <summary>
        /// The failed-case message: the rule's authored message when present, else
        /// MinCount ? "At least {min} linked {module}..." : "All linked {module}..." composed from the
        /// module name and the required statuses ("the required status" when a status id is unresolved).
        /// </summary>
        public static string BuildMessage(DependencyRuleDto rule, string moduleName, IDictionary<int, string> stateNames)
        {
            if (!string.IsNullOrWhiteSpace(rule.Message))
            {
                return rule.Message;
            }

            string stateList = "the required status";
            // Names are used only if every status id resolves; one missing id falls back to the
            // generic phrase for the whole list instead of a partial one.
            if (stateNames != null && rule.StatusIds.All(stateNames.ContainsKey))
            {
                stateList = string.Join(" / ", rule.StatusIds.Select(id => stateNames[id]));
            }

            if (!rule.MinCount.HasValue)
            {
                return $"All linked {moduleName} records must be in {stateList}.";
            }
            // Singular wording only for exactly 1; 0 and larger counts use the plural form.
            return rule.MinCount.Value == 1
                ? $"At least 1 linked {moduleName} record must be in {stateList}."
                : $"At least {rule.MinCount.Value} linked {moduleName} records must be in {stateList}.";
        }

        /// <summary>WorkflowState (status) type names by id; null on failure.</summary>
        public static async Task<Dictionary<int, string>> GetStateNamesSafeAsync(
            Func<Task<List<WorkflowStateTypeDto>>> fetchStateTypes,
            Action<Exception> onFailure)
        {
            List<WorkflowStateTypeDto> stateTypes;
            try
            {
                stateTypes = await fetchStateTypes().ConfigureAwait(false);
            }
            catch (Exception ex) when (IsStateRouterFailure(ex))
            {
                onFailure?.Invoke(ex);
                return null; // signals failure to the caller
            }

            // A null list is reported the same way as a failure, but without calling onFailure.
            if (stateTypes == null)
            {
                return null;
            }
            // Entries with blank names are dropped and, for duplicate ids, the first named entry
            // wins, so the lookup never throws on duplicates.
            return stateTypes
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name))
                .GroupBy(t => t.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);
        }

        private static bool IsStateRouterFailure(Exception ex)
        {
            return ex is UpstreamServiceException
                || ex is HttpRequestException
                || ex is TaskCanceledException
                || ex is JsonException;
        }

        private static FormCheck ParseModuleAssociationCheck(JToken check, MimetoModuleNameResolver resolver, Action<string> onUnresolvedTargetModule, Dictionary<string, List<int>> valuesByCheckId)
        {
            if (check == null || check.Type != JTokenType.Object)
            {
                return null;
            }
            // Type comparison ignores case, but the Id is kept exactly as written because value
            // lookup is ordinal.
            string type = check["Type"]?.ToString() ?? string.Empty;
            string id = check["Id"]?.ToString();
            if (!string.Equals(type, ModuleAssociationType, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            var targetModuleName = check["CheckConfiguration"]?["ModuleAssociationConfiguration"]?["targetModule"]?.ToString();
            int? targetModuleId = null;
            if (!string.IsNullOrWhiteSpace(targetModuleName))
            {
                // Target modules use loose resolution while section list modules use exact
                // resolution; a name that fails to resolve keeps the check with a null target, so
                // it never matches a rule's module.
                targetModuleId = resolver.ResolveLoose(targetModuleName);
                if (!targetModuleId.HasValue)
                {
                    onUnresolvedTargetModule?.Invoke(targetModuleName);
                }
            }

            return new FormCheck
            {
                Id = id,
                TargetModuleId = targetModuleId,
                Values = valuesByCheckId.TryGetValue(id, out var values) ? values : new List<int>()
            };
        }

        /// <summary>The form's Sections that the rule reads links from (every Section when SectionIds is empty).</summary>
        private static List<FormSection> ChosenSections(DependencyRuleDto rule, Form form)
        {
            if (form == null)
            {
                return new List<FormSection>();
            }
            // An empty SectionIds means every section; the live form list is returned, not a copy.
            if (!HasItems(rule.SectionIds))
            {
                return form.Sections;
            }
            var sectionIds = new HashSet<int>();
            foreach (var s in rule.SectionIds)
            {
                // Section ids that are not integers are ignored, so a rule listing only such ids
                // chooses no sections rather than all of them.
                if (int.TryParse(s, out var id))
                {
                    sectionIds.Add(id);
                }
            }
            return form.Sections.Where(s => s.SectionId.HasValue && sectionIds.Contains(s.SectionId.Value)).ToList();
        }

        /// <summary>Section list-module token: V2ListModuleKey (string) wins; AllowTaskListPageIntegrationV2 alone ⇒ action-tracker-v2.</summary>
        private static string ReadListModuleKey(JObject section)
        {
            // Only a string token counts; a non-string or blank key falls through to the
            // AllowTaskListPageIntegrationV2 flag.
            string key = section["V2ListModuleKey"] is JToken t && t.Type == JTokenType.String ? section["V2ListModuleKey"].ToString().Trim() : null;
            if (!string.IsNullOrEmpty(key))
            {
                return key;
            }
            return ReadBool(section["AllowTaskListPageIntegrationV2"]) ? ActionTrackerListKey : null;
        }

        private static bool ReadBool(JToken token)
        {
            if (token == null)
            {
                return false;
            }
            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }
            // Accepts a JSON boolean or a string that bool.TryParse reads as true, such as "True";
            // anything else, including numbers, is false.
            return token.Type == JTokenType.String && bool.TryParse(token.ToString(), out var b) && b;
        }

        private static int? ReadPositiveInt(JToken token)
        {
            // Zero, negative or unparsable values give null, and such sections can never be chosen
            // by SectionIds.
            return token != null && int.TryParse(token.ToString(), out var id) && id > 0 ? id : (int?)null;
        }

        private static bool HasItems<T>(List<T> list) => list != null && list.Count > 0;

        /// <summary>One module-association check: its id, target module, and the record ids it links.</summary>
        public class FormCheck
        {
            public string Id { get; set; }
            public int? TargetModuleId { get; set; }
            public List<int> Values { get; set; } = new List<int>();
        }

        /// <summary>One form Section, with the navigation-flag tokens parsed off checks.json.</summary>
        public class FormSection
        {
            public int? SectionId { get; set; }
            public bool AllowTaskAssociationV2 { get; set; }
            public bool ShowAllActionTrackersOfRecord { get; set; }
            public string ListModuleKey { get; set; }
            public int? ListModuleId { get; set; }
            /// <summary>The section links action trackers.</summary>
            public bool LinksActionTrackers => AllowTaskAssociationV2
                                               || string.Equals(ListModuleKey, ActionTrackerListKey, StringComparison.Ordinal);
            public List<FormCheck> Checks { get; set; } = new List<FormCheck>();
        }

        /// <summary>The rule form's checks.json tree.</summary>
        public class Form
        {
            public List<FormSection> Sections { get; set; } = new List<FormSection>();
        }
    }
}
