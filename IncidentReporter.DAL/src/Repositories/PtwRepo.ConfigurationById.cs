/*
 * Loads one permit-to-work configuration for an organisation by its id, along with its active
 * linked sites and its job type, using a Dapper query whose optional site and job type filters are
 * added only when given. The LEFT JOINs return one row per linked site. Those rows are grouped by
 * configuration id and folded into one DTO per group, with site ids deduplicated and site names
 * joined. The connection is opened inside the try and closed in finally, only if this method
 * opened it.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        /// <summary>
        /// Returns null rather than an empty list when nothing matches. Because pc.id is fixed by
        /// the filter, the list never holds more than one item.
        /// </summary>
        public List<PtwConfigurationDTO> GetPtwConfigurationById(int orgId,int ptwConfigId, List<int> siteIds, List<int> jobTypeIds)
        {
            bool openedHere = false;
            // Reused as the TryParse out variable for every record in every group.
            int siteId = 0;
            try
            {
                // Base SQL query
                string query = @"
                        SELECT 
                            pc.id AS PtwConfigId,
                            pc.organisation_id AS OrganisationId,
                            pcs.site_id AS SiteId,
                            il.location_name AS SiteName,
                            pc.job_type_id AS JobTypeId,
                            pc.ptw_config AS PtwConfigJson,
                            pc.created_on AS CreatedOn,
                            pc.modified_on AS ModifiedOn,
                            jt.job_type AS JobType
                        FROM 
                            ptw_configurations pc
                        LEFT JOIN 
                            ptw_job_types jt ON pc.job_type_id = jt.id
                        LEFT JOIN 
                            ptw_configuration_sites pcs ON pc.id = pcs.ptw_configuration_id AND pcs.status = @Status
                        LEFT JOIN 
                            incident_locations il ON pcs.site_id = il.id AND
                                il.status = @Status AND il.is_active = @Status
                        WHERE 
                            pc.organisation_id = @OrganisationId
                            AND pc.id = @PtwConfigId";

                // Add filtering conditions dynamically
                if (siteIds != null && siteIds.Any())
                {
                    // The IS NULL branch keeps the single row of a configuration with no linked
                    // site, so the site filter does not drop it.
                    query += " AND (pcs.site_id IN @SiteIds OR pcs.site_id IS NULL)";
                }
                if (jobTypeIds != null && jobTypeIds.Any())
                {
                    query += " AND pc.job_type_id IN @JobTypeIds";
                }

                // Prepare parameters
                var parameters = new DynamicParameters();
                parameters.Add("@OrganisationId", orgId);
                parameters.Add("@PtwConfigId", ptwConfigId);
                // Must match the condition that added the SQL clause above. Dapper expands a list
                // parameter into an IN list, and a referenced but unbound parameter would fail the
                // query.
                if (siteIds != null && siteIds.Any())
                {
                    parameters.Add("@SiteIds", siteIds);
                }
                if (jobTypeIds != null && jobTypeIds.Any())
                {
                    parameters.Add("@JobTypeIds", jobTypeIds);
                }
                // One parameter covers three checks: active configuration-site links, and both
                // status and is_active on locations.
                parameters.Add("@Status", 1);  // Status 1 marks active records

                // Execute SQL query
                openedHere = OpenConnection();
                // The non-generic Query returns dynamic rows, so members such as r.PtwConfigId
                // resolve at runtime from the column aliases.
                var resultList = _conn.Query(query, parameters).ToList();

                if (resultList == null || resultList.Count == 0)
                {
                    return null;
                }

                var result = new List<PtwConfigurationDTO>();

                // Group results by PTW configuration ID
                foreach (var group in resultList.GroupBy(r => r.PtwConfigId))
                {
                    var firstRecord = group.First();
                    var siteIdsList = new List<int>();
                    var siteNamesList = new List<string>();

                    foreach (var record in group)
                    {
                        // A null SiteId comes from a configuration with no sites and is skipped,
                        // which leaves SiteIds empty. Repeated ids are added once so that ids and
                        // names stay aligned. For example, rows with sites 4, 4 and 7 give SiteIds
                        // [4, 7] and two names.
                        if (record.SiteId != null && !(record.SiteId is DBNull) && int.TryParse(record.SiteId.ToString(), out siteId) && !siteIdsList.Contains(siteId))
                        {
                            siteIdsList.Add(siteId);
                            siteNamesList.Add(record.SiteName);
                        }
                    }

                    // Every row in a group comes from the same configuration and job type row, so
                    // the first record supplies all non-site fields. The stored JSON is
                    // deserialised with Newtonsoft.
                    result.Add(new PtwConfigurationDTO
                    {
                        PtwConfigId = Convert.ToInt32(firstRecord.PtwConfigId),
                        OrganisationId = Convert.ToInt32(firstRecord.OrganisationId),
                        SiteIds = siteIdsList,
                        SiteName = string.Join(", ", siteNamesList),
                        JobTypeId = Convert.ToInt32(firstRecord.JobTypeId),
                        JobType = Convert.ToString(firstRecord.JobType),
                        CreatedOn = Convert.ToDateTime(firstRecord.CreatedOn),
                        ModifiedOn = Convert.ToDateTime(firstRecord.ModifiedOn),
                        PtwConfig = JsonConvert.DeserializeObject<PtwConfigJson>(Convert.ToString(firstRecord.PtwConfigJson))
                    });
                }
                return result;
            }
            finally
            {
                // Close the connection if it was opened in this method
                CloseConnection(openedHere);
            }
        }

    }
}
