/*
 * Exposes the task module over HTTP under Organisations/{orgId}: task create, read, update, delete
 * and listing, task statuses and categories, comments and reopen comments, attachment uploads,
 * exports, bulk import, dashboard counts and extension requests. Each action builds its own
 * TaskBLL from the CONNECTION_STRING setting and the caller's details, makes one call on it and
 * returns the BaseResponse it gets back unchanged. Access checks run through the attributes before
 * the action body, so the controller keeps no state, binds only route, query or body values, and
 * leaves success, payload and error handling to the business layer.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;


namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Every action here carries Authorise with token validation and UserOrganisationAccess for the
    /// Tasks module, told to find orgId in the route, so every route template must keep the {orgId}
    /// name. Most also carry MimetoAuthorise: Read for queries, counts and exports, Create for
    /// creates, updates, uploads, imports and comments, and Update for deletes.
    /// </summary>
    public class TaskController : BaseController
    {
        // Create Method 
        /// <summary>
        /// Method to create a new Task.
        /// </summary>
        /// <param name="createTask"></param>
        /// <returns></returns>
        // POST Organisations/{orgId}/Tasks
        [HttpPost]
        [Route("Organisations/{orgId}/Tasks")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateTask(int orgId, [FromBody] CreateTaskDTO createTask)
        {
            // A fresh TaskBLL is built per request from the CONNECTION_STRING setting and
            // CurrentUserDetails inherited from BaseController, so no business-layer instance is
            // shared between calls; the same two-line pattern repeats in every action below.
            TaskBLL taskBll = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route orgId and the body DTO are passed straight through, and whatever response
            // TaskBLL builds, success or failure, reaches the client as is.
            return await taskBll.CreateTask(orgId, createTask);
        }

        /// <summary>
        /// Method to create a new Task Status
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="taskStatus">Request Body</param>
        /// <returns>Base Resposne with success true/false</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Status")]
        public async Task<BaseResponse> CreateTaskStatus(int orgId, [FromBody] CreateTaskStatusDTO taskStatus)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Statuses live under Organisations/{orgId}/Status, a path of their own beside the
            // task routes, and the create receives only the org id and the body.
            return await bllTask.CreateTaskStatus(orgId, taskStatus);
        }

        // Get Task Status Method
        /// <summary>
        /// Method to Get Task Status by Status ID.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="statusId">Status ID</param>
        /// <returns>Base Response: Success True with the response payload else Success False</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Status/{statusId}")]
        public async Task<BaseResponse> GetTaskStatusById(int orgId, int statusId)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Both route ids are forwarded, so the status lookup gets the same orgId that
            // UserOrganisationAccess has already checked, not only the statusId.
            return await bllTask.GetTaskStatusById(orgId, statusId);
        }

        // Update Task Status
        /// <summary>
        /// Method to update the Task Status.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="statusId"></param>
        /// <param name="taskStatus">CreateTaskStatusDTO object</param>
        /// <returns>BaseResponse</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Status/{statusId}")]
        public async Task<BaseResponse> UpdateTaskStatus(int orgId, int statusId, [FromBody] CreateTaskStatusDTO taskStatus)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The body type is CreateTaskStatusDTO, the same type the create action binds, so a
            // field added to that DTO changes both the create and the update of a status.
            return await bllTask.UpdateTaskStatus(orgId, statusId, taskStatus);
        }

        // Delete Task Status
        /// <summary>
        /// Method to Delete Task Status.
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="statusId">Status Id</param>
        /// <returns>API Response with Success True/False</returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Status/{statusId}")]
        public async Task<BaseResponse> DeleteTaskStatus(int orgId, int statusId)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The delete is gated by the Update flag of MimetoAuthorise, as are the category and
            // task deletes further down, rather than by Create.
            return await bllTask.DeleteTaskStatus(orgId, statusId);
        }

        // Get All Task Statuses
        // GET Organisations/{orgId}/Statuses
        /// <summary>
        /// Method to Get All the Task Statuses.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <returns>Base Response: Success True with the response payload else Success False</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Statuses")]
        public async Task<BaseResponse> GetAllTaskStatuses(int orgId, [FromUri]TaskStatusFilter taskStatusFilter)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The filter is bound from the query string through FromUri, so this GET carries it
            // without a body; note the plural Statuses path, distinct from the singular
            // Status/{statusId} used for one status.
            return await bllTask.GetAllTaskStatuses(orgId, taskStatusFilter);
        }

        /// <summary>
        /// Method to Get All Tasks.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <returns>Base Response: Success True with the response payload else Success False</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks")]
        public async Task<BaseResponse> GetAllTask(int orgId, [FromUri]TaskFilterParam TaskFilterParams)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The same GetAllTask call also backs the POST Tasks/List action further down, which
            // binds the identical TaskFilterParam from the JSON body instead of the query string,
            // so any change to the filter type or to GetAllTask affects both endpoints.
            return await bllTask.GetAllTask(orgId, TaskFilterParams);
        }


        /// <summary>
        /// Method to get Task by Taskid.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="taskId"></param>
        /// <returns>Base Response: Success True with the response payload else Success False</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/{taskId}")]
        public async Task<BaseResponse> GetTaskByTaskId(int orgId, int taskId)
        {
            // Along with ExportTaskPDF, this is one of only two actions that pass true as the
            // second Authorise argument; all other actions pass false.
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bllTask.GetTaskByTaskId(orgId, taskId);
        }

        /// <summary>
        /// Method to update the Task.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="taskId"></param>
        /// <returns>Task</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/{taskId}")]
        public async Task<BaseResponse> UpdateTask(int orgId, int taskId)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // No body parameter is bound for this update, so only orgId and taskId from the route
            // are handed to UpdateTask and nothing from the request body passes through this
            // method.
            return await bllTask.UpdateTask(orgId, taskId);
        }

        // Create Task Category
        /// <summary>
        /// Method to create a new Task Category(CreateTaskCategoryDTO contains taskCategoryName, assetEquipmentEnabled, isActiveStatus, isReadOnly, consequenceTemplateName, group).
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="taskCategory">CreateTaskCategoryDTO object</param>
        /// <returns>CreateTaskCategoryDTO</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Category")]
        public async Task<BaseResponse> CreateTaskCategory(int orgId, [FromBody] CreateTaskCategoryDTO taskCategory)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Category routes use the singular Category segment for create, read, update and
            // delete, and the plural Categories for the filtered list.
            return await bllTask.CreateTaskCategory(orgId, taskCategory);
        }

        /// <summary>
        /// Method to Get Task Category by Category Id.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="categoryId">Category Id</param>
        /// <returns>Base Response: Success True with the response payload else Success False</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Category/{categoryId}")]
        public async Task<BaseResponse> GetTaskCategoryById(int orgId, int categoryId)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Like the status lookup, the category read forwards both the organisation id and the
            // category id from the route.
            return await bllTask.GetTaskCategoryById(orgId, categoryId);
        }

        // Update Task Category
        /// <summary>
        /// Method to update the Task Category.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="categoryId"></param>
        /// <param name="taskCategory">CreateTaskCategoryDTO object</param>
        /// <returns>CreateTaskCategoryDTO</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Category/{categoryId}")]
        public async Task<BaseResponse> UpdateTaskCategory(int orgId, int categoryId, [FromBody] CreateTaskCategoryDTO taskCategory)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The body reuses CreateTaskCategoryDTO, mirroring how the status update reuses the
            // status create DTO, so create and update of a category share one shape.
            return await bllTask.UpdateTaskCategory(orgId, categoryId, taskCategory);
        }

        /// <summary>
        /// Method to Delete Task Category.
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="categoryId">Category Id</param>
        /// <returns>API Response with Success True/False and Http Codes(200, 400)</returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Category/{categoryId}")]
        public async Task<BaseResponse> DeleteTaskCategory(int orgId, int categoryId)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The call goes to DeleteTaskCategoriesAsync with the single categoryId from the
            // route; unlike the other category calls, the method name carries the Async suffix.
            return await bllTask.DeleteTaskCategoriesAsync(orgId, categoryId);
        }

        /// <summary>
        /// Method to Get All the Task Categories based on search criteria.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <returns>Base Response: Success True with the response payload else Success False</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Categories")]
        public async Task<BaseResponse> GetAllTaskCategories(int orgId, [FromUri]TaskCategoryFilter taskCategoryFilter)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Filters come from the query string here; the POST TaskCategories/Dropdown action
            // further down sends the same TaskCategoryFilter type in a body to a different method,
            // GetAllTaskCategoriesForDropdown.
            return await bllTask.GetAllTaskCategories(orgId, taskCategoryFilter);
        }

        //Upload Task Attachments
        /// <summary>
        /// Method to upload Task attachments.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <returns>Base Response: Success True with the response payload else Success False</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Task/{taskId}/TaskAttachments")]
        public async Task<BaseResponse> UploadTaskAttachments(int orgId, int taskId)
        {
            TaskBLL bll = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // No file parameter is bound: only orgId and taskId from the route reach
            // InsertTaskAttachments, so the uploaded content is not read in this controller. The
            // route uses the singular Task segment.
            return await bll.InsertTaskAttachments(orgId, taskId);
        }

        /// <summary>
        /// TO upload Associated Document(template) for TaskCategroy
        /// </summary>
        /// <param name="categoryId">TaskCategoryId</param>
        /// <returns>BaseResponse</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TaskCategory/{categoryId}/AssociatedDocuments")]
        public BaseResponse UploadTaskCategoryAttachments(int orgId, int categoryId)
        {
            TaskBLL bll = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This action is synchronous: UploadTaskCategoryAssociatedDocuments returns a
            // BaseResponse directly and the action returns it without await, so the request thread
            // stays in the call until it finishes. As with the other uploads, only the route ids
            // are passed.
            return bll.UploadTaskCategoryAssociatedDocuments(orgId, categoryId);
        }

        /// <summary>
        /// Returns the comments of a task; it shares GetTaskCommentsAsync with the category
        /// comments action below, and the entity type argument tells the business layer which kind
        /// of id it received.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/{taskId}/Comments")]
        public async Task<BaseResponse> GetTaskCommentsAsync(int orgId, int taskId)
        {
            TaskBLL bllAction = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // taskId goes into the entity id slot together with TaskCommentEntityType.Task;
            // changing the enum value would make the same number be read as an id of another kind,
            // for example task 42 read as category 42.
            return await bllAction.GetTaskCommentsAsync(orgId, taskId, TaskCommentEntityType.Task);
        }

        /// <summary>
        /// Returns comments for a task category through the same business method as the task
        /// comments action, with the categoryId from the route in place of the task id.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TaskCategory/{categoryId}/Comments")]
        public async Task<BaseResponse> GetTaskCategoryCommentsAsync(int orgId, int categoryId)
        {
            TaskBLL bllAction = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // TaskCommentEntityType.TaskCategory is the only argument that sets this call apart
            // from the task comments one; both send an org id and an entity id.
            return await bllAction.GetTaskCommentsAsync(orgId, categoryId, TaskCommentEntityType.TaskCategory);
        }

        /// <summary>
        /// Method to add comment.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request">TaskCommentDTO</param>
        /// <returns>BaseResponse</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/{taskId}/Comment")]
        public async Task<BaseResponse> AddTaskCommentAsync(int orgId, int taskId, [FromBody] CreateTaskCommentRequestDTO request)
        {
            TaskBLL bllTaskHistory = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The last argument is false here and true in AddTaskReopenCommentAsync at the end of
            // this controller, which otherwise makes the same call with the same request DTO type;
            // that flag is the only difference between the two endpoints at this level.
            return await bllTaskHistory.AddTaskCommentAsync(orgId, taskId, request, false);
        }

        /// <summary>
        /// Method to upload Task Comment media files
        /// /// </summary>
        /// <param name="orgId">OrganisationId</param>
        /// <param name="taskId">TaskId</param>
        /// <param name="taskCommentId">TaskCommentId</param>
        /// <returns>Success= Data contains success url and Fail=Error</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Task/{taskId}/Comment/{taskCommentId}/UploadTaskCommentMedia")]
        public BaseResponse UploadTaskHistoryAttachments(int orgId, int taskId, int taskCommentId)
        {
            TaskBLL bllTaskHistory = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Synchronous, like the category document upload: the three route ids are passed and
            // no file is bound, so the media content is not read here. The route uses the singular
            // Task and Comment segments, not the plural Tasks used when adding the comment.
            return bllTaskHistory.UploadTaskHistoryAttachments(orgId, taskId, taskCommentId);
        }

        /// <summary>
        /// Method to export Task in the form of a XLSX,CSV or PDF.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="exportFilter">Filters</param>
        /// <returns></returns>
        // POST  Organisations/{orgId}/ExportTasks       
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/ExportTasks")]
        public async Task<BaseResponse> ExportTasks(int orgId, [FromBody] ExportTaskFilter exportFilter)
        {
            TaskBLL taskBl = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The export filter is bound from a POST body and the action is gated by the Read
            // flag; the shape and content of the returned export are decided entirely by
            // ExportTasks.
            return await taskBl.ExportTasks(orgId, exportFilter);
        }

        // Export Task Bulk import Template
        /// <summary>
        /// Method to Export Task Bulk import Template.
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        // GET Organisations/{orgId}/Tasks/BulkImportTemplate     
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/BulkImportTemplate")]
        public async Task<BaseResponse> ExportTaskBulkImportTemplate(int orgId)
        {
            TaskBLL taskBl = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Only orgId is passed, so the template returned depends on the organisation and on
            // the caller's details given to the TaskBLL constructor, not on any request data.
            return await taskBl.ExportTaskBulkImportTemplate(orgId);
        }

        /// <summary>
        /// method to import tasks from excel
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/BulkImport")]
        public async Task<BaseResponse> ImportTasksFromExcel(int orgId)
        {
            TaskBLL taskBl = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // As with the uploads, no file is bound here and ImportTasksFromExcel receives only
            // orgId. The route shares the Tasks/ prefix with Tasks/{taskId}, but this is a POST,
            // while that template serves only GET and PUT.
            return await taskBl.ImportTasksFromExcel(orgId);
        }

        /// <summary>
        /// Builds a PDF export for a single task given by the route taskId; along with
        /// GetTaskByTaskId it is one of the two actions that pass true to Authorise.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/ExportTaskPdf/{taskId}")]
        public async Task<BaseResponse> ExportTaskPDF(int orgId, int taskId, bool Export = false)
        {
            TaskBLL bll = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Only orgId and taskId are handed to ExportTaskPDF; the result comes back as a
            // BaseResponse like every other action, not as a raw file stream.
            return await bll.ExportTaskPDF(orgId, taskId);
        }

        // GEt tasks
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/List")]
        public async Task<BaseResponse> GetTaskList(int orgId, [FromBody]TaskFilterParam TaskFilterParams)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // POST counterpart of GET Organisations/{orgId}/Tasks: it makes the identical
            // GetAllTask call, but the TaskFilterParam comes from the JSON body rather than the
            // query string.
            return await bllTask.GetAllTask(orgId, TaskFilterParams);
        }

        /// <summary>
        /// Serves the category list for dropdowns, taking its TaskCategoryFilter from a POST body
        /// and calling GetAllTaskCategoriesForDropdown rather than GetAllTaskCategories.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TaskCategories/Dropdown")]
        public async Task<BaseResponse> TaskCategoryDropdown(int orgId, [FromBody]TaskCategoryFilter taskCategoryFilter)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bllTask.GetAllTaskCategoriesForDropdown(orgId, taskCategoryFilter);
        }

        //Upload Task Attachments
        /// <summary>
        /// Method to upload Task attachments.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <returns>Base Response: Success True with the response payload else Success False</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Task/UploadAttachments")]
        public async Task<BaseResponse> UploadSubTaskAttachments(int orgId)
        {
            TaskBLL bll = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This upload is tied to no task id: only orgId reaches UploadTaskAttachments, unlike
            // the Task/{taskId}/TaskAttachments action, which calls InsertTaskAttachments with a
            // task id.
            return await bll.UploadTaskAttachments(orgId);
        }

        /// <summary>
        /// Returns task counts for one site: siteId comes from the route and the other filters are
        /// bound from the query string through FromUri.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/List/Site/{siteId}/Counts")]
        public async Task<BaseResponse> GetTaskCounts(int orgId, int siteId, [FromUri]DashboardTaskCountFilters filter)
        {
            TaskBLL bll = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // orgId, siteId and the filter are forwarded in that order, so the site in the path
            // and the query filters reach GetTaskCounts as separate arguments.
            return await bll.GetTaskCounts(orgId, siteId, filter);
        }

        /// <summary>
        /// Method to Delete Task.
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="taskId">Task Id</param>
        /// <returns>API Response with Success True/False and Http Codes(200, 400)</returns>
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Task/{taskId}")]
        public async Task<BaseResponse> DeleteTask(int orgId, int taskId)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // With no verb attribute, Web API picks the HTTP verb from the Delete prefix of the
            // action name. The route uses the singular Task/{taskId}, while reading and updating a
            // task use the plural Tasks/{taskId}.
            return await bllTask.DeleteTaskAsync(orgId, taskId);
        }

        /// <summary>
        /// Counterpart of GetTaskCounts without a site in the route: the filter is taken from a
        /// POST body of type MultiDashboardTaskCountFilters and passed to GetMultiSiteTaskCounts.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/List/Counts")]
        public async Task<BaseResponse> GetMultiSiteTaskCounts(int orgId, [FromBody]MultiDashboardTaskCountFilters filter)
        {
            TaskBLL bll = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetMultiSiteTaskCounts(orgId, filter);
        }


        /// <summary>
        /// Method to create a new Task extension request.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        // POST Organisations/{orgId}/Tasks/{taskId}/RequestExtension
        [HttpPost]
        [Route("Organisations/{orgId}/Tasks/{taskId}/RequestExtension")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> RequestExtension(int orgId, int taskId, [FromBody] ExtensionRequestDTO request)
        {
            TaskBLL taskBll = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // taskId comes from the route and is passed beside the ExtensionRequestDTO body, so
            // the task the extension applies to is set by the URL.
            return await taskBll.RequestTaskExtension(orgId, taskId, request);
        }

        /// <summary>
        /// Lists the tasks linked to an entity of another module, with the module and the entity
        /// both given in the route.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Module/{moduleId}/Entity/{entityId}/Tasks")]
        public async Task<BaseResponse> GetTaskGroupedBySection(int orgId, int entityId, int moduleId)
        {
            TaskBLL bll = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Web API binds parameters by name, so the route order moduleId then entityId need not
            // match the signature; what matters is the call, which passes entityId before moduleId
            // to GetTasksGroupedBySection, and swapping them would look up the wrong records.
            return await bll.GetTasksGroupedBySection(orgId, entityId, moduleId);
        }

        /// <summary>
        /// Method to get list of task reopen comments.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="taskId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/{taskId}/ReopenComments")]
        public async Task<BaseResponse> GetTaskReopenCommentsAsync(int orgId, int taskId)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Reopen comments are read through their own method, GetTaskReopenCommentsAsync, not
            // through GetTaskCommentsAsync with an entity type as the ordinary task comments are.
            return await bllTask.GetTaskReopenCommentsAsync(orgId, taskId);
        }

        /// <summary>
        /// Method to add task reopen comment
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="taskId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Tasks", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Tasks, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Tasks/{taskId}/ReopenComment")]
        public async Task<BaseResponse> AddTaskReopenCommentAsync(int orgId, int taskId, [FromBody] CreateTaskCommentRequestDTO request)
        {
            TaskBLL bllTask = new TaskBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Same AddTaskCommentAsync call and CreateTaskCommentRequestDTO as the ordinary
            // comment endpoint; the final true is the only difference, and the route segment is
            // ReopenComment instead of Comment.
            return await bllTask.AddTaskCommentAsync(orgId, taskId, request, true);
        }
    }
}
