/*
 * Loads the active job types of a set of organisations, with their sections, checks, check
 * options, signature settings and check configuration, through one joined SQL query run by Dapper
 * on the shared _conn connection. The query returns one flat row per check option, or per check
 * when it has none, and LINQ grouping rebuilds the nesting job type → section → check → option in
 * memory. JSON text columns become typed objects through Newtonsoft.Json. The connection is opened
 * with OpenConnection and handed back to CloseConnection in a finally block, so the close step
 * runs even if the query or a JSON parse throws.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        /// <summary>
        /// Returns a list of job types with nested sections and checks, or null when there is
        /// nothing to return. A single status value filters job types, sections and checks alike:
        /// with the default 1, a row is kept only if all three tables have status 1.
        /// </summary>
        public List<JobTypes> GetAllJobTypesAndSectionsAndChecksUsingQuery(List<int> orgIds, int status = 1)
        {
            // Return null if no organisation IDs are provided
           
                if (orgIds == null || !orgIds.Any())
                {
                    // Null, not an empty list, is returned here and again when the query finds no
                    // rows, so callers must check for null.
                    return null;
                }

                // Starts false so that if something throws before OpenConnection runs, the finally
                // block passes false to CloseConnection.
                bool opened = false;
                try
                {
                    // Prepare the SQL query
                    var orgIdParams = string.Join(", ", orgIds.Select((id, index) => $"@orgId{index}"));
                    // Checks are joined on both the job type and the section, so a check shows up
                    // only under the section it belongs to for that job type. The left joins keep
                    // checks that have no options, no signature row or no configuration, with
                    // those columns null. The ORDER BY puts rows in job type, section rank, check
                    // and option order, and the in-memory grouping keeps that order.
                    var sql = $@" SELECT 
                             -- Job Types columns
                             pjt.id AS Id, 
                             pjt.job_type AS JobType, 
                             pjt.organisation_id AS OrganisationId,
                             -- Sections columns
                             ps.id AS SectionId, 
                             ps.section_name AS SectionName, 
                             ps.section_type AS SectionType, 
                             ps.organisation_id AS OrganisationId, 
                             ps.created_on AS CreatedOn, 
                             ps.status AS Status, 
                             ps.rank AS Rank, 
                             ps.allow_attachments AS AllowAttachments, 
                             ps.file_upload_control AS FileUploadControl,
                             -- Checks columns
                             c.id AS CheckId, 
                             c.check AS `Check`, 
                             c.section_id AS SectionId, 
                             c.job_type_id AS JobTypeId, 
                             c.created_on AS CreatedOn, 
                             c.check_type AS Type, 
                             c.check_type_value AS Value,
                             c.is_mandatory AS IsMandatory,
                             -- Check options for 'singleselect' and 'multiselect' check types
                             co.id AS OptionId, 
                             co.option_text AS OptionText,
                             -- Signature configuration
                             sc.signature_configuration AS StringSignatureConfiguration,
                             pcc.check_configuration AS CheckConfigurationJson
                         FROM 
                             ptw_job_types pjt
                         JOIN 
                             ptw_job_type_section pjts ON pjt.id = pjts.job_type_id
                         JOIN 
                             ptw_sections ps ON ps.id = pjts.section_id
                         JOIN 
                             ptw_section_checks c ON c.job_type_id = pjt.id AND c.section_id = pjts.section_id
                         LEFT JOIN 
                             ptw_check_options co ON co.check_id = c.id 
                         LEFT JOIN 
                             signature_configuration sc ON sc.signature_check_id = c.id
                              AND (sc.signature_check_type = @signatureType OR sc.signature_check_type IS NULL)
                         LEFT JOIN 
                             ptw_check_configuration pcc ON pcc.check_id = c.id
                         WHERE 
                             pjt.organisation_id IN ({orgIdParams}) 
                             AND pjt.status = @status 
                             AND ps.status = @status 
                             AND c.status = @status
                         ORDER BY 
                             c.job_type_id, 
                             ps.rank, 
                             c.id, 
                             co.id;";


                // Define the parameters with dynamic names for each orgId
                var parameters = new DynamicParameters();
                // Builds one parameter per placeholder in the IN list. For orgIds [5, 9], the list
                // reads "@orgId0, @orgId1", and the loop binds @orgId0 = 5 and @orgId1 = 9, so the
                // indices must match the Select index used above.
                for (int i = 0; i < orgIds.Count; i++)
                {
                    parameters.Add($"@orgId{i}", orgIds[i]);
                }
                // The one @status parameter is compared against three tables in the WHERE clause.
                parameters.Add("@status", status);
                // Fixed at 1. Because the test sits in the ON clause, signature rows whose type is
                // 1 or null are joined, and other types leave the signature column null rather
                // than dropping the check.
                parameters.Add("@signatureType", 1);


                // Execute the query
                opened = OpenConnection();

                    // Dapper buffers rows by default, so the Any check and the grouping below read
                    // the same in-memory rows and do not run the query again.
                    var result = _conn.Query<dynamic>(sql, parameters);

                    // A check with several options produces several rows with the same check
                    // columns. Grouping on every check column, including the signature and
                    // configuration JSON, merges those rows into one check whose rows each give
                    // one option. When a check has no options, its single row has a null OptionId
                    // and is filtered out, which leaves an empty CheckOptions list. SectionType is
                    // parsed case-insensitively and becomes null if it matches no SectionTypes
                    // name. Value is deserialized into a list of MatrixValue only for "matrix"
                    // checks with non-blank text. Otherwise the raw string is kept. Status and
                    // IsMandatory are read as booleans and stored as 1 or 0. Sections are sorted
                    // by Rank again after grouping.
                    if (!result.Any())
                        return null;

                    // Group results by job type
                    var jobTypes = result
                        .GroupBy(x => new { x.Id, x.JobType, x.OrganisationId })
                        .Select(jobTypeGroup => new JobTypes
                        {
                            Id = (int?)jobTypeGroup.Key.Id,
                            JobType = jobTypeGroup.Key.JobType,
                            OrganisationId = (int?)jobTypeGroup.Key.OrganisationId,
                            Sections = jobTypeGroup
                                .GroupBy(x => new
                                {
                                    x.SectionId,
                                    x.SectionName,
                                    x.SectionType,
                                    x.OrganisationId,
                                    x.CreatedOn,
                                    x.Status,
                                    x.Rank,
                                    x.AllowAttachments,
                                    x.FileUploadControl,
                                })
                                .Select(sectionGroup => new SectionDTO
                                {
                                    SectionId = (int)sectionGroup.Key.SectionId,
                                    SectionName = sectionGroup.Key.SectionName,
                                    SectionType = Enum.TryParse<SectionTypes>(sectionGroup.Key.SectionType.ToString(), true, out SectionTypes parsedSectionType) ? parsedSectionType : (SectionTypes?)null,
                                    OrganisationId = (int)sectionGroup.Key.OrganisationId,
                                    CreatedOn = (DateTime)sectionGroup.Key.CreatedOn,
                                    AllowAttachments = sectionGroup.Key.AllowAttachments,
                                    Status = sectionGroup.Key.Status ? 1 : 0,
                                    Rank = (int)sectionGroup.Key.Rank,
                                    FileUploadControl = string.IsNullOrEmpty(sectionGroup.Key.FileUploadControl) ? null : JsonConvert.DeserializeObject<Dictionary<string, bool>>(sectionGroup.Key.FileUploadControl),
                                    Checks = sectionGroup
                                        .GroupBy(x => new
                                        {
                                            x.CheckId,
                                            x.Check,
                                            x.SectionId,
                                            x.JobTypeId,
                                            x.Type,
                                            x.Value,
                                            x.IsMandatory,
                                            x.StringSignatureConfiguration,
                                            x.CheckConfigurationJson
                                        })
                                        .Select(checkGroup => new CheckDTO
                                        {
                                            Id = (int)checkGroup.Key.CheckId,
                                            Check = checkGroup.Key.Check,
                                            SectionId = (int)checkGroup.Key.SectionId,
                                            JobTypeId = (int)checkGroup.Key.JobTypeId,
                                            Type = checkGroup.Key.Type,
                                            Value = checkGroup.Key.Type == "matrix" && !string.IsNullOrWhiteSpace(checkGroup.Key.Value)
            ? JsonConvert.DeserializeObject<List<MatrixValue>>(checkGroup.Key.Value)
            : checkGroup.Key.Value,
                                            IsMandatory = checkGroup.Key.IsMandatory ? 1 : 0,
                                            SignatureConfiguration = string.IsNullOrWhiteSpace(checkGroup.Key.StringSignatureConfiguration)
                    ? (SignatureConfiguration)null
                    : JsonConvert.DeserializeObject<SignatureConfiguration>(checkGroup.Key.StringSignatureConfiguration),
                                            CheckOptions = checkGroup
                                                .Where(option => option.OptionId != null)
                                                .Select(option => new CheckOptionDTO
                                                {
                                                    OptionId = (int)option.OptionId,
                                                    OptionText = option.OptionText
                                                })
                                                .ToList(),
                                            CheckConfiguration = string.IsNullOrWhiteSpace(checkGroup.Key.CheckConfigurationJson) ? (CheckConfiguration) null : JsonConvert.DeserializeObject<CheckConfiguration>(checkGroup.Key.CheckConfigurationJson)
                                        })
                                        .ToList()
                                })
                                .OrderBy(section => section.Rank) // Sort sections by 'Rank'
                                .ToList()
                        })
                        .ToList();
                    // Every level was materialized with ToList, so all casts and JSON parsing have
                    // run before the connection is closed.
                    return jobTypes;

                }
                finally
                {
                    // Runs on success, on the early null return after the query, and on any
                    // exception thrown after the try began.
                    CloseConnection(opened);
                }
            }

           
        }


}
