using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Thin API controller for courses, batches, training needs, quizzes, counts and exports. Each
    /// action builds its own business-layer object and returns whatever it produces. Access rules
    /// live entirely in the attributes on each action, so adding or removing one changes who can
    /// call the route.
    /// </summary>
    public class CoursesController : BaseController
    {
        /// <summary>
        /// The parameterless constructor lets Web API create the controller per request.
        /// CurrentUserDetails, read by every action, comes from the base class.
        /// </summary>
        public CoursesController() : base() { }

        /// <summary>
        /// Get courses under a organisation, only for owned organisations
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseFilters">
        /// Values Of CourseFilters:
        /// Page,
        /// PageSize,
        /// SystemAdministrationId,
        /// Sort [ Name,
        /// Code
        /// Status
        /// ],
        /// Order [Asc,Desc],
        /// Status [Active,Inactive],
        /// VerNameEq,
        /// CodeEq,
        /// </param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Courses", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses")]
        public BaseResponse GetCoursesByOrgId([FromUri]CourseFilters courseFilters, int orgId)
        {
            // A new CoursesBLL is made per call with the "CONNECTION_STRING" connection and the
            // caller's details, so no state is shared between requests. The same pattern repeats
            // in every action below.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // courseFilters comes from the query string. If no filter values are sent, the object
            // Web API binds, or null, is passed on unchanged.
            return coursesBLL.GetCoursesByOrgId(courseFilters,orgId);
        }

        /// <summary>
        /// Create a course, only for owned organisations
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        ///  <param name="course">
        /// Values Of Course:
        /// CourseId (In the Created Response),
        /// OrganisationId (In the Created Response),
        /// Name,
        /// Code,
        /// Status,
        /// Reference,
        /// </param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Courses", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses")]
        public BaseResponse CreateCourse(int orgId)
        {
            // No action parameter receives the request body, so the course fields listed above are
            // not model-bound here. Only orgId from the route reaches the business layer.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.CreateCourse(orgId);
        }

        /// <summary>
        /// Update a course, only for owned organisations
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        ///  <param name="course">
        /// Values Of Course:
        /// CourseId (In the Created Response),
        /// OrganisationId (In the Created Response),
        /// Name,
        /// Code,
        /// Status,
        /// Reference,
        /// </param>
        [HttpPut]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Courses", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/{courseId}")]
        public BaseResponse UpdateCourse(int orgId,int courseId)
        {
            // As with CreateCourse, only the route values orgId and courseId are bound, and the
            // body is left unbound by this action. This PUT is guarded by Create = 2 on "Courses",
            // the same level as creation.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.UpdateCourse(orgId, courseId);
        }

        /// <summary>
        /// Add a batch, only for owned organisations the batch is associated with
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batch">Batch</param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches")]
        public BaseResponse AddBatch(CourseBatchesDBO batch, int orgId, int courseId)
        {
            // This overload takes courseId from the route and calls CreateBatch. The other
            // AddBatch below, on "Organisations/{orgId}/Batches", calls CreateTrainingBatch and
            // has no route courseId. The two share a name but not a route, so Web API can tell
            // them apart.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.CreateBatch(batch, orgId, courseId);
        }

        /// <summary>
        /// Update batch, only for owned organisations the batch is associated with
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="batch">
        ///   "ScheduleDate": "2019-11-14 10:43:00",
        ///   "ScheduleEndDate": "2019-11-14 10:43:00",
        ///   "TimeZone":  0,
        ///   "Instructions": "A",
        ///   "TargetAudience": "string",
        ///   "Location": "string",
        ///   "ProcedureBinderInformation": "A",
        ///   "GoldenRule": "A",
        ///   "CapsRule": "A",
        ///   "MeetingRequirements": "A",
        ///   "Status": "ResidentialTrainingRoom",
        ///   "DateHeldFrom": "2019-11-14 10:43:00",
        ///   "DateHeldTo": "2019-11-14 10:43:00",
        ///   "Participants":
        ///   [
        ///    {
        ///      "UserId": 125,
        ///      "AttendanceStatus": "Present"
        ///    }
        ///  ]
        ///}
        /// </param>
        [HttpPut]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches/{batchId}")]
        public BaseResponse UpdateBatch(CourseBatchesDBO batch, int orgId, int courseId, int batchId)
        {
            // batch comes from the JSON body described above, while orgId, courseId and batchId
            // come from the route. The body's own ids, if any, are passed alongside the route ids
            // rather than replacing them.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.UpdateBatch(batch, orgId, courseId, batchId);
        }

        /// <summary>
        /// Delete batch participant, only for owned organisations the batch is associated with
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="userId">User Id</param>
        [HttpDelete]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches/{batchId}/Participants/{userId}")]
        public BaseResponse DeleteBatchParticipant(int orgId, int courseId, int batchId, int userId)
        {
            // Guarded by token ownership, organisation access for the Training register module,
            // and Update = 2 on "Training register", following the batch deletion convention.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.DeleteBatchParticipant(orgId, courseId, batchId, userId);
        }

        /// <summary>
        /// Get batch, only for owned organisations the batch is associated with
        /// </summary>
        /// <param name="batchFilters">BatchFilter</param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("Batches")]
        public BaseResponse GetBatches([FromUri]BatchFilters batchFilters)
        {
            // orgId is read from the query string here (PropertyLocation Query), since the route
            // has no orgId segment. The POST on the same "Batches" path reads OrgId from the body
            // instead. Both reach the same GetBatch method.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.GetBatch(batchFilters);
        }

        /// <summary>
        /// Delete batch, only for owned organisations the batch is associated with
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        [HttpDelete]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches/{batchId}")]
        public BaseResponse DeleteBatchByCourseIdAndBatchId(int orgId, int courseId, int batchId)
        {
            // Deleting a batch requires Update = 2 on "Training register", not a separate delete
            // level. The same convention is used for course and training need deletion.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.DeleteBatchByCourseIdAndBatchId(orgId, courseId, batchId);
        }

        /// <summary>
        /// Get batch by id
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches/{batchId}")]
        public BaseResponse GetBatchById(int orgId, int courseId, int batchId)
        {
            // GET on this template and PUT/DELETE on the same template are separate actions,
            // chosen by HTTP verb.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.GetBatchById(orgId, courseId, batchId);
        }

        /// <summary>
        /// Get course list by Organisation Id
        /// </summary>
        /// <param name="orgId">OrganisationId</param>
        /// <param name="courseFilters">
        /// Values Of CourseFilters:
        /// Page,
        /// PageSize,
        /// SystemAdministrationId,
        /// Sort [ Name,
        /// Code
        /// Status
        /// ],
        /// Order [Asc,Desc],
        /// Status [Active,Inactive],
        /// NameEq,
        /// CodeEq,
        /// </param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/List")]
        public BaseResponse GetCourseListForOrganisation(int orgId, [FromUri]CourseFilters courseFilters)
        {
            // This route and "Organisations/{orgId}/Courses/{courseId}" both accept a GET. Web API
            // attribute routing ranks the literal segment "List" ahead of the parameter, so "List"
            // reaches this action and not GetCourseById. It needs only token validation, not
            // OWNED_ORGS.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.GetCourseListForOrganisation(orgId, courseFilters);
        }

        /// <summary>
        /// Get course batches by Organisation Id
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Course/Batches/List")]
        public BaseResponse GetCourseBatchesByOrgId(int orgId)
        {
            // The path uses singular "Course" ("Course/Batches/List"), unlike the plural "Courses"
            // routes. Clients must call it exactly as written.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.GetCourseBatchesByOrgId(orgId);
        }

        /// <summary>
        /// Get course by Course Id
        /// </summary>
        /// <param name="courseId">Course Id</param>
        /// <param name="orgId">Organisation Id</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/{courseId}")]
        public BaseResponse GetCourseById(int orgId,int courseId)
        {
            // Token validation plus organisation access for Courses is all that guards this read.
            // No MimetoAuthorise read level is applied.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.GetCourseById(orgId, courseId);
        }

        /// <summary>
        /// Delete course by Course Id
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseId">Course Id</param>
        [HttpDelete]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Courses", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/{courseId}")]
        public BaseResponse DeleteCourseById(int orgId,int courseId)
        {
            // Deleting a course requires Update = 2 on "Courses". The route is shared with
            // GetCourseById and UpdateCourse, with the verb deciding which action runs.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.DeleteCourseById(orgId, courseId);
        }
        /// <summary>
        /// Get course batches by User Id
        /// </summary>
        /// <param name="userId">User Id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Users/{userId}/Courses/{courseId}/Batches/{batchId}")]
        public BaseResponse GetCourseBatchesByUserId(int userId,int courseId,int batchId)
        {
            // The route has no orgId, so UserOrganisationAccess is not applied. Only token
            // validation runs before userId, courseId and batchId are passed on.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.GetCourseBatchesByUserId(userId, courseId, batchId);
        }

        /// <summary>
        /// Get all site users in users table with a send registered confirmation (using worldid to link)   
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// returns a {1,2,3} id user
        ///   "Values":
        /// [
        /// {
        ///   "id": 1,
        ///   "text": "User One (world id)"
        /// },
        /// {
        ///   "id": 2,
        ///   "text": "User Two (world id)"
        /// },
        /// {
        ///   "id": 3,
        ///   "text": "User Three (world id)"
        /// }
        /// ]
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/BatchUsers/DropDown")]
        public BaseResponse GetUsersDropDownForBatchByOrganisationId(int orgId)
        {
            // The route starts with singular "Organisation", unlike most routes here. The response
            // shape is the id/text list shown in the summary.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.GetUsersDropDownForBatchByOrganisationId(orgId);
        }

        /// <summary>
        /// Upload Batch Attachment
        /// </summary>
        /// <param name="batchId">Batch ID</param>
        /// <remarks>Upload Image media type will be "batch_image", file location:batches/images </remarks>
        /// <remarks>Upload Documents media type will be "batch_document", file location:batches/documents</remarks>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Batch/{batchId}/BatchAttachments")]
        public BaseResponse UploadMedia(int batchId)
        {
            // Only batchId is bound, and the uploaded content is not a parameter of this action.
            // The media types and storage folders named in the remarks are the contract with the
            // client.
            CoursesBLL batchBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return batchBLL.UploadMedia(batchId);
        }

        /// <summary>
        /// Get User owned batch
        /// </summary>
        /// <param name="userOwnedBatch">Variable Users, Values:[210,211]</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Batches/Own")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Training, RequestPropertyName = "organisationId", PropertyLocation = PropertyLocationEnum.Query)]
        public async Task<BaseResponse> GetUsersOwnedBatch([FromUri] BatchOwnedFilter userOwnedBatch)
        {
            // userOrganisationAccess looks for "organisationId" in the query string, so the
            // filter's query key must use that exact name for the check to find it. Awaiting keeps
            // the async call inside this action.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await coursesBLL.GetUsersOwnedBatch(userOwnedBatch);
        }

        /// <summary>
        /// Update recognized batch participant photos
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="batchParticipantRecognizedPhotos">List of photos and recognition scores</param>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches/{batchId}/UpdateRecognizedPhotos")]
        public BaseResponse UpdateRecognizedBatchParticipantPhotos(
            int orgId,
            int courseId,
            int batchId,
            UpdateBatchParticipantRecognizedPhotosDTO batchParticipantRecognizedPhotos
            )
        {
            // Route ids and the body DTO are passed separately, in the order orgId, courseId,
            // batchId, body. The body carries the photos and recognition scores.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);            
            return coursesBLL.UpdateRecognizedBatchParticipantPhotos(orgId, courseId, batchId, batchParticipantRecognizedPhotos);
        }

        /// <summary>
        /// Upload Batch Group Photo
        /// </summary>
        /// <param name="batchId">Batch ID</param>
        /// <remarks>Upload Image media type will be "batch_group_photo", file location:batches/group_photos </remarks>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Batch/{batchId}/UploadGroupPhoto")]
        public BaseResponse UploadBatchGroupPhoto(int batchId)
        {
            CoursesBLL batchBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Same shape as UploadMedia. Only the route batchId is bound, and the file lives in
            // the request content.
            return batchBLL.UploadBatchGroupPhoto(batchId);
        }

        /// <summary>
        /// Exports a training summary
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseId">Course Id</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisation/{orgId}/Course/{courseId}/ExportTrainingSummary")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportTrainingSummary(int orgId, int courseId)
        {
            // The route uses singular "Organisation/{orgId}/Course/{courseId}". Access is checked
            // against the Courses module via the route orgId.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await coursesBLL.ExportTrainingSummary(orgId, courseId);
        }

        /// <summary>
        /// Get batch, only for owned organisations the batch is associated with
        /// </summary>
        /// <param name="batchFilters">
        ///IDs: This is an [] of BatchId for specific request
        ///OrgId: Specifies the organisaiton that you require the info for
        ///SddSearchBySourceSite: Specifies the search type of search by site - false results will just be for the selected org site, true will then include all sites.
        ///UserCanEditStatus:
        ///Headline: Gets name or Session code that a trainset contains"
        ///StartRow:
        ///BatchCourseEq: Specifies the course name you need
        ///BatchCourseCodeEq: Specifies the course code name you need
        ///BatchCourses: This is an [] of the CourseId's Specifies the courses you need
        ///StartDate: Specifies date with time of when the event/s start
        ///EndDate: Specifies date with time when the event/s end
        ///Sort: Specifies the sort of column the response should be on: (Course, SessionCode, StartDate, Status, EndDate, OrgSite)
        ///Order: Specifies the order of sorting the data: (Default Desc)
        ///BatchStatus: Specifies the status of the trainset records you want [] Values:(scheduled,cancelled,inprogress,postponed,withdrawn,completed,unscheduled,all)
        ///ModularCourseOnly: Shows only modular type courses for the specific sites or site hierarchy if SddSearchBySourceSite is true;
        /// </param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [Route("Batches")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Training, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        public BaseResponse GetBatchList([FromBody]BatchFilters batchFilters)
        {
            // POST on "Batches" carries the filter in the body. UserOrganisationAccess reads
            // "OrgId" from the body, so that property name must stay as it is on BatchFilters.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            
            // Shares GetBatch with the GET "Batches" action. Any change to GetBatch affects both
            // the query-string and body entry points.
            return coursesBLL.GetBatch(batchFilters);
        }
        /// <summary>
        /// Adding Users Quiz Answers to Course Batch
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="participantId">User Id</param>
        /// <param name="request">Request</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches/{batchId}/Participants/{participantId}/AnswerQuiz")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> AddQuizAnswers(int orgId, int courseId, int batchId, int participantId, [FromBody] QuizAnswersRequest request)
        {
            // The route participantId is passed as the user whose answers are stored. The quiz
            // answers themselves come from the body.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // GET and POST on the same "AnswerQuiz" route are split by verb. This POST stores
            // answers and the GET below reads them.
            return await coursesBLL.AddQuizAnswersAsync(participantId, request, orgId, courseId, batchId);
        }

        /// <summary>
        /// Get User Course Quizes
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="participantId">User Id</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches/{batchId}/Participants/{participantId}/AnswerQuiz")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetUserQuizes(int orgId, int courseId, int batchId, int participantId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Returns the quizzes for one participant in one batch of one course, all identified
            // by route values.
            return await coursesBLL.GetUserQuizesAsync(orgId, courseId, batchId, participantId);
        }

        /// <summary>
        /// Import and save batch attendance sheet
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="batchId">Batch Id</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [Route("Organisations/{orgId}/Batches/{batchId}/AttendanceSheet")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadBatchAttendanceSheet(int orgId, int batchId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The attendance sheet file is not bound as a parameter. Only orgId and batchId from
            // the route are handed to the business layer.
            return await coursesBLL.UploadBatchAttendanceSheet(orgId, batchId);
        }

        /// <summary>
        /// Add batch
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="batch">
        /// body should be of type batch. Parameters ( ScheduleDate:Datetime, ScheduleEndDate:Datetime, Status:{Scheduled, Postponed, Cancelled, Archived}).
        /// Participants : An array with following structure(UserId:integer, PhoneNumber:string(must be phone),isAssessor:boolean),
        /// </param>
        /// <remarks>Request example 
        /// {
        ///   "CourseId": 44,
        ///   "ScheduleDate": "2022-04-28T05:20:31.139Z",
        ///   "ScheduleEndDate": "2022-04-28T05:20:31.139Z",
        ///   "CourseVenueId": 0,
        ///   "CourseTrainerId": 0,
        ///   "Instructions": "string",
        ///   "TargetAudience": "string",
        ///   "Status": "string",
        ///   "TimeZone": 0,
        ///   "CapsRule": "string",
        ///   "CapsEvent": "string",
        ///   "Departments": [],
        ///   "Participants": [],
        ///   "IsAudit": false,
        ///   "TopCourseId": 11,
        ///   "BatchAttachments": [],
        ///   "ChecklistId": 0,
        ///   "Skus": [],
        ///   "ReferenceNumber": "string",
        ///   "ShowCourseOrgSiteName": false
        ///}
        ///Status possible values
        ///Scheduled (For normal scheduled events),
        ///Cancelled (For cancelled events),
        ///Postponed (For any postponed event)
        ///</remarks>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Batches")]
        public BaseResponse AddBatch(CourseBatchesDBO batch, int orgId)
        {
            // Unlike the route-based AddBatch, the course comes from CourseId in the body, since
            // this route has no courseId segment. The business method is CreateTrainingBatch, not
            // CreateBatch.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return coursesBLL.CreateTrainingBatch(batch, orgId);
        }

        /// <summary>
        /// Get Batch Qr Code PDF
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="batchId">Batch Id</param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Batches/{batchId}/QrcodeFile")]
        public async Task<BaseResponse> GetBatchQrPDF(int orgId, int batchId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Returns the batch QR document wrapped in a BaseResponse rather than as a raw file
            // stream.
            return await coursesBLL.GetBatchQrCodePDF(orgId, batchId);
        }
        /// <summary>
        /// Create a TNI Course
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        ///  <param name="request">
        /// Values Of TNI:
        /// Title,
        /// Date,
        /// ExpectedParticipants,
        /// FacilitatorUserId,
        /// OrganisationSiteId,
        /// CourseId,
        /// BatchStatus,
        /// Rejohn
        /// </param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "TNI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TNI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TrainingNeedIdentification")]
        public async Task<BaseResponse> CreateTni(TniRequestDTO request, int orgId)
        {
            // The body is bound before orgId here, but binding is by name, so parameter order does
            // not matter to Web API.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await coursesBLL.CreateTniAsync(request, orgId);
        }

        /// <summary>
        /// Update a TNI Course
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="id">TNI Id</param>
        ///  <param name="request">
        /// Values Of TNI:
        /// Title,
        /// Date,
        /// ExpectedParticipants,
        /// FacilitatorUserId,
        /// OrganisationSiteId,
        /// CourseId,
        /// BatchStatus,
        /// Rejohn
        /// </param>
        [HttpPut]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "TNI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TNI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TrainingNeedIdentification/{id}")]
        public async Task<BaseResponse> UpdateTni(TniRequestDTO request, int orgId, int id)
        {
            // The route segment is named "id" and is passed as the training need id. The PUT
            // shares its template with GetTniById and is told apart by verb.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await coursesBLL.UpdateTniAsync(request, orgId, id);
        }

        /// <summary>
        /// Delete a TNI Course
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="tniId">TNI Id</param>
        [HttpDelete]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "TNI", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TNI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TrainingNeedIdentification/{tniId}")]
        public async Task<BaseResponse> DeleteTni(int orgId, int tniId)
        {
            // The business method takes the training need id first and the organisation id second.
            // This is the reverse of the route order, so swapping the arguments would compile and
            // silently mix up the ids.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route names this segment "tniId" while the GET and PUT name it "id". Both fill
            // the same position in the template.
            return await coursesBLL.DeleteTniAsync(tniId, orgId);
        }

        /// <summary>
        /// Get Tni List
        /// </summary>
        /// <param name="filter">
        /// Values Of Tni Filters Dropdown:
        /// PageNumber,
        /// PageSize,
        /// DateFilter: In this format "2020-05-20",
        /// BatchStatus,
        /// FacilitatorId,
        /// CourseId,
        /// OrgSiteId
        /// </param>
        /// <param name="orgId">Organisation Id</param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "TNI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TNI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TrainingNeedIdentification/List")]
        public async Task<BaseResponse> GetTniList([FromBody] TniFilters filter, int orgId)
        {
            // A POST to ".../TrainingNeedIdentification/List" does not collide with the GET
            // ".../{id}" because the verbs differ. The filter is sent in the body.
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await coursesBLL.GetTniListAsync(filter, orgId);
        }

        /// <summary>
        /// Get Tni by Id
        /// </summary>
        /// <param name="id">Tni Id</param>
        /// <param name="orgId">Organisation Id</param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "TNI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TNI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TrainingNeedIdentification/{id}")]
        public async Task<BaseResponse> GetTniById(int orgId, int id)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Read access needs "TNI" Read = 2 as well as organisation access for the TNI module.
            return await coursesBLL.GetTniByIdAsync(orgId, id);
        }

        /// <summary>
        /// Get Tni Dropdown
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [Route("Organisations/{orgId}/TrainingNeedIdentification/Dropdown")]
        public async Task<BaseResponse> GetTniDropdown(int orgId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This GET shares its shape with ".../{id}". The literal "Dropdown" is ranked ahead of
            // the parameter by attribute routing. The action carries no MimetoAuthorise or
            // UserOrganisationAccess attribute.
            return await coursesBLL.GetTniDropdownAsync(orgId);
        }

        /// <summary>
        /// Get counts of courses created to a give site
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        /// <param name="siteId">Site id</param>
        /// <param name="filters">Value Of DashboardCountFilters Categories [ State, Country, JobTile, OrganisationMultiSite ],
        ///Subcategory [ Yes, No ],
        ///DateTimeMin [yyyy-MM-dd],
        ///DateTimeMax[yyyy-MM-dd],
        ///Test [prod, test, ''],
        ///JobTitle[ ],
        ///State[ ],
        ///Country[ ],
        ///OrgFilters[SiteIds [ ],
        ///           ReportDateTimezone,
        ///           SuperUserId,
        ///           SuperUserOrgUserIds [ ],
        ///           BrowserTimezoneOffset,
        ///           ],
        /// </param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/Site/{siteId}/Counts")]
        public async Task<BaseResponse> GetCoursesCounts(int orgId, int siteId, [FromUri] DashboardCountFilters filters)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // siteId from the route and the query-bound filters are both passed on.
            // DashboardCountFilters comes from the query string, whereas the multi-site counts
            // below take theirs from the body.
            return await coursesBLL.GetCoursesCounts(orgId, siteId, filters);
        }

        /// <summary>
        /// Get counts of courses created to a given site
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        /// <param name="filters">Value Of DashboardCountFilters Categories has ,Require [ State, Country, JobTile, OrganisationMultiSite ],
        ///Subcategory [ Yes, No ],
        ///DateTimeMin [yyyy-MM-dd],
        ///DateTimeMax[yyyy-MM-dd],
        ///Test [prod, test, ''],
        ///JobTitle[ ],
        ///State[ ],
        ///Country[ ],
        ///OrgFilters[SiteIds [ ],
        ///           ReportDateTimezone,
        ///           SuperUserId,
        ///           SuperUserOrgUserIds [ ],
        ///           BrowserTimezoneOffset,
        ///           ],
        ///Sites: [ ]
        /// </param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Courses/Counts")]
        public async Task<BaseResponse> GetMultiSiteCoursesCounts(int orgId, [FromBody] MultiDashboardCountFilters filters)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The multi-site filter is POSTed in the body, so long site lists do not have to fit
            // in a query string.
            return await coursesBLL.GetMultiSiteCoursesCounts(orgId, filters);
        }

        /// <summary>
        /// Get training counts of sites in an organisation
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        /// <param name="filters">
        ///Value Of DashboardCountFilters
        ///Categories Options: State, Country, JobTile, OrganisationMultiSite
        ///Subcategory Options: Yes, No
        ///DateTimeMin format: yyyy-MM-dd
        ///DateTimeMax format: yyyy-MM-dd
        ///Test Options: prod, test, ''
		///ReportDateTimezone: ['Acre Standard Time', 'America/Bogota', '-05:00']
        ///JobTitle: empty [] means all
        ///State: empty [] means all
        ///Country: empty [] means all
        ///OrgFilters
        ///| SiteIds
        ///		| ReportDateTimezone
        ///		| SuperUserId
        ///		| SuperUserOrgUserIds
        ///		| BrowserTimezoneOffset
        ///Sites empty [] = means all
        /// </param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Training/Counts")]
        public async Task<BaseResponse> GetMultiSiteTrainingCounts(int orgId, [FromBody] MultiDashboardCountFilters filters)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Same filter type as GetMultiSiteCoursesCounts. Only the business method and the
            // "Training/Counts" route differ.
            return await coursesBLL.GetMultiSiteTrainingCounts(orgId, filters);
        }

        /// <summary>
        /// Get Tni Comments
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="id">TNI Id</param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "TNI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Training, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TrainingNeedIdentification/{id}/Comments")]
        public async Task<BaseResponse> GetTniComments(int orgId, int id)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The comment entity type is fixed to TNI_COMMENT here. This route can only ever read
            // comments of that type. Organisation access is checked against the Training module,
            // while the MIMETO check uses "TNI".
            return await coursesBLL.GetTniComments(orgId, id, TniCommentEntityType.Tni);
        }

        /// <summary>
        /// Get Participants Training List
        /// </summary>
        /// <param name="filter">
        /// OrganisationSite,
        /// Course,
        /// Batch,
        /// Status,
        /// SortBy,
        /// SortDirection,
        /// PageNumber,
        /// PageSize
        /// </param>
        /// <param name="orgId">Organisation Id</param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [Route("Organisations/{orgId}/Training/Participants")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetParticipantsTrainingList(int orgId, [FromBody] ParticipantTrainingFilter filter)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The business method takes the filter first and orgId second, the reverse of this
            // action's parameter order.
            return await coursesBLL.GetParticipantsTrainingList(filter, orgId);
        }

        /// <summary>
        /// Export Participant Training Certificate
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="participantId">Participant Id</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Batches/{batchId}/Participant/{participantId}/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Training, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportTrainingCertificate(int orgId, int batchId, int participantId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Needs only token validation plus organisation access for the Training module. No MIMETO
            // level is required to export one participant's certificate.
            return await coursesBLL.ExportTrainingCertificateAsync(orgId, batchId, participantId);
        }

        /// <summary>
        /// Export Participants Training List
        /// </summary>
        /// <param name="filter">
        /// OrganisationSite,
        /// Course,
        /// Batch,
        /// Status,
        /// SortBy,
        /// SortDirection,
        /// PageNumber,
        /// PageSize
        /// </param>
        /// <param name="orgId">Organisation Id</param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [Route("Organisations/{orgId}/Training/Participants/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportParticipantsTrainingList(int orgId, [FromBody] ParticipantTrainingFilter filter)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Same filter and argument order as GetParticipantsTrainingList. The paging values are
            // still sent and passed on to the export.
            return await coursesBLL.ExportParticipantsTrainingList(filter, orgId);
        }

        /// <summary>
        /// Get TNI variations list
        /// </summary>
        /// <param name="filter">Filters</param>
        /// <param name="orgId">Organisation ID</param>
        /// <remarks>
        /// TYPES
        /// PageNumber
        /// PageSize
        /// OrganisationSite
        /// TNI
        /// BatchStatus
        /// BatchStartDate
        /// BatchEndDate
        /// SortBy
        /// SortDirection
        /// </remarks>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "TNI Progress", Read = 2)]
        [Route("Organisations/{orgId}/TNI/Progress/List")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TNIProgress, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetTNIProgressList(int orgId, [FromBody] TniProgressFilters filter)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Guarded by the "TNI Progress" MIMETO module and the TNIProgress organisation module,
            // not the plain TNI ones.
            return await coursesBLL.GetTNIProgressList(filter, orgId);
        }

        /// <summary>
        /// Export TNI variations list
        /// </summary>
        /// <param name="filter">Filters</param>
        /// <param name="orgId">Organisation ID</param>
        /// <remarks>
        /// TYPES
        /// PageNumber
        /// PageSize
        /// OrganisationSite
        /// TNI
        /// BatchStatus
        /// BatchStartDate
        /// BatchEndDate
        /// SortBy
        /// SortDirection
        /// </remarks>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "TNI Progress", Read = 2)]
        [Route("Organisations/{orgId}/TNI/Progress/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TNIProgress, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportTNIProgressList(int orgId, [FromBody] TniProgressFilters filter)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Mirrors GetTNIProgressList with the same filter and guards. Only the business method
            // differs.
            return await coursesBLL.ExportTNIProgressList(filter, orgId);
        }

        /// <summary>
        /// Get batch summary, this summary provides specific pointers to the status of the training and attendance for each user that filled in the register
        /// </summary>
        /// <param name="batchFilters">
        /// This is an [] of BatchId for specific request
        /// Specifies the organisaiton that you require the info for
        /// Specifies the search type of search by site - false results will just be for the selected org site, true will then include all sites. default (false)
        /// Gets name or Session code that a trainset contains"
        /// Specifies the course name you need
        /// Specifies the course code name you need
        /// This is an [] of the CourseId's Specifies the courses you need
        /// Specifies date with time of when the event/s start
        /// Specifies date with time when the event/s end
        /// Specifies the sort of column the response needs to be on: (Default Desc) [Course, SessionCode, StartDate, Status, EndDate, OrgSite]
        /// Specifies the order of sorting the data: (Default Desc) [Asc, Desc]
        /// Specifies the status of the trainset records you want [] Values:(scheduled,cancelled,inprogress,postponed,withdrawn,completed,unscheduled,all)
        /// Shows only modular type courses for the specific sites or site hierarchy if SddSearchBySourceSite is true;
        /// </param>
        /// <param name="orgId">Organisation Id</param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [Route("Organisations/{orgId}/Batches/Summary")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Training, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse GetBatchSummary(int orgId, [FromBody] BatchFilters batchFilters)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // orgId comes from the route for the access check, and the body filter is passed
            // alongside it. The filter's own organisation value is not what UserOrganisationAccess
            // reads here.
            return coursesBLL.GetBatchSummary(batchFilters, orgId);
        }

        /// <summary>
        /// Allocate TNI participants to existing training batches
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        ///  <param name="request">
        /// TNI_ID
        /// Batches -JSON [
        ///  {"BatchId":276,"NumberToAllocate":4,"CheckListId":134 },
        ///  {"BatchId":276,"NumberToAllocate":3,"CheckListId":134 },
        /// ]
        /// </param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Allocate-Attendees")]
        public async Task<BaseResponse> AllocateAttendeesForTniAsync(int orgId, AllocateBatchesToTniDto request)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // As the sample shows, the same BatchId may appear more than once in the request. Each
            // entry is passed on as its own allocation.
            return await coursesBLL.AllocateAttendeesForTniAsync(orgId, request);
        }

        /// <summary>
        /// Allocate TNI participants summary
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        ///  <param name="filters">
        /// TNI_ID
        /// Sites - [
        ///  {"OrganisationSiteID":604},
        ///  {"OrganisationSiteID":605},
        ///  {"OrganisationSiteID":606}
        /// ]
        /// </param>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Allocate-Attendees/Summary")]
        public async Task<BaseResponse> GetAllocatedAttendeesSummaryForTniAsync(int orgId, AllocateAttendeesFilterParams filters)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // A POST is used even though this only returns a summary, because the site list
            // travels in the body.
            return await coursesBLL.GetAllocatedAttendeesSummaryForTniAsync(orgId, filters);
        }

        /// <summary>
        /// Get Allocated Attendees For A Given TNI
        /// </summary>
        /// <param name="orgId">Organisaion id</param>
        /// <param name="batchId">Batch id</param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Allocate-Attendees/Batch/{batchId}")]
        public async Task<BaseResponse> GetAllocatedAttendeesForBatchAsync(int orgId, int batchId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // A read that still requires Create = 2 on "Training register", the same level as the
            // allocation itself.
            return await coursesBLL.GetAllocatedAttendeesForBatchAsync(orgId, batchId);
        }

        /// <summary>
        /// Move Batch attendees
        /// </summary>
        /// <param name="orgId">Organisation id</param>
        ///  <param name="request">
        /// FromBatchID,
        /// ToBatchID,
        /// Attendees - [
        ///  {"BatchAttendeeId":13675570},
        ///  {"BatchAttendeeId":13675571},
        ///  {"BatchAttendeeId":13675572}
        /// ]
        /// </param>
        [HttpPut]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Batches/Move-Attendees")]
        public async Task<BaseResponse> MoveAttendeesBetweenBatchesAsync(int orgId, MoveBatchAttendeesDto request)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Moves the attendees listed by BatchAttendeeId from FromBatchID to ToBatchID. Both
            // batch ids come from the body, and only orgId is in the route.
            return await coursesBLL.MoveAttendeesBetweenBatchesAsync(orgId, request);
        }

        /// <summary>
        /// Export batch course participants list
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="attendanceStatus">[NotAttended, Present, NotPresent]</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches/{batchId}/ExportBatchParticipants")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportBatchParticipants(int orgId, int courseId, int batchId, [FromUri] AttendanceEnum? attendanceStatus = null)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // attendanceStatus is optional in the query string and is null when omitted. That null
            // is passed through unchanged.
            return await coursesBLL.ExportBatchParticipants(orgId, courseId, batchId, attendanceStatus);
        }

        /// <summary>
        /// Swap batch participants
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="request">Request</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [Route("Organisations/{orgId}/Courses/{courseId}/SwapParticipants")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> SwapBatchParticipants(int orgId, int courseId, [FromBody] SwapParticipantsRequestDTO request)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Participants are swapped within the route courseId. The batches and participants
            // involved come from the body.
            return await coursesBLL.SwapBatchParticipantsAsync(orgId, courseId, request);
        }

        /// <summary>
        /// Get Batch Participants By Department
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="request">Request</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [Route("Organisations/{orgId}/GetBatchParticipantsByDepartment")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetBatchParticipantsByDepartment(int orgId, [FromBody] GetBatchParticipantsByDepartmentRequestDTO request)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // A POST is used so the department criteria can travel in the body. The action reads
            // data but is still guarded by Create = 2.
            return await coursesBLL.GetBatchParticipantsByDepartmentAsync(orgId, request);
        }

        /// <summary>
        /// Get Batch By Department
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="request">Request</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [Route("Organisations/{orgId}/GetBatchesByDepartment")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetBatchesByDepartment(int orgId, [FromBody] GetBatchesByDepartmentRequestDTO request)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Same guards and body-based request as GetBatchParticipantsByDepartment, but this one
            // returns batches rather than participants.
            return await coursesBLL.GetBatchesByDepartmentAsync(orgId, request);
        }

        /// <summary>
        /// Freeze or unfreeze batch
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="request">Request</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [Route("Organisations/{orgId}/Batches/FreezeStatus")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> FreezeUnfreezeBatches(int orgId, [FromBody] UpdateBatchFreezeStatusRequestDTO request)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // A single endpoint handles both freezing and unfreezing. The direction and the
            // batches come from the request body.
            return await coursesBLL.UpdateBatchFreezeStatusAsync(orgId, request);            
        }

        /// <summary>
        /// Update batch from calendar page
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="batchId">batch Id</param>
        /// <param name="request">request</param>
        [HttpPatch]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [Route("Organisations/{orgId}/Calendar/Batches/{batchId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateBatchFromCalendarPage(int orgId, int batchId, [FromBody] UpdateBatchDateRequestDTO request)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // A PATCH on a calendar-specific route that changes batch dates from the body. It is
            // separate from the full PUT in UpdateBatch.
            return await coursesBLL.UpdateBatchFromCalendarPageAsync(orgId, batchId, request);
        }

        /// <summary>
        /// Accept and unfreeze batch
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="batchId">Batch Id</param>
        [HttpPut]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Batches/{batchId}/AcceptSchedule")]
        public BaseResponse AcceptBatchSchedule(int orgId, int batchId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // A PUT with no body. The route orgId and batchId are the only inputs.
            return coursesBLL.AcceptBatchSchedule(orgId, batchId);
        }

        /// <summary>
        /// Sync absentees Batch
        /// </summary>
        /// <param name="orgId">Organsiaiton id</param>
        /// <param name="request">
        /// BatchIds :[{
        ///  <br />        "BatchId" : 462073
        ///  <br />        },...]
        /// </param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Batches/SyncAbsenteesBatch")]
        public BaseResponse SyncAbsenteesBatch(int orgId, [FromBody] SyncAbsenteesBatchRequestDTO request)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Takes a list of batch ids in the body, as in the sample. This is a synchronous call,
            // unlike the other bulk operations here.
            return coursesBLL.SyncAbsenteesBatch(orgId, request);
        }

        /// <summary>
        /// Release course quiz questions
        /// </summary>
        /// <param name="orgId">Organsiaiton id</param>
        /// <param name="courseId">Course Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="quizType">Quiz Type(QQ,PQ)</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Create = 2)]
        [Route("Organisations/{orgId}/Courses/{courseId}/Batches/{batchId}/QuizQuestions/Release")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse ReleaseCourseQuiz(int orgId, int courseId, int batchId, [FromUri] CourseQuizType quizType)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // quizType is bound from the query string as a CourseQuizType value, with QQ and PQ
            // named in the summary. A value that does not bind fails model binding before this
            // line runs.
            return coursesBLL.ReleaseCourseQuiz(orgId, courseId, batchId, quizType);
        }

        /// <summary>
        /// Get Course Quiz Questions
        /// </summary>
        /// <param name="orgId">Organsiaiton id</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Courses/QuizQuestions/Template")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Courses", Read = 2)]
        public BaseResponse GetCourseQuizQuestionsTemplate(int orgId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Returns the question template for the organisation. It is not tied to a course.
            return coursesBLL.GetCourseQuizQuestionsTemplate(orgId);
        }

        /// <summary>
        /// Get Course Quiz Questions
        /// </summary>
        /// <param name="orgId">Organsiaiton id</param>
        /// <param name="courseId">Course Id</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Courses/{courseId}/QuizQuestions/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Courses", Read = 2)]
        public BaseResponse ExportCourseQuizQuestions(int orgId, int courseId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Export and import of course quiz questions share the guard on "Courses". Export
            // needs Read = 2 and import needs Create = 2.
            return coursesBLL.ExportCourseQuizQuestions(orgId, courseId);
        }

        /// <summary>
        /// Import Course Quiz Questions
        /// </summary>
        /// <param name="orgId">Organsiaiton id</param>
        /// <param name="courseId">Course Id</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Courses/{courseId}/QuizQuestions/Import")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Courses, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Courses", Create = 2)]
        public async Task<BaseResponse> ImportCourseQuizQuestions(int orgId, int courseId)
        {
            CoursesBLL coursesBLL = new CoursesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The question file is not an action parameter. Only orgId and courseId from the route
            // are passed on.
            return await coursesBLL.ImportCourseQuizQuestions(orgId, courseId);
        }

        /// <summary>
        /// Scan batch participant attendance QR
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="request">Request</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TrainingAttendance/Batches/{batchId}/Qr/Scan")]
        public Task<BaseResponse> ScanTrainingAttendanceQr(int orgId, int batchId, ScanTrainingAttendanceQrRequest request)
        {
            // QR attendance uses its own business class, TrainingAttendanceQrBLL, built with the
            // same connection and caller details.
            TrainingAttendanceQrBLL trainingAttendanceQrBLL = new TrainingAttendanceQrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The task is returned without await, so this action does not add its own async state
            // machine. Any exception thrown by ScanAsync before it returns a task surfaces
            // directly from this action.
            return trainingAttendanceQrBLL.ScanAsync(orgId, batchId, request);
        }

        /// <summary>
        /// Decide batch participant attendance QR
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="batchId">Batch Id</param>
        /// <param name="requestId">Request Id</param>
        /// <param name="request">Request</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TrainingAttendance/Batches/{batchId}/Qr/Requests/{requestId}/Decision")]
        public Task<BaseResponse> DecideTrainingAttendanceQr(int orgId, int batchId, int requestId, DecideTrainingAttendanceQrRequest request)
        {
            TrainingAttendanceQrBLL trainingAttendanceQrBLL = new TrainingAttendanceQrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Decides one QR request, identified by requestId in the route, within the batch.
            // Update = 2 is needed, the same as for scanning.
            return trainingAttendanceQrBLL.DecideAsync(orgId, batchId, requestId, request);
        }

        /// <summary>
        /// Get batch participant attendance QR requests
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="batchId">Batch Id</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Training register", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TrainingRegister, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/TrainingAttendance/Batches/{batchId}/Qr/Requests")]
        public Task<BaseResponse> GetTrainingAttendanceQrRequests(int orgId, int batchId)
        {
            TrainingAttendanceQrBLL trainingAttendanceQrBLL = new TrainingAttendanceQrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Lists the QR attendance requests for a batch and needs only Read = 2. The task is
            // passed straight through, as in the other QR actions.
            return trainingAttendanceQrBLL.RequestsAsync(orgId, batchId);
        }
    }
}
