/*
 * Builds, for each organisation, the report configurations kept as JSON in its settings row, and
 * attaches to each configuration the users who hold the role ids it lists. Both public methods
 * take the same path: load every settings row, deserialize the JSON, gather the distinct role ids,
 * fetch the matching users once per organisation, turn their comma-separated site ids into lists,
 * then give each configuration its users grouped by role. Testing recipients are returned through
 * the out dictionary and are merged by UserId and email when an organisation id repeats. Any
 * exception is logged, and both dictionaries come back empty.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class FetchOrgReportConfiguration : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Failures go to the logger named "ExceptionLogger" rather than to the class logger.
        /// </summary>
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        /// <summary>
        /// Every repository the methods create uses this connection string.
        /// </summary>
        private readonly string _connectionString;

        public FetchOrgReportConfiguration(string connectionString = null)
        {
            // A null argument falls back to the CONNECTION_STRING config value, while an empty
            // string is kept as given.
            _connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        /// <summary>
        /// Returns organisation id to report configurations. The out dictionary gets organisation
        /// id to testing recipients, but only for organisations that reach the recipient step.
        /// </summary>
        public Dictionary<int, List<ReportConfigurationDBO>> FetchOrgLevelReportConfiguration(out Dictionary<int, List<TestRecipentsConfig>> orgLevelTestRecipents)
        {
            // One try block wraps the whole loop, so bad JSON, a non-numeric site id or a
            // repository error in any organisation discards the results of every organisation.
            try
            {
                var UsersRepo = new UsersRepo(_connectionString);
                var orgRepo = new OrganisationRepo(_connectionString);

                orgLevelTestRecipents = new Dictionary<int, List<TestRecipentsConfig>>();

                var orgLevelReportConfigurations = new Dictionary<int, List<ReportConfigurationDBO>>();
                var allOrgWiseOrganisationSettings = orgRepo.GetAllOrgOrganisationSettings();
                foreach (var orgWiseSetting in allOrgWiseOrganisationSettings)
                {
                    // Null rows and rows with blank JSON are skipped before deserializing, so
                    // DeserializeObject only ever sees non-blank text.
                    if (string.IsNullOrWhiteSpace(orgWiseSetting?.AdditionalSettingsJson))
                    {
                        continue;
                    }

                    orgWiseSetting.AdditionalSettings = JsonConvert.DeserializeObject<AdditionalSettings>(orgWiseSetting.AdditionalSettingsJson);

                    // A null ReportConfiguration skips the row, but an empty list passes. It then
                    // yields no role ids and is stored as it is.
                    if (!orgWiseSetting.OrganisationId.HasValue || orgWiseSetting.AdditionalSettings?.ReportConfiguration == null)
                    {
                        continue;
                    }

                    var orgId = orgWiseSetting.OrganisationId.Value;
                    var reportConfigurations = orgWiseSetting.AdditionalSettings.ReportConfiguration;
                    // Gathers the role ids of all configurations without duplicates so users are
                    // fetched in one repository call per organisation; for example [1,2] and [2,3]
                    // give [1,2,3].
                    var roleIds = reportConfigurations
                        .Where(c => c.MimetoRoleId != null)
                        .SelectMany(c => c.MimetoRoleId)
                        .Distinct()
                        .ToList();

                    // With no role ids the configurations are stored unchanged, and continue also
                    // skips the testing-recipient step, so such an organisation never gets an
                    // entry in the out dictionary.
                    if (roleIds.Count == 0)
                    {
                        orgLevelReportConfigurations[orgId] = reportConfigurations;
                        continue;
                    }

                    var users = UsersRepo.GetUsersByOrganisationAndRole(orgId, roleIds);
                    foreach (var user in users)
                    {
                        if (!string.IsNullOrWhiteSpace(user.StringUserSiteIds))
                        {
                            // "3, 7,,12" becomes [3,7,12]: the empty entry is dropped and spaces
                            // are trimmed. A non-numeric piece makes int.Parse throw, and the
                            // outer catch then empties both results.
                            user.SiteIds = user.StringUserSiteIds
                                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => int.Parse(s.Trim()))
                                .ToList();

                            // After parsing, the raw text is cleared so that only SiteIds carries
                            // the sites.
                            user.StringUserSiteIds = string.Empty;
                        }
                        else
                        {
                            // Users without site text get an empty list, so SiteIds is never null
                            // after this loop.
                            user.SiteIds = new List<int>();
                        }
                    }
                    // Keys are the users' RoleId values. A role with no users has no key, which
                    // the lookup below handles.
                    var usersByRole = users.GroupBy(u => u.RoleId).ToDictionary(g => g.Key, g => g.ToList());

                    foreach (var config in reportConfigurations)
                    {
                        if (config.MimetoRoleId != null)
                        {
                            // Each distinct role id of the configuration maps to its users, or to
                            // an empty list; MimetoRoleId [2,5,2] with users only in role 2 gives
                            // {2: those users, 5: []}. Configurations that share a role get the
                            // same list instance.
                            config.UsersByMimetoRoleId = config.MimetoRoleId.Distinct().ToDictionary(r => r, r => usersByRole.ContainsKey(r) ? usersByRole[r] : new List<UserDBO>());
                        }
                    }
                    // Null or empty recipient lists leave the out dictionary untouched for this
                    // row.
                    if (orgWiseSetting.AdditionalSettings.TestingRecipents != null && orgWiseSetting.AdditionalSettings.TestingRecipents.Any())
                    {
                        if (!orgLevelTestRecipents.ContainsKey(orgId))
                        {
                            // The first row for an organisation id stores its recipient list
                            // itself, and later rows with the same id add to that same list.
                            orgLevelTestRecipents[orgId] = orgWiseSetting.AdditionalSettings.TestingRecipents;
                        }
                        else
                        {
                            var existingRecipients = orgLevelTestRecipents[orgId];

                            foreach (var newRecipient in orgWiseSetting.AdditionalSettings.TestingRecipents)
                            {
                                // A recipient counts as a duplicate only when both UserId and
                                // email match, and == compares the email strings by exact case.
                                if (!existingRecipients.Any(x =>
                                    x.UserId == newRecipient.UserId &&
                                    x.RecepientEmailAddress == newRecipient.RecepientEmailAddress))
                                {
                                    existingRecipients.Add(newRecipient);
                                }
                            }

                            orgLevelTestRecipents[orgId] = existingRecipients;
                        }
                    }

                    // A later row with the same organisation id replaces the configurations stored
                    // earlier, while its testing recipients are merged above.
                    orgLevelReportConfigurations[orgId] = reportConfigurations;

                }

                return orgLevelReportConfigurations;
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex, "Failed to fetch report configuration");
                orgLevelTestRecipents = new Dictionary<int, List<TestRecipentsConfig>>();
                // Both results are reset here, so callers get empty dictionaries rather than
                // partial ones.
                return new Dictionary<int, List<ReportConfigurationDBO>>();
            }
        }

        /// <summary>
        /// Follows the same steps as FetchOrgLevelReportConfiguration but reads
        /// DailyReportConfiguration. The two methods share no code, so a change to one leaves the
        /// other as it was.
        /// </summary>
        public Dictionary<int, List<ReportConfigurationDBO>> FetchOrgLevelDailyReportConfiguration(out Dictionary<int, List<TestRecipentsConfig>> orgLevelTestRecipents)
        {
            try
            {
                var UsersRepo = new UsersRepo(_connectionString);
                var orgRepo = new OrganisationRepo(_connectionString);

                orgLevelTestRecipents = new Dictionary<int, List<TestRecipentsConfig>>();

                var orgLevelReportConfigurations = new Dictionary<int, List<ReportConfigurationDBO>>();
                var allOrgWiseOrganisationSettings = orgRepo.GetAllOrgOrganisationSettings();
                foreach (var orgWiseSetting in allOrgWiseOrganisationSettings)
                {
                    if (string.IsNullOrWhiteSpace(orgWiseSetting?.AdditionalSettingsJson))
                    {
                        continue;
                    }

                    orgWiseSetting.AdditionalSettings = JsonConvert.DeserializeObject<AdditionalSettings>(orgWiseSetting.AdditionalSettingsJson);

                    // Rows are filtered on DailyReportConfiguration instead of
                    // ReportConfiguration, so the same settings row can feed both methods.
                    if (!orgWiseSetting.OrganisationId.HasValue || orgWiseSetting.AdditionalSettings?.DailyReportConfiguration == null)
                    {
                        continue;
                    }

                    var orgId = orgWiseSetting.OrganisationId.Value;
                    var reportConfigurations = orgWiseSetting.AdditionalSettings.DailyReportConfiguration;
                    var roleIds = reportConfigurations
                        .Where(c => c.MimetoRoleId != null)
                        .SelectMany(c => c.MimetoRoleId)
                        .Distinct()
                        .ToList();

                    // As in the other method, an organisation with no role ids gets no
                    // testing-recipient entry.
                    if (roleIds.Count == 0)
                    {
                        orgLevelReportConfigurations[orgId] = reportConfigurations;
                        continue;
                    }

                    var users = UsersRepo.GetUsersByOrganisationAndRole(orgId, roleIds);
                    foreach (var user in users)
                    {
                        if (!string.IsNullOrWhiteSpace(user.StringUserSiteIds))
                        {
                            // Site ids are parsed as above, and a non-numeric entry empties both
                            // results for every organisation.
                            user.SiteIds = user.StringUserSiteIds
                                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => int.Parse(s.Trim()))
                                .ToList();

                            user.StringUserSiteIds = string.Empty;
                        }
                        else
                        {
                            user.SiteIds = new List<int>();
                        }
                    }
                    var usersByRole = users.GroupBy(u => u.RoleId).ToDictionary(g => g.Key, g => g.ToList());

                    foreach (var config in reportConfigurations)
                    {
                        if (config.MimetoRoleId != null)
                        {
                            // Each configuration's distinct role ids map to the users of that
                            // role, or to an empty list.
                            config.UsersByMimetoRoleId = config.MimetoRoleId.Distinct().ToDictionary(r => r, r => usersByRole.ContainsKey(r) ? usersByRole[r] : new List<UserDBO>());
                        }
                    }
                    if (orgWiseSetting.AdditionalSettings.TestingRecipents != null && orgWiseSetting.AdditionalSettings.TestingRecipents.Any())
                    {
                        if (!orgLevelTestRecipents.ContainsKey(orgId))
                        {
                            // The first row for an organisation id stores its recipient list
                            // itself, and a later row with the same id extends it.
                            orgLevelTestRecipents[orgId] = orgWiseSetting.AdditionalSettings.TestingRecipents;
                        }
                        else
                        {
                            var existingRecipients = orgLevelTestRecipents[orgId];

                            foreach (var newRecipient in orgWiseSetting.AdditionalSettings.TestingRecipents)
                            {
                                if (!existingRecipients.Any(x =>
                                    x.UserId == newRecipient.UserId &&
                                    x.RecepientEmailAddress == newRecipient.RecepientEmailAddress))
                                {
                                    existingRecipients.Add(newRecipient);
                                }
                            }

                            orgLevelTestRecipents[orgId] = existingRecipients;
                        }
                    }

                    // A repeated organisation id keeps only the last row's daily configurations.
                    orgLevelReportConfigurations[orgId] = reportConfigurations;

                }

                return orgLevelReportConfigurations;
            }
            catch (Exception ex)
            {
                // The separate message tells which of the two methods failed.
                _exceptionLogger.Error(ex, "Failed to fetch Daily report configuration");
                orgLevelTestRecipents = new Dictionary<int, List<TestRecipentsConfig>>();
                return new Dictionary<int, List<ReportConfigurationDBO>>();
            }
        }
    }
}
