using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The fields and constructor of AuditBLL, and the audit scores and remarks the dashboard reports show.
    /// </summary>
    public partial class AuditBLL : BaseBLL
    {
        private AuditRepo _repo;
        private RequestParams _currentUserDetails;
        private string _connectionString;
        private MySqlConnection _conn;
        private Logger _logger = LogManager.GetCurrentClassLogger();

        public AuditBLL(string connectionString, RequestParams currentUserDetails = null)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            // The repository shares the connection, so its reads inside the create/update
            // transaction see the rows written there.
            _repo = new AuditRepo(_conn);
        }

        /// <summary>
        /// Fills each audit's scores from the "Total Marks" section of its checks (Total Max.Marks,
        /// Total Obtained Marks, Total Obtained Marks %, read as the audit notices read them) and its
        /// remarks from the "Performance rating" section: the rating whose label range holds the
        /// percentage, its description after the dash ("A - Excellent" gives "Excellent").
        /// </summary>
        public async Task CalculateAuditMetricsForList(List<AuditDTO> audits, int orgId)
        {
            foreach (var audit in audits)
            {
                var checks = await _repo.GetAuditChecksByAuditIdAsync(audit.Id);
                if (string.IsNullOrWhiteSpace(checks?.Checks))
                    continue;

                var parsed = JToken.Parse(checks.Checks);
                var sections = parsed is JObject obj ? obj["Sections"] as JArray : parsed as JArray;
                if (sections == null)
                    continue;

                var totalChecks = SectionChecks(sections, "Total Marks");
                audit.TotalScore = CheckValue(totalChecks, "Total Max.Marks") ?? 0;
                audit.ObtainedScore = CheckValue(totalChecks, "Total Obtained Marks") ?? 0;
                audit.TotalPercentage = CheckValue(totalChecks, "Total Obtained Marks %")
                    ?? (audit.TotalScore > 0 ? Math.Round(audit.ObtainedScore * 100 / audit.TotalScore, 2) : 0);

                foreach (var rating in SectionChecks(sections, "Performance rating"))
                {
                    var bounds = Regex.Matches(rating["Check"]?.ToString() ?? "", @"\d+(\.\d+)?").Cast<Match>().Select(m => double.Parse(m.Value)).ToList();
                    bool inBand = bounds.Count >= 2 ? audit.TotalPercentage >= bounds.Min() && audit.TotalPercentage <= bounds.Max()
                        : bounds.Count == 1 && ((rating["Check"].ToString().Contains("<") || rating["Check"].ToString().IndexOf("below", StringComparison.OrdinalIgnoreCase) >= 0)
                            ? audit.TotalPercentage < bounds[0] : audit.TotalPercentage >= bounds[0]);
                    if (!inBand)
                        continue;
                    var value = rating["Value"]?.ToString() ?? "";
                    int dash = value.IndexOf('-');
                    audit.Remarks = dash >= 0 ? value.Substring(dash + 1).Trim() : value.Trim();
                    break;
                }
            }
        }

        private static List<JToken> SectionChecks(JArray sections, string sectionName)
        {
            var section = sections.FirstOrDefault(s => string.Equals(s["SectionName"]?.ToString()?.Trim(), sectionName, StringComparison.OrdinalIgnoreCase));
            return (section?["Checks"] as JArray)?.ToList() ?? new List<JToken>();
        }

        private static double? CheckValue(List<JToken> checks, string checkName)
        {
            var check = checks.FirstOrDefault(c => string.Equals(c["Check"]?.ToString(), checkName, StringComparison.OrdinalIgnoreCase));
            return double.TryParse(check?["Value"]?.ToString(), out var value) ? value : (double?)null;
        }
    }
}
