/*
 * Collapses the flat rows of a joined query into a single risk assessment type response. Each row
 * repeats the type's own columns next to one site id and one activity id. Grouping on those
 * columns merges the repeats, and the non-null ids are gathered into distinct lists. Only the
 * first group becomes the result.
 */
using Dapper;
using IncidentReporter.DAL.Constants;
using IncidentReporter.DAL.Models;
using MySqlX.XDevAPI.Relational;
using Mysqlx.Crud;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using static System.Net.Mime.MediaTypeNames;

namespace IncidentReporter.DAL.Repositories
{
    public partial class RiskAssessmentRepo : BaseRepo
    {
        /// <summary>
        /// Rows are dynamic, so each column is cast at run time. A null in any column cast to a
        /// non-nullable type throws. RiskScoreMaxLimit is the only column allowed to be null.
        /// </summary>
        private RiskAssessMentTypeResponse MapRiskAssessmentTypeResponse(IEnumerable<dynamic> result)
        {
            // An empty sequence also gives null, through FirstOrDefault below.
            if (result == null) return null;

            // The anonymous key compares every field by value. For example, rows (Id 5, SiteId 1,
            // activity 7) and (Id 5, SiteId 2, activity 7) form one group with SiteIds [1, 2] and
            // activity ids [7]. An empty or null ConfigurationJson gives a null Configuration.
            // Invalid JSON makes JToken.Parse throw.
            return result
                .GroupBy(x => new
                {
                    Id = (int)x.Id,
                    Name = (string)x.Name,
                    ConfigurationJson = (string)x.ConfigurationJson,
                    OrganisationId = (int)x.OrganisationId,
                    CreatedBy = (int)x.CreatedBy,
                    UpdatedBy = (int)x.UpdatedBy,
                    CreatedOn = (DateTime)x.CreatedOn,
                    ModifiedOn = (DateTime)x.ModifiedOn,
                    RiskScoreMaxLimit = (int?)x.RiskScoreMaxLimit,
                    Status = (int)x.Status,
                    ShortCode = (string)x.ShortCode
                })
                .Select(group => new RiskAssessMentTypeResponse
                {
                    Id = group.Key.Id,
                    Name = group.Key.Name,
                    OrganisationId = group.Key.OrganisationId,
                    CreatedBy = group.Key.CreatedBy,
                    UpdatedBy = group.Key.UpdatedBy,
                    CreatedOn = group.Key.CreatedOn,
                    ModifiedOn = group.Key.ModifiedOn,
                    RiskScoreMaxLimit = group.Key.RiskScoreMaxLimit,
                    Status = group.Key.Status,
                    ShortCode = group.Key.ShortCode,
                    Configuration = !string.IsNullOrEmpty(group.Key.ConfigurationJson)
                                        ? JToken.Parse(group.Key.ConfigurationJson)
                                        : null,
                    SiteIds = group
                        .Where(x => x.SiteId != null)
                        .Select(x => (int)x.SiteId)
                        .Distinct()
                        .ToList(),
                    RiskAssessmentTypeActivityIds = group
                        .Where(x => x.RiskAssessmentTypeActivityIds != null)
                        .Select(x => (int)x.RiskAssessmentTypeActivityIds)
                        .Distinct()
                        .ToList()
                })
                .FirstOrDefault();
        }
    }
}
