/*
 * Reads per-organisation settings and incident form answers. The organisation's PageFlags
 * preference is a JSON array of objects. Each object carries a mimetoModuleId and flag keys. The
 * flag readers look up a module id by module name, pick the first entry with that id, and read one
 * key from it. Missing preferences or missing entries give false or an empty list. Two other
 * methods walk a checks document (Sections, then Checks) to find the incident-category check and
 * resolve its selected option text.
 */
namespace IncidentReporter.API.BLL
{
    using IncidentReporter.API.Models;
    using IncidentReporter.DAL.Models;
    using IncidentReporter.DAL.Repositories;
    using IncidentReporter.DAL;
    using Models;
    using MySql.Data.MySqlClient;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Data.OleDb;
    using System.Linq;
    using System.Threading.Tasks;

    using System.Transactions;

    public partial class IncidentManagementBLL : BaseBLL
    {
        /// <summary>
        /// Only the first entry that both matches the module id and contains SetReportableInjury is
        /// used, so a matching entry without that key is skipped.
        /// </summary>
        public async Task<bool> GetReportableInjuryFlagAsync(int orgId)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var organisationPreference = await organisationRepo.GetOrganisationPreferences(orgId);
            Dictionary<string, object> reportableInjuryFlag;
            int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Incident Management");
            // Unlike the other readers, this one has no catch, so malformed JSON surfaces as an
            // exception to the caller.
            if (organisationPreference == null || string.IsNullOrWhiteSpace(organisationPreference.PageFlags))
            {
                return false;
            }
            List<Dictionary<string, object>> pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreference.PageFlags);
            string key = "SetReportableInjury";

            // Convert.ToInt32 accepts both a JSON number (deserialized as long) and a numeric
            // string such as "7". A non-numeric string throws.
            reportableInjuryFlag = pageFlags?.FirstOrDefault(p =>
                                        p.ContainsKey("mimetoModuleId") &&
                                        Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                                        p.ContainsKey(key));

            // Convert.ToBoolean gives true for JSON true or the string "true". A string such as
            // "1" throws rather than returning false.
            return reportableInjuryFlag != null
                   ? Convert.ToBoolean(reportableInjuryFlag[key])
                   : false;
        }

        /// <summary>
        /// Any failure, including bad JSON or an unconvertible value, is caught and read as false.
        /// </summary>
        private async Task<bool> GetShowOnlyFirstUserFlagAsync(int orgId)
        {
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisationPreference = await organisationRepo.GetOrganisationPreferences(orgId);

                if (organisationPreference == null || string.IsNullOrWhiteSpace(organisationPreference.PageFlags))
                {
                    return false; // default OFF
                }

                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreference.PageFlags);

                var taltetorRepo = new TaltetorRepo(_conn);
                int incidentManagementModuleId = taltetorRepo.GetModuleIdByName("Incident Management");

                // Ids are compared as text, so a stored 12 or "12" matches module 12, but "012"
                // does not. This entry is not required to contain the flag key.
                var incidentManagementFlag = pageFlags.FirstOrDefault(p =>
                    p.ContainsKey("mimetoModuleId") &&
                    p["mimetoModuleId"].ToString() == incidentManagementModuleId.ToString());

                return incidentManagementFlag != null &&
                       incidentManagementFlag.ContainsKey("PendingWithShowOnlyInvestigationTeamLead") &&
                       Convert.ToBoolean(incidentManagementFlag["PendingWithShowOnlyInvestigationTeamLead"]);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the first "Category of Incident" check found has a non-zero
        /// selected option id. That option's text must contain "Category 1", "2" or "3", ignoring
        /// case. Later checks with the same name are never examined.
        /// </summary>
        public bool IsReportableIncident(JToken checksJson)
        {
            if (checksJson == null) return false;

            var sections = checksJson["Sections"] as JArray;
            if (sections == null) return false;

            foreach (var section in sections)
            {
                var checks = section["Checks"] as JArray;
                if (checks == null) continue;

                foreach (var item in checks)
                {
                    string checkName = item["Check"]?.ToString();

                    if (!string.Equals(checkName, "Category of Incident", StringComparison.OrdinalIgnoreCase))
                        continue;

                    JToken valueToken = item["Value"];
                    if (valueToken == null)
                        return false;

                    // Zero is treated as no selection.
                    if (!int.TryParse(valueToken.ToString(), out int selectedOptionId) || selectedOptionId == 0)
                        return false;

                    var options = item["CheckOptions"] as JArray;
                    if (options == null)
                        return false;

                    // The option is found by OptionId. If no option matches, optionText is null
                    // and the method returns false.
                    var optionText = options
                        .FirstOrDefault(o => (int?)o["OptionId"] == selectedOptionId)
                        ?["OptionText"]
                        ?.ToString();

                    if (string.IsNullOrWhiteSpace(optionText))
                        return false;

                    // This is a substring test. For example, Value "3" with option 3 text
                    // "Category 2 - Serious" returns true, and so would text containing "Category
                    // 10".
                    return optionText.IndexOf("Category 1", StringComparison.OrdinalIgnoreCase) >= 0
                        || optionText.IndexOf("Category 2", StringComparison.OrdinalIgnoreCase) >= 0
                        || optionText.IndexOf("Category 3", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Same search as IsReportableIncident, but it returns text instead of a yes/no. An empty
        /// string covers every case where no category can be resolved.
        /// </summary>
        public string GetCategoryOfIncidentFromChecks(JToken checksJson)
        {
            if (checksJson == null) return string.Empty;

            var sections = checksJson["Sections"] as JArray;
            if (sections == null) return string.Empty;

            foreach (var section in sections)
            {
                var checks = section["Checks"] as JArray;
                if (checks == null) continue;

                foreach (var item in checks)
                {
                    string checkName = item["Check"]?.ToString();

                    if (!string.Equals(checkName, "Category of incident", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A non-blank DisplayValue wins, and Value and the options are not consulted.
                    string displayValue = item["DisplayValue"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(displayValue))
                        return displayValue;

                    // Unlike IsReportableIncident, zero is accepted here. It returns an option's
                    // text if one has OptionId 0.
                    if (!int.TryParse(item["Value"]?.ToString(), out int selectedOptionId))
                        return string.Empty;

                    var options = item["CheckOptions"] as JArray;
                    if (options == null)
                        return string.Empty;

                    var optionText = options
                        .FirstOrDefault(o => (int?)o["OptionId"] == selectedOptionId)
                        ?["OptionText"]
                        ?.ToString();

                    return optionText ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads from the entry for the Dashboard module, not Incident Management. For example,
        /// with Dashboard id 5, [{"mimetoModuleId":5,"IndividualIncidentCategoryIds":[2,7]}] yields
        /// [2, 7].
        /// </summary>
        public async Task<List<int>> GetIndividualIncidentCategoryIdsAsync(int orgId)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var organisationPreference = await organisationRepo.GetOrganisationPreferences(orgId);
            int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Dashboard");

            if (organisationPreference == null || string.IsNullOrWhiteSpace(organisationPreference.PageFlags))
            {
                return new List<int>();
            }

            try
            {
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreference.PageFlags);

                var individualIncidentFlag = pageFlags?.FirstOrDefault(p =>
                    p.ContainsKey("mimetoModuleId") &&
                    Convert.ToInt32(p["mimetoModuleId"]) == moduleId &&
                    p.ContainsKey("IndividualIncidentCategoryIds"));

                if (individualIncidentFlag == null)
                {
                    return new List<int>();
                }

                // Newtonsoft deserializes a nested array into a JArray. A non-array value makes
                // the cast throw, which the catch turns into an empty list.
                return ((JArray)individualIncidentFlag["IndividualIncidentCategoryIds"]).ToObject<List<int>>() ?? new List<int>();
            }
            catch
            {
                return new List<int>();
            }
        }

        /// <summary>
        /// Parses the value's text form. For example, a long 12 gives 12, "abc" gives false, and
        /// 1.5 fails because "1.5" is not an integer. The result stays 0 on failure.
        /// </summary>
        private static bool TryGetIntValue(object value, out int result)
        {
            result = 0;
            return value != null && int.TryParse(value.ToString(), out result);
        }

        /// <summary>
        /// The caller passes the flag key to read from the Incident Management entry. Malformed
        /// PageFlags JSON is not caught and reaches the caller.
        /// </summary>
        private async Task<bool> FetchBooleanIncidentManagementFlag(int orgId, string booleanFlagName)
        {
            int incidentManagementModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Incident Management");

            var organisationRepo = new OrganisationRepo(_conn);
            var organisationPreference = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);

            if (organisationPreference == null || string.IsNullOrWhiteSpace(organisationPreference.PageFlags))
            {
                return false;
            }

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreference.PageFlags);
            // JSON "null" deserializes to null and "[]" to an empty list. Both read as false.
            if (pageFlags == null || !pageFlags.Any())
            {
                return false;
            }

            // Entries whose mimetoModuleId is not an integer are skipped instead of throwing,
            // unlike the Convert.ToInt32 lookups above.
            Dictionary<string, object> incidentManagementFlag = pageFlags.FirstOrDefault(flag =>
                flag.ContainsKey("mimetoModuleId") &&
                TryGetIntValue(flag["mimetoModuleId"], out var moduleId) &&
                moduleId == incidentManagementModuleId);

            if (incidentManagementFlag == null)
            {
                return false;
            }

            // bool.TryParse accepts "True" or "true", which covers a JSON boolean's ToString().
            // The values "1", "yes" and null all give false.
            return incidentManagementFlag.ContainsKey(booleanFlagName) &&
                    bool.TryParse(incidentManagementFlag[booleanFlagName]?.ToString(), out var parsedFlag) &&
                    parsedFlag;
        }
    }
}
