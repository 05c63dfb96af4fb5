/*
 * Reads and overwrites JSON configuration text for signatures and permit checks, and looks up
 * which signature checks and job types a user may reach. It also maps sort keys to SQL column
 * names. Each data method builds one Dapper query and gets a flag from OpenConnection saying
 * whether it opened the connection. It runs the query on the shared _conn and passes that flag to
 * CloseConnection in a finally block, so cleanup runs even when the query throws. Update methods
 * replace the whole stored JSON string and do no merging.
 */
using Dapper;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        /// <summary>
        /// Matching is case-sensitive after trimming, so " status " matches but "Status" does not.
        /// Several keys share a target: "PtwUid" and "permituid" both give "p.ptw_uid". Unknown
        /// keys return null rather than passing the input through. "JobType", "RequestedByName" and
        /// "StatusName" come back as bare aliases, not table-qualified columns, so they resolve
        /// only in a query that defines those aliases.
        /// </summary>
        private string ReturnPermitDBColumnName(string sortColumn)
        {
            // A null sortColumn throws a NullReferenceException here, before any case is tried.
            switch (sortColumn.Trim())
            {
                case "PtwId": return "p.id";
                case "PtwUid":
                case "permituid": return "p.ptw_uid";
                case "FromDate": return "p.ptw_start_date";
                case "ToDate": return "p.ptw_end_date";
                case "Site": return "il.location_name";
                case "type of permit":
                case "JobType": return "JobType";
                case "PtwCompanyName":
                case "company": return "pc.company_name";
                case "RequestedByName":
                case "requested by": return "RequestedByName";
                case "status":
                case "StatusName": return "StatusName";
                default: return null;
            }
        }
        /// <summary>
        /// Returns every row unfiltered, with the JSON left as raw text in ConfigJson.
        /// </summary>
        public List<SignatureConfigRecord> GetSignatureConfigurations()
        {
            bool _connCreated = false;
            try
            {
                string sql = "SELECT id, signature_configuration AS ConfigJson FROM signature_configuration";

                _connCreated = OpenConnection();
                // ToList reads all rows into a list before the finally block closes the
                // connection.
                return _conn.Query<SignatureConfigRecord>(sql).ToList();
            }

            finally
            {
                CloseConnection(_connCreated);
            }
        }
        /// <summary>
        /// An id with no matching row changes nothing and raises no error, since the affected-row
        /// count from Execute is discarded.
        /// </summary>
        public void UpdateSignatureConfiguration(int id, string updatedJson)
        {
            bool _connCreated = false;
            try
            {
                string sql = "UPDATE signature_configuration SET signature_configuration = @UpdatedJson WHERE id = @Id";

                _connCreated = OpenConnection();
                _conn.Execute(sql, new { UpdatedJson = updatedJson, Id = id });
            }

            finally
            {
                CloseConnection(_connCreated);
            }
        }

        /// <summary>
        /// Reads the same ptw_checks rows as GetPtwCheckConfigurations but takes the closure-checks
        /// column instead.
        /// </summary>
        public List<PtwClosureRecord> GetClosureChecksConfigurations()
        {
            bool _connCreated = false;
            try
            {
                string sql = "SELECT permit_to_work_id AS PermitToWorkId, ptw_closure_checks AS PtwClosureChecks FROM ptw_checks";

                _connCreated = OpenConnection();
                return _conn.Query<PtwClosureRecord>(sql).ToList();
            }

            finally
            {
                CloseConnection(_connCreated);
            }
        }

        /// <summary>
        /// Matches on permit_to_work_id, so every ptw_checks row with that id gets the same
        /// closure-checks JSON.
        /// </summary>
        public void UpdateClosureChecksSignatureConfiguration(int permitToWorkId, string updatedJson)
        {
            bool _connCreated = false;
            try
            {
                string sql = "UPDATE ptw_checks SET ptw_closure_checks = @UpdatedJson WHERE permit_to_work_id = @Id";

                _connCreated = OpenConnection();
                _conn.Execute(sql, new { UpdatedJson = updatedJson, Id = permitToWorkId });
            }

            finally
            {
                CloseConnection(_connCreated);
            }
        }

        public List<PtwChecksRecord> GetPtwCheckConfigurations()
        {
            bool _connCreated = false;
            try
            {
                string sql = "SELECT permit_to_work_id AS PermitToWorkId, permit_to_work_checks AS PermitToWorkChecks FROM ptw_checks";

                _connCreated = OpenConnection();
                return _conn.Query<PtwChecksRecord>(sql).ToList();
            }

            finally
            {
                CloseConnection(_connCreated);
            }
        }

        /// <summary>
        /// Writes permit_to_work_checks, the column read by GetPtwCheckConfigurations, keyed like
        /// the closure-checks update.
        /// </summary>
        public void UpdatePtwCheckSignatureConfiguration(int permitToWorkId, string updatedJson)
        {
            bool _connCreated = false;
            try
            {
                string sql = "UPDATE ptw_checks SET permit_to_work_checks = @UpdatedJson WHERE permit_to_work_id = @Id";

                _connCreated = OpenConnection();
                _conn.Execute(sql, new { UpdatedJson = updatedJson, Id = permitToWorkId });
            }

            finally
            {
                CloseConnection(_connCreated);
            }
        }

        /// <summary>
        /// Returns distinct job types of the given checks that the user holds in orgId, and only if
        /// the user is linked to at least one of siteIds. For example, check 5 has job type 2 and
        /// check 6 has job type 3. A user holding only type 2 gets [2].
        /// </summary>
        public List<int?> GetJobTypeIdsBySignatureCheckIds(List<int> signatureCheckIds, int orgId, List<int> siteIds, int userId)
        {
            bool _connCreated = false;
            try
            {
                string sql = @"SELECT DISTINCT ps.job_type_id
                                    FROM ptw_section_checks ps
                                    JOIN ptw_user_job_types puj 
                                        ON ps.job_type_id = puj.job_type_id 
                                        AND puj.organisation_id = @OrgId
                                    JOIN incident_sites isite 
                                        ON puj.user_id = isite.user_id
                                    WHERE ps.id IN @SignatureCheckIds
                                    AND isite.incident_location_id IN @SiteIds
                                    AND puj.user_id = @UserId;";

                // Dapper expands each list parameter into a parenthesised parameter list for its
                // IN clause.
                var parameters = new { SignatureCheckIds = signatureCheckIds, OrgId = orgId, SiteIds = siteIds, UserId = userId };

                _connCreated = OpenConnection();
                return _conn.Query<int?>(sql, parameters).ToList();
            }

            finally
            {
                CloseConnection(_connCreated);
            }
        }

        /// <summary>
        /// Keeps only the check ids whose job type is in jobTypeIds. Checks [5,6,7] with job types
        /// [2,3,2] and jobTypeIds [2] give [5,7]. Ids absent from the table drop out, and with no
        /// ORDER BY the result order is not fixed.
        /// </summary>
        public List<int> FilterSignatureCheckIdsByJobTypeIds(List<int> signatureCheckIds, List<int> jobTypeIds)
        {
            bool _connCreated = false;
            try
            {
                string sql = @"SELECT id FROM ptw_section_checks WHERE id IN @SignatureCheckIds AND job_type_id IN @JobTypeIds;";

                var parameters = new { JobTypeIds = jobTypeIds, SignatureCheckIds = signatureCheckIds };

                _connCreated = OpenConnection();
                return _conn.Query<int>(sql, parameters).ToList();
            }

            finally
            {
                CloseConnection(_connCreated);
            }
        }

        /// <summary>
        /// Returns only checks with status = 1 for the section.
        /// </summary>
        public List<PermitToWorkCheck> GetChecksBySectionId(int sectionId)
         {
               bool _connCreated = false;
               try
               {
                    // The backticks quote the column named check, and the Type and Value aliases
                    // map check_type and check_type_value onto PermitToWorkCheck properties.
                    string sql = @"
                                 SELECT
                                     c.id AS Id,
                                     c.`check` AS `Check`, 
                                     c.section_id AS SectionId,
                                     c.job_type_id AS JobTypeId,
                                     c.check_type AS Type, 
                                     c.check_type_value AS Value
                                 FROM ptw_section_checks c
                                 WHERE c.section_id = @SectionId AND c.status = 1;";

                    var parameters = new { SectionId = sectionId };
                    _connCreated = OpenConnection();
                    return _conn.Query<PermitToWorkCheck>(sql, parameters).ToList();
               }
               finally
               {
                    CloseConnection(_connCreated);
               }
         }
    }
        
}
