/*
 * Works out who still has to act on a record in its current workflow state, using the rules for
 * its category and the action history in its ActionChecks JSON. Resolve picks the applicable
 * rules, groups them by transition, and walks each transition's stages in order until it reaches
 * an unsatisfied stage. Approvals count only from the record's latest entry into the transition's
 * start state. Dynamic actors come from the record's Checks JSON through ActorFieldUsersHelper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Helpers
{
    public static class MocV2PendingWithResolver
    {
        private const string CreatorActorKey = "Creator";
        private const string StageOrderKey = "StageOrder";
        private const string UserIdKey = "UserId";
        private const string StateNameKey = "StateName";

        /// <summary>
        /// Approval rules matching the from or intermediate state take precedence. Only when none
        /// match are rules leaving the current state used, and then no history is read, so each
        /// transition reports its first stage.
        /// </summary>
        public static MocV2PendingActorsDbo Resolve(MocV2PendingRecordDbo record, List<MocV2PendingRuleDbo> allRules)
        {
            var pending = new MocV2PendingActorsDbo();
            var categoryRules = GetCategoryRules(record, allRules);
            var activeApprovals = categoryRules.Where(rule => IsRunningApproval(record, rule)).ToList();
            var activeTransitions = activeApprovals.Any()
                ? activeApprovals
                : categoryRules.Where(rule => IsInState(record, rule.FromState, rule.FromStateTypeId)).ToList();

            foreach (var transition in activeTransitions.GroupBy(rule => rule.TransitionId))
            {
                var cycleActions = activeApprovals.Any()
                    ? GetCurrentCycle(record, transition.First().FromState)
                    : new List<JObject>();
                AddActiveStage(record, transition, cycleActions, pending);
            }

            return pending;
        }

        /// <summary>
        /// Spans the whole history rather than the current cycle, and repeats are kept.
        /// </summary>
        public static IEnumerable<int> GetApprovedUserIds(MocV2PendingRecordDbo record)
        {
            return GetActions(record)
                .Where(action => (int?)action[StageOrderKey] != null)
                .Select(action => (int?)action[UserIdKey])
                .Where(userId => userId != null)
                .Select(userId => userId.Value);
        }

        /// <summary>
        /// For example, category 7 with no rules of its own falls back to every rule that has no
        /// category.
        /// </summary>
        private static List<MocV2PendingRuleDbo> GetCategoryRules(
            MocV2PendingRecordDbo record,
            List<MocV2PendingRuleDbo> allRules)
        {
            string category = record.CategoryId.ToString();
            List<MocV2PendingRuleDbo> rules = allRules.Where(rule => rule.CategoryId == category).ToList();
            return rules.Any() ? rules : allRules.Where(rule => rule.CategoryId == null).ToList();
        }

        private static bool IsRunningApproval(MocV2PendingRecordDbo record, MocV2PendingRuleDbo rule)
        {
            return rule.ApprovalMode != (int)ApprovalMode.None
                && (IsInState(record, rule.FromState, rule.FromStateTypeId)
                    || IsInState(record, rule.IntermediateState, rule.IntermediateStateTypeId));
        }

        /// <summary>
        /// Stages run from the lowest StageOrder. A stage with no approvals is reported and ends
        /// the walk. A stage with some approvals is passed over unless RequireAllActors is set; in
        /// that case its remaining actors are reported, and the walk stops if any remain. Example:
        /// stage 1 approved by user 5, stage 2 unapproved gives stage 2's actors.
        /// </summary>
        private static void AddActiveStage(
            MocV2PendingRecordDbo record,
            IEnumerable<MocV2PendingRuleDbo> transition,
            List<JObject> actions,
            MocV2PendingActorsDbo pending)
        {
            foreach (var stage in transition.GroupBy(rule => rule.StageOrder).OrderBy(group => group.Key))
            {
                MocV2PendingRuleDbo first = stage.First();
                List<int> approved = GetStageApprovers(actions, first.TriggerName, stage.Key);
                if (!approved.Any() || first.RequireAllActors)
                {
                    bool anyActorPending = false;
                    foreach (MocV2PendingRuleDbo rule in stage)
                    {
                        anyActorPending |= AddOutstandingActors(record, rule, approved, pending);
                    }

                    if (anyActorPending || !approved.Any())
                    {
                        break;
                    }
                }
            }
        }

        private static List<int> GetStageApprovers(List<JObject> actions, string triggerName, int stageOrder)
        {
            return actions
                .Where(action => IsSame((string)action["Trigger"], triggerName)
                    && (int?)action[StageOrderKey] == stageOrder)
                .Select(action => (int?)action[UserIdKey])
                .Where(userId => userId != null)
                .Select(userId => userId.Value)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// A role is satisfied by any approval in its stage, so it is listed with the approvers and
        /// counts as pending only when there are none.
        /// </summary>
        private static bool AddOutstandingActors(
            MocV2PendingRecordDbo record,
            MocV2PendingRuleDbo rule,
            List<int> approved,
            MocV2PendingActorsDbo pending)
        {
            if (rule.ActorType == (int)ActorType.Role && rule.RoleId != null)
            {
                pending.Roles.Add(new MocV2PendingRoleDbo
                {
                    RoleId = rule.RoleId.Value,
                    Name = rule.RoleName,
                    ApprovedBy = approved
                });
                return !approved.Any();
            }

            List<int> users = GetRuleUsers(record, rule).Where(userId => !approved.Contains(userId)).ToList();
            pending.UserIds.UnionWith(users);
            return users.Any();
        }

        /// <summary>
        /// A User rule without a UserId, or a static key other than Creator, yields no users.
        /// </summary>
        private static IEnumerable<int> GetRuleUsers(MocV2PendingRecordDbo record, MocV2PendingRuleDbo rule)
        {
            if (rule.ActorType == (int)ActorType.User && rule.UserId != null)
            {
                return new[] { rule.UserId.Value };
            }

            if (rule.ActorType == (int)ActorType.StaticActor && IsSame(rule.StaticActorKey, CreatorActorKey)
                && record.InitiatorUserId != null)
            {
                return new[] { record.InitiatorUserId.Value };
            }

            return rule.ActorType == (int)ActorType.DynamicActor && !string.IsNullOrWhiteSpace(rule.DynamicActorKey)
                ? ActorFieldUsersHelper.GetUserIds(ParseObject(record.Checks), rule.DynamicActorKey)
                : Enumerable.Empty<int>();
        }

        /// <summary>
        /// Finds the latest entry into startState: a stage-less action in that state whose
        /// predecessor was in another state. States A, A(stage 1), B, A, A(stage 1) give start
        /// index 3. With no match, the whole history is used.
        /// </summary>
        private static List<JObject> GetCurrentCycle(MocV2PendingRecordDbo record, string startState)
        {
            List<JObject> actions = GetActions(record);
            int startIndex = 0;
            for (int index = 0; index < actions.Count; index++)
            {
                if ((int?)actions[index][StageOrderKey] == null
                    && IsSame((string)actions[index][StateNameKey], startState)
                    && (index == 0 || !IsSame((string)actions[index - 1][StateNameKey], startState)))
                {
                    startIndex = index;
                }
            }

            return actions.Skip(startIndex).ToList();
        }

        /// <summary>
        /// A missing or non-array ActionsTaken gives an empty list, and entries that are not
        /// objects are dropped.
        /// </summary>
        private static List<JObject> GetActions(MocV2PendingRecordDbo record)
        {
            return ParseObject(record.ActionChecks)["ActionsTaken"] is JArray actions
                ? actions.OfType<JObject>().ToList()
                : new List<JObject>();
        }

        /// <summary>
        /// Blank or unreadable JSON becomes an empty object. Date parsing is off, so dates stay
        /// strings.
        /// </summary>
        private static JObject ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new JObject();
            }

            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    return JObject.Load(reader);
                }
            }
            catch (JsonReaderException)
            {
                return new JObject();
            }
        }

        /// <summary>
        /// A rule with neither a state type id nor a name never matches.
        /// </summary>
        private static bool IsInState(MocV2PendingRecordDbo record, string stateName, int? stateTypeId)
        {
            return (stateTypeId != null && stateTypeId == record.StateTypeId)
                || IsSame(stateName, record.State);
        }

        private static bool IsSame(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left)
                && string.Equals(left.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
