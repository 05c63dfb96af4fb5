/*
 * Checks a dependency-rule request against count, range and length limits and returns the first
 * error message found, or null when everything passes. Validate checks the request-level fields
 * first and then each rule in turn through ValidateRule. Rule errors are prefixed with the rule's
 * zero-based index. ValidateRouteModule and ValidateRuleModules are separate checks for module
 * support. ValidateRuleModules leaves the support decision to a predicate supplied by the caller.
 */
using System.Collections.Generic;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Validates dependency-rule requests against size and value limits.
    /// </summary>
    public static class DependencyRuleValidator
    {
        /// <summary>
        /// Exceeding any of these limits makes the matching check return a message rather than
        /// throw.
        /// </summary>
        public const int MaxRules = 50;
        public const int MaxStatusIds = 100;
        public const int MaxCheckIds = 100;
        public const int MaxMessageLength = 500;

        /// <summary>
        /// Checks stop at the first failure, so a request with several problems reports only one of
        /// them.
        /// </summary>
        public static string Validate(ValidateDependencyRulesRequestDto request)
        {
            if (request == null || request.Rules == null)
            {
                return "Rules is required.";
            }

            // RecordId is optional, and only a supplied value of zero or below is rejected.
            if (request.RecordId.HasValue && request.RecordId.Value <= 0)
            {
                return "RecordId must be greater than 0.";
            }

            // The list size is checked before any rule is inspected. An empty list passes and
            // yields null.
            if (request.Rules.Count > MaxRules)
            {
                return $"Rules can have at most {MaxRules} items.";
            }

            // Indexes are zero-based, so a failing third rule reports "Rule 2: ..." followed by
            // the rule's own message.
            for (var i = 0; i < request.Rules.Count; i++)
            {
                var error = ValidateRule(request.Rules[i]);
                if (error != null)
                {
                    return $"Rule {i}: {error}";
                }
            }

            return null;
        }

        /// <summary>
        /// Requires the route module to have a checks table with its id and JSON columns configured.
        /// </summary>
        public static string ValidateRouteModule(int moduleId, ModuleTableConfigDbo routeConfig)
        {
            if (routeConfig == null
                || string.IsNullOrWhiteSpace(routeConfig.ChecksTable)
                || string.IsNullOrWhiteSpace(routeConfig.ChecksIdColumn)
                || string.IsNullOrWhiteSpace(routeConfig.ChecksJsonColumn))
            {
                return $"Module {moduleId} does not support dependency rules.";
            }

            return null;
        }

        /// <summary>
        /// Checks each rule's module through the <paramref name="isSupportedModule"/> predicate and
        /// reports the first rule whose module does not support dependency rules.
        /// </summary>
        public static string ValidateRuleModules(List<DependencyRuleDto> rules, System.Func<int, bool> isSupportedModule)
        {
            // Expects a non-null list with non-null elements, since rules[i].ModuleId is read
            // directly. Calling Validate first and getting null back guarantees both.
            for (var i = 0; i < rules.Count; i++)
            {
                if (!isSupportedModule(rules[i].ModuleId))
                {
                    return $"Rule {i}: {($"Module {rules[i].ModuleId} does not support dependency rules.")}";
                }
            }

            return null;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing field decides the message. Messages
        /// use the lowercase field spellings.
        /// </summary>
        private static string ValidateRule(DependencyRuleDto rule)
        {
            if (rule == null)
            {
                return "rule is required.";
            }

            if (rule.ModuleId <= 0)
            {
                return "moduleId must be greater than 0.";
            }

            if (rule.StatusIds == null || rule.StatusIds.Count == 0)
            {
                return "statusIds is required.";
            }

            if (rule.StatusIds.Count > MaxStatusIds)
            {
                return $"statusIds can have at most {MaxStatusIds} items.";
            }

            foreach (var statusId in rule.StatusIds)
            {
                if (statusId <= 0)
                {
                    return "each statusIds entry must be greater than 0.";
                }
            }

            // A null section list is skipped and an empty one passes. Each entry must parse as a
            // positive int, so "12" passes while "0" or "abc" fails.
            if (rule.SectionIds != null)
            {
                foreach (var sectionId in rule.SectionIds)
                {
                    if (!int.TryParse(sectionId, out var parsed) || parsed <= 0)
                    {
                        return "each sectionIds entry must be a positive integer.";
                    }
                }
            }

            // Check ids are optional. When present, the list is bounded in size and blank or
            // whitespace-only entries are rejected.
            if (rule.CheckIds != null)
            {
                if (rule.CheckIds.Count > MaxCheckIds)
                {
                    return $"checkIds can have at most {MaxCheckIds} items.";
                }

                foreach (var checkId in rule.CheckIds)
                {
                    if (string.IsNullOrWhiteSpace(checkId))
                    {
                        return "each checkIds entry must be a non-empty string.";
                    }
                }
            }

            // MinCount may be absent, but a supplied value of 0 or below is rejected.
            if (rule.MinCount.HasValue && rule.MinCount.Value < 1)
            {
                return "minCount must be at least 1.";
            }

            // A null message is allowed. Length counts UTF-16 chars, so 501 chars fails.
            if (rule.Message != null && rule.Message.Length > MaxMessageLength)
            {
                return $"message cannot exceed {MaxMessageLength} characters.";
            }

            return null;
        }
    }
}
