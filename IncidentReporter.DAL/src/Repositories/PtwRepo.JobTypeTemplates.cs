/*
 * Loads the job types of one organisation that have a given status, with their sections, checks,
 * check options, signature settings and check configuration, using one joined query. It then folds
 * the flat rows into a nested object graph. The SQL yields one row per job type, section, check
 * and option combination. Three levels of LINQ grouping rebuild the hierarchy from those rows, and
 * JSON text columns become typed objects during mapping. The shared connection is opened inside
 * the method and closed in a finally block.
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
        /// The status argument filters job types, sections and checks alike, so a section or check
        /// with another status is dropped even when its job type matches. Section type text is
        /// parsed case-insensitively into SectionTypes and becomes null when it names no member.
        /// Checks of type "matrix" get their value parsed from JSON into a MatrixValue list, while
        /// other types keep the raw text. File-upload, signature and check configuration JSON
        /// become objects only when the text is non-empty, and are null otherwise.
        /// </summary>
        public List<JobTypes> GetAllJobTypesAndSectionsAndChecks(int orgId, int status = 1)
        {
            // Starts false so that, if anything throws before OpenConnection runs, the finally
            // block still has a defined value to pass to CloseConnection.
            bool isOpen = false;
            // Everything from opening the connection onward runs inside this try, so the
            // connection is closed even when the query, a cast or a JSON parse throws.
            try
            {
                // The inner joins mean a job type appears only if it has at least one linked
                // section holding at least one check for that job type and section. The left joins
                // keep checks that have no options, signature configuration or check
                // configuration, leaving those columns null. The ORDER BY sets the order in which
                // groups first appear below, and GroupBy keeps that order.
                string query = @"SELECT 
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
                                    ps.`status` AS Status, 
                                    ps.rank AS `Rank`, 
                                    ps.allow_attachments AS AllowAttachments, 
                                    ps.file_upload_control AS FileUploadControl,
                                    -- Checks columns
                                    c.id AS CheckId, 
                                    c.check AS `Check`, 
                                    c.section_id AS SectionId, 
                                    c.job_type_id AS JobTypeId, 
                                    c.created_on AS CheckCreatedOn, 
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
                                    AND (sc.signature_check_type = @SignatureCheckType OR sc.signature_check_type IS NULL)
                                LEFT JOIN 
                                    ptw_check_configuration pcc ON pcc.check_id = c.id
                                WHERE 
                                    pjt.organisation_id = @OrgId
                                    AND pjt.`status` = @Status 
                                    AND ps.`status` = @Status 
                                    AND c.`status` = @Status
                                ORDER BY 
                                    c.job_type_id, 
                                    ps.rank, 
                                    c.id, 
                                    co.id;";

                // SignatureCheckType limits the signature join to section-level rows or rows with
                // no type, so signature rows of other types add no extra rows for a check.
                var param = new
                {
                    OrgId = orgId,
                    Status = status,
                    SignatureCheckType = SignatureType.Section
                };

                isOpen = OpenConnection();

                // Dapper buffers results by default, so the Any check and the grouping read the
                // same in-memory rows rather than running the query twice.
                var query_result = _conn.Query<dynamic>(query, param);

                // An organisation with no matching rows gets null rather than an empty list, so
                // callers must check for null.
                if (!query_result.Any())
                {
                    return null;
                }
                else
                {
                    // Anonymous-type keys compare by value, so rows with equal columns fall into
                    // one group. Option rows with a null option id are skipped, and sections are
                    // sorted by Rank. For example, take rows (job 5, section B rank 1, check 12,
                    // no option), (job 5, section A rank 2, check 10, option 1), (job 5, section A
                    // rank 2, check 10, option 2) and (job 5, section A rank 2, check 11, no
                    // option). They yield one job type with section B, then section A. Section A
                    // holds check 10 with options 1 and 2, and check 11 with an empty option list.
                    return query_result
                        .GroupBy(jobType => new
                        {
                            Id = jobType.Id,
                            JobType = jobType.JobType,
                            OrganisationId = jobType.OrganisationId
                        })
                        .Select(jobTypeGroup => new JobTypes
                        {
                            Id = (int?)jobTypeGroup.Key.Id,
                            JobType = jobTypeGroup.Key.JobType,
                            OrganisationId = (int?)jobTypeGroup.Key.OrganisationId,
                            Sections = jobTypeGroup.GroupBy(section => new
                            {
                                SectionId = section.SectionId,
                                SectionName = section.SectionName,
                                SectionType = section.SectionType,
                                OrganisationId = section.OrganisationId,
                                CreatedOn = section.CreatedOn,
                                Status = section.Status,
                                Rank = section.Rank,
                                AllowAttachments = section.AllowAttachments,
                                FileUploadControl = section.FileUploadControl
                            })
                            .Select(sectionGroup => new SectionDTO
                            {
                                SectionId = (int)sectionGroup.Key.SectionId,
                                SectionName = (string)sectionGroup.Key.SectionName,
                                SectionType = Enum.TryParse<SectionTypes>(sectionGroup.Key.SectionType.ToString(), true, out SectionTypes parsedSectionType) ? (SectionTypes?)parsedSectionType : (SectionTypes?)null,
                                OrganisationId = (int)sectionGroup.Key.OrganisationId,
                                CreatedOn = (DateTime)sectionGroup.Key.CreatedOn,
                                AllowAttachments = sectionGroup.Key.AllowAttachments,
                                Status = sectionGroup.Key.Status ? 1 : 0,
                                Rank = (int)sectionGroup.Key.Rank,

                                FileUploadControl = !string.IsNullOrEmpty(sectionGroup.Key.FileUploadControl)
                                    ? JsonConvert.DeserializeObject<Dictionary<string, bool>>(sectionGroup.Key.FileUploadControl) 
                                    : null,

                                Checks = sectionGroup.GroupBy(check => new
                                {
                                    CheckId = check.CheckId,
                                    Check = check.Check,
                                    SectionId = check.SectionId,
                                    JobTypeId = check.JobTypeId,
                                    Type = check.Type,
                                    Value = check.Value,
                                    IsMandatory = check.IsMandatory,
                                    CreatedOn = check.CheckCreatedOn,
                                    StringSignatureConfiguration = check.StringSignatureConfiguration,
                                    CheckConfigurationJson = check.CheckConfigurationJson
                                })
                                .Select(checkGroup => new CheckDTO
                                {
                                    Id = (int)checkGroup.Key.CheckId,
                                    Check = (string)checkGroup.Key.Check,
                                    SectionId = (int)checkGroup.Key.SectionId,
                                    JobTypeId = (int)checkGroup.Key.JobTypeId,
                                    Type = (string)checkGroup.Key.Type,

                                    Value = checkGroup.Key.Type == "matrix" && !string.IsNullOrWhiteSpace(checkGroup.Key.Value)
                                        ? JsonConvert.DeserializeObject<List<MatrixValue>>(checkGroup.Key.Value) 
                                        : checkGroup.Key.Value,

                                    IsMandatory = checkGroup.Key.IsMandatory ? 1 : 0,
                                    CreatedOn = (DateTime)checkGroup.Key.CreatedOn,

                                    SignatureConfiguration = !string.IsNullOrWhiteSpace(checkGroup.Key.StringSignatureConfiguration)
                                        ? JsonConvert.DeserializeObject<SignatureConfiguration>(checkGroup.Key.StringSignatureConfiguration) 
                                        : null,

                                    CheckOptions = checkGroup.Where(option => option.OptionId != null)
                                        .Select(option => new CheckOptionDTO
                                        {
                                            OptionId = (int)option.OptionId,
                                            OptionText = (string)option.OptionText
                                        }).ToList(),

                                    CheckConfiguration = !string.IsNullOrWhiteSpace(checkGroup.Key.CheckConfigurationJson)
                                        ? JsonConvert.DeserializeObject<CheckConfiguration>(checkGroup.Key.CheckConfigurationJson)
                                        : null,
                                }).ToList()
                            }).OrderBy(section => section.Rank).ToList()
                        }).ToList();
                }
            }
            finally
            {
                // Receives the flag returned by OpenConnection, or false if it never ran, and runs
                // whether the method returns a list, returns null or throws.
                CloseConnection(isOpen);
            }
        }
    }
}
