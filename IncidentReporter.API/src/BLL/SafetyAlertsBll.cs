/*
 * Builds the safety-alert business layer from one connection string, which is shared by a
 * safety-alert repository, a division repository and a MySQL connection. It also decides whether a
 * create request asks for anonymous reporting by walking the request's Checks JSON through its
 * sections and their checks.
 */
using IncidentReporter.API.Controllers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.BLL
{
    public partial class SafetyAlertsBll : BaseBLL
    {
        private string _connectionString = string.Empty;
        /// <summary>
        /// Set only by the two-argument constructor; stays null when the one-argument constructor
        /// is used.
        /// </summary>
        private RequestParams _currentUserDetails;
        private SafetyAlertsRepo _safetyAlertsRepo;
        private SafetyAlertsRepo _repo;
        private MySqlConnection _conn;
        private DivisionsRepo _divisionRepo;

        public SafetyAlertsBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _safetyAlertsRepo = new SafetyAlertsRepo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
            _divisionRepo = new DivisionsRepo(_connectionString);

            this._currentUserDetails = currentUserDetails;


        }

        /// <summary>
        /// Same setup as the other constructor, but without current-user details.
        /// </summary>
        public SafetyAlertsBll(string connectionString)
        {
            _connectionString = connectionString;
            _safetyAlertsRepo = new SafetyAlertsRepo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
            _divisionRepo = new DivisionsRepo(_connectionString);
        }

        /// <summary>
        /// The first check whose Type equals "anonymous-reporting" in any letter case decides the
        /// result, and later matches are ignored. A missing Sections array, sections without a
        /// Checks array, non-object entries or no match all give false.
        /// </summary>
        private static bool IsAnonymousReportingRequested(CreateSafetyAlertRequestDto request)
        {
            var sections = request?.Checks?["Sections"] as JArray;

            if (sections == null)
            {
                return false;
            }

            foreach (var section in sections.Children<JObject>())
            {
                var sectionChecks = section["Checks"] as JArray;

                if (sectionChecks == null)
                {
                    continue;
                }

                foreach (var check in sectionChecks.Children<JObject>())
                {
                    if (!string.Equals(check["Type"]?.ToString(), "anonymous-reporting", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var value = check["Value"];

                    // A missing value or a JSON null counts as not requested.
                    if ((value == null) || (value.Type == JTokenType.Null))
                    {
                        return false;
                    }

                    if (value.Type == JTokenType.Boolean)
                    {
                        return (bool)value;
                    }

                    // Values that are not booleans count only as "1" or "true" in any case. For
                    // example, "TRUE" or the number 1 gives true, while "yes" or 0 gives false.
                    return string.Equals(value.ToString(), "1", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);
                }
            }

            return false;
        }
    }
}
