/*
 * Loads the active activity and sub-activity pairs that have a check record for one risk
 * assessment and groups the flat joined rows into a tree of activities, each holding its
 * sub-activities with their JSON configuration parsed. It then walks every parsed configuration
 * section to tally risk levels for sections that contain an RR or Residual RR equation check.
 * Database access goes through the shared _conn connection, which is opened by OpenConnection
 * before the query and released by CloseConnection in the finally block.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class RiskAssessmentRepo : BaseRepo
    {
        /// <summary>
        /// Fetches full activity and sub-activity configuration for a given risk assessment record
        /// </summary>
        /// <param name="riskAssessmentId">The ID of the risk assessment record</param>
        /// <returns>A hierarchical list containing activities and sub-activities with their JSON configurations</returns>
        public async Task<RiskAssessmentActivityConfigDTO> GetRiskAssessmentActivityConfigAsync(int riskAssessmentId)
        {
            // Declared outside the try so the finally block can read it, and it stays false if
            // OpenConnection throws before returning.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The single Status value filters the status columns of all four joined tables at
                // once.
                var parameters = new { RiskAssessmentId = riskAssessmentId, Status = RecordStatus.Active };

                // The INNER JOIN on risk_assessment_checks drops any activity and sub-activity
                // pair with no check row for this assessment, while the LEFT JOINs on the type
                // tables keep rows whose type is missing and leave their type names null; sorting
                // by activity then sub-activity id fixes the order the grouping below will keep.
                var sql = @"SELECT
                                     a.id AS ActivityId,
                                     a.name AS ActivityName,
                                     a.type_id AS ActivityTypeId,
                                     at.name AS ActivityTypeName,
                                     sa.id AS SubActivityId,
                                     sa.name AS SubActivityName,
                                     sa.type_id AS SubActivityTypeId,
                                     sat.name AS SubActivityTypeName,
                                     racc.config_checks AS ConfigChecks
                                 FROM risk_assessment_activity_subactivity rasa
                                 INNER JOIN risk_assessment_activities a ON rasa.activity_id = a.id
                                 LEFT JOIN risk_assessment_activity_types at ON a.type_id = at.id
                                 INNER JOIN risk_assessment_subactivities sa ON rasa.sub_activity_id = sa.id
                                 LEFT JOIN risk_assessment_activity_types sat ON sa.type_id = sat.id
                                 INNER JOIN risk_assessment_checks racc 
                                     ON racc.activity_id = a.id 
                                     AND racc.sub_activity_id = sa.id 
                                     AND racc.risk_assessment_id = @RiskAssessmentId
                                 WHERE a.status = @Status 
                                     AND sa.status = @Status
                                     AND rasa.status = @Status
                                     AND racc.status = @Status
                                 ORDER BY a.id, sa.id;";

                // Execute query and materialize results into List<dynamic>
                var rows = (await _conn.QueryAsync(sql, parameters)).ToList();

                // Construct the grouped structures
                var flatResult = rows
                    .GroupBy(r => new 
                    { 
                        ActivityId = r.ActivityId, 
                        ActivityName = r.ActivityName, 
                        ActivityTypeId = r.ActivityTypeId,
                        ActivityTypeName = r.ActivityTypeName
                    })
                    .Select(g => new RiskAssessmentActivityDTO
                    {
                        Id = g.Key.ActivityId,
                        Name = g.Key.ActivityName,
                        TypeId = g.Key.ActivityTypeId,
                        TypeName = g.Key.ActivityTypeName,
                        SubActivities = g.Select(sa => new RiskAssessmentSubActivityDTO
                        {
                            Id = sa.SubActivityId,
                            Name = sa.SubActivityName,
                            TypeId = sa.SubActivityTypeId,
                            TypeName = sa.SubActivityTypeName,
                            ConfigString = sa.ConfigChecks,
                            Configuration = !string.IsNullOrWhiteSpace(sa.ConfigChecks) 
                                ? JToken.Parse(sa.ConfigChecks) 
                                : null
                        }).ToList()
                    })
                    .ToList();

                // Every counter starts at zero and each qualifying section adds at most one to
                // exactly one of them.
                int highRRCount = 0;
                int mediumRRCount = 0;
                int lowRRCount = 0;
                int highResidualRiskCount = 0;
                int mediumResidualRiskCount = 0;
                int lowResidualRiskCount = 0;

                foreach (var activity in flatResult)
                {
                    foreach (var subActivity in activity.SubActivities)
                    {
                        // A null Configuration means the stored check text was empty or
                        // whitespace, so the sub-activity adds nothing to the counts.
                        var jToken = subActivity.Configuration;
                        if (jToken != null)
                        {
                            // Traverse all sections in the configuration JSON schema
                            var sections = jToken.SelectTokens("Sections[*]");
                            foreach (var section in sections)
                            {
                                // A section with no Checks key, or whose Checks value is not a
                                // JSON array, is skipped.
                                var checksToken = section["Checks"] as JArray;
                                if (checksToken != null)
                                {
                                    // Check names are trimmed before comparison but Type must
                                    // match exactly, so a check named "RR" with Type "Equation"
                                    // does not count.
                                    bool hasRR = checksToken.Any(c => c["Check"]?.ToString()?.Trim() == "RR" && c["Type"]?.ToString() == "equation");
                                    bool hasResidualRR = checksToken.Any(c => c["Check"]?.ToString()?.Trim() == "Residual RR" && c["Type"]?.ToString() == "equation");
                                    if (hasRR || hasResidualRR)
                                    {
                                        // Only the first radio check carrying one of the Risk
                                        // Level spellings is used; a section that has an equation
                                        // check but no such radio check contributes no count.
                                        var riskLevelCheck = checksToken.FirstOrDefault(c =>
                                        {
                                            string checkName = c["Check"]?.ToString()?.Trim() ?? "";
                                            string type = c["Type"]?.ToString() ?? "";
                                            return type == "radio" && (
                                                checkName == "Risk Level" ||
                                                checkName == "Risk level" ||
                                                checkName == "Risk level ");
                                        });

                                        if (riskLevelCheck != null)
                                        {
                                            // The stored radio value is trimmed, so " 2 " is read
                                            // as "2".
                                            string level = riskLevelCheck["Value"]?.ToString()?.Trim();
                                            if (!string.IsNullOrEmpty(level))
                                            {
                                                // Level 1 is counted as high, 2 as medium and 3 as
                                                // low; any other value, such as "4" or "High", is
                                                // silently ignored.
                                                switch (level)
                                                {
                                                    case "1":
                                                        // When a section has both an RR and a Residual RR
                                                        // equation check, only the residual counter moves;
                                                        // for example RR plus Residual RR with level "1"
                                                        // raises highResidualRiskCount to 1 and leaves
                                                        // highRRCount at 0.
                                                        if (hasResidualRR) highResidualRiskCount++;
                                                        else if (hasRR) highRRCount++;
                                                        break;
                                                    case "2":
                                                        if (hasResidualRR) mediumResidualRiskCount++;
                                                        else if (hasRR) mediumRRCount++;
                                                        break;
                                                    case "3":
                                                        if (hasResidualRR) lowResidualRiskCount++;
                                                        else if (hasRR) lowRRCount++;
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // With no matching rows the result still carries the assessment id, an empty
                // Activities list and all six counts at zero.
                return new RiskAssessmentActivityConfigDTO
                {
                    RiskAssessmentId = riskAssessmentId,
                    Activities = flatResult,
                    HighRRCount = highRRCount,
                    MediumRRCount = mediumRRCount,
                    LowRRCount = lowRRCount,
                    HighResidualRiskCount = highResidualRiskCount,
                    MediumResidualRiskCount = mediumResidualRiskCount,
                    LowResidualRiskCount = lowResidualRiskCount
                };
            }
            finally
            {
                // Runs on success and on any exception, including a JToken.Parse failure on
                // malformed configuration JSON, passing along whether OpenConnection reported
                // opening the connection.
                CloseConnection(isOpened);
            }
        }
    }
}
