/*
 * Looks up one task category for an organisation and returns it with its checklist questions,
 * answer options, site IDs, asset type IDs and attachments as a single anonymous payload. The
 * organisation is checked first, then the shared connection is opened for the category, option,
 * site, attachment and asset-type lookups. The connection is closed in the finally block whether
 * the method succeeds, returns early or throws.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Models;
using System.Web;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.BLL
{
    public partial class TaskBLL : BaseBLL
    {

        public async Task<BaseResponse> GetTaskCategoryById(int orgId, int categoryId)
        {
            // Starts as Fail, so each early return reports failure without setting the status
            // again.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                // A missing organisation returns a Fail response with a message, and this branch
                // sets no HTTP code. Only the missing-category branch below sets one (404).
                OrganisationDBO org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Opened after the organisation check and before the synchronous repository calls
                // that use the shared connection.
                _conn.Open();
                TaskCategoryDBO taskCategory = _repo.GetTaskCategoryById(orgId, categoryId);
                if (taskCategory == null)
                {
                    response.Message = "Category not found";
                    response.Status = ResponseStatus.Fail;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Collect checklist IDs of the questions that have answer options
                List<int> checklistIds = taskCategory.Checklists
                    .Where(cl => cl.QuestionType == QuestionType.MCQ && cl.ChecklistId.HasValue)
                    .Select(cl => cl.ChecklistId.Value)
                    .ToList();

                // One batched lookup covers only the MCQ questions that have an ID. For example,
                // MCQ question 7 and free-text question 8 send only [7], so question 8 ends up
                // with an empty Options list.
                Dictionary<int, List<ChecklistOptionDTO>> checklistOptions = _repo.GetChecklistOptionsByChecklistIds(checklistIds);

                // Nulls get defaults: DisplayOrder 1, not mandatory, free-text type, single
                // select. Questions with no ChecklistId or no entry in the lookup get an empty
                // option list rather than null.
                List<TaskChecklistDTO> checklistDTOs = taskCategory.Checklists.Select(cl => new TaskChecklistDTO
                {
                    ChecklistId = cl.ChecklistId,
                    CategoryId = cl.CategoryId,
                    Question = cl.Question,
                    DisplayOrder = cl.DisplayOrder ?? 1,
                    IsMandatory = cl.IsMandatory ?? false,
                    QuestionType = cl.QuestionType ?? QuestionType.FREETEXT,
                    Options = cl.ChecklistId.HasValue && checklistOptions.ContainsKey(cl.ChecklistId.Value)
                                ? checklistOptions[cl.ChecklistId.Value]
                                : new List<ChecklistOptionDTO>(),
                    MultiSelect = cl.MultiSelect ?? false
                }).ToList();

                // This lookup and the two below filter by categoryId alone. They rely on the
                // category already having been found for this orgId.
                List<int> siteIds = _repo.GetTaskCategoryLocationIds(categoryId);

                List<TaskCategoryAttachmentDBO> taskCategoryAttachments = await _repo.GetTaskCategoryAttachments(categoryId);

                List<int> assetTypeIds = _repo.GetAssetTypeIdsByTaskCategoryId(categoryId);

                response.Status = ResponseStatus.Success;
                // The response wraps the category fields in a TaskCategory object, which sets the
                // shape callers receive.
                response.Data = new
                {
                    TaskCategory = new
                    {
                        taskCategory.Id,
                        taskCategory.OrganisationId,
                        taskCategory.Name,
                        taskCategory.CategoryDescription,
                        taskCategory.ShortCode,
                        taskCategory.CreatedOn,
                        taskCategory.CreatedBy,
                        taskCategory.ModifiedOn,
                        taskCategory.ModifiedBy,
                        taskCategory.Status,
                        taskCategory.EnableAssetAssociation,
                        SiteIds = siteIds,
                        AssetTypeIds = assetTypeIds,
                        TaskCategoryAttachments = taskCategoryAttachments,
                        Checklists = checklistDTOs
                    }
                };
            }
            catch (Exception ex)
            {
                // Any exception becomes an Error status with a generic message. The details go
                // only to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetTaskCategoryById");
            }
            finally
            {
                // The state is checked because the connection may never have been opened, as
                // happens when the organisation check returns early or throws.
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }
    }
}
