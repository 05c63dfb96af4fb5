/*
 * Exposes attendance operations as Web API endpoints. Each action builds a fresh AttendanceBLL
 * from the configured connection string and the caller details on the base controller, then
 * returns that layer's BaseResponse unchanged. Every action carries the token-validation
 * attribute, and most also carry MimetoAuthorise and UserOrganisationAccess. The attendance list
 * is reachable both by GET, with filters in the query string, and by POST, with filters in the
 * body, and both reach the same business method. Only the export action adds an inline check
 * before delegating.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Holds no state of its own; every action relies on CurrentUserDetails inherited from
    /// BaseController.
    /// </summary>
    public class AttendanceController : BaseController
    {
        /// <summary>
        /// Mark Attendance
        /// </summary>
        /// <param name="orgId">Path Params - orgId (optional)</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Attendance", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Attendance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Attendance")]
        public async Task<BaseResponse> CreateAttendance(int orgId)
        {
            // A new business-layer instance is created per request, and CurrentUserDetails is
            // captured here, so the value on the controller when the action starts is what the
            // business layer works with.
            AttendanceBLL _attendanceBLL = new AttendanceBLL(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            return await _attendanceBLL.CreateAttendance(orgId);
        }

        /// <summary>
        /// Get All Attendance List
        /// </summary>
        /// <param name="orgId">Path Params - orgId(optional)</param>
        /// <param name="attendanceFilterParams">Query Params </param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Attendance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Attendance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/GetAttendance")]
        public async Task<BaseResponse> GetAllAttendance(int orgId, [FromUri] AttendanceFilterParam attendanceFilterParams)
        {
            // This calls the same business method as the POST variant GetAttendanceList; only the
            // binding source of the filter differs.
            AttendanceBLL _attendanceBLL = new AttendanceBLL(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            return await _attendanceBLL.GetAllAttendance(orgId, attendanceFilterParams);
        }

        /// <summary>
        /// Get Attendance By Id
        /// </summary>
        /// <param name="orgId">Path Params - orgId(optional)</param>
        /// <param name="attendanceId">Path Params - attendanceId</param>
        [HttpGet]
        [Route("Organisations/{orgId}/Attendance/{attendanceId}")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Attendance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Attendance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAttendanceById(int orgId, int attendanceId)
        {
            AttendanceBLL _attendanceBLL = new AttendanceBLL(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            // The route organisation is passed alongside the record id rather than the id alone.
            return await _attendanceBLL.GetAttendanceById(orgId, attendanceId);
        }

        /// <summary>
        /// Get Status Of Attendance For Mobile
        /// </summary>
        /// <param name="userId">Path Params - userId</param>
        [HttpGet]
        [Route("Users/{userId}/Attendance/Status")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        public BaseResponse GetAttendanceStatus(int userId)
        {
            // Unlike the other actions, this one is synchronous and carries neither
            // MimetoAuthorise nor UserOrganisationAccess, so the token-validation attribute is the
            // only one on it before userId reaches the business layer.
            AttendanceBLL _attendanceBLL = new AttendanceBLL(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            return _attendanceBLL.GetAttendanceStatus(userId);
        }

        /// <summary>
        /// Get Attendance User Stats
        /// </summary>
        /// <param name="orgId">Path Params - orgId(optional)</param>
        /// <param name="userId">Path Params - userId</param>
        /// <param name="reportDate">Query Params - reportDate (optional)</param>
        [HttpGet]
        [Route("Organisation/{orgId}/User/{userId}/AttendanceReport")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Attendance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Attendance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAttendanceUserStats(int orgId, int userId, DateTime? reportDate = null)
        {
            AttendanceBLL _attendanceBLL = new AttendanceBLL(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            // reportDate may be left out of the query string, and is then passed through as null;
            // no default date is chosen here.
            return await _attendanceBLL.GetAttendanceUserStats(orgId, userId, reportDate);
        }

        /// <summary>
        /// Get Attendance Configuration
        /// </summary>
        /// <param name="orgId">Path Params - orgId(optional)</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Attendance", Read = 2)]
        [Route("Organisations/{orgId}/Attendance/Configuration")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Attendance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAttendanceConfiguration(int orgId)
        {
            // The literal Configuration segment outranks the {attendanceId} parameter under
            // attribute-routing precedence, so this path does not reach GetAttendanceById.
            AttendanceBLL _attendanceBLL = new AttendanceBLL(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            return await _attendanceBLL.GetAttendanceConfigurationByOrgId(orgId);
        }

        /// <summary>
        /// Export Attendance To Excel
        /// </summary>
        /// <param name="orgId">Query Params - orgId(optional)</param>
        /// <param name="exportFilter">Body Params</param>
        [HttpPost]
        [Route("ExportAttendance")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Attendance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Attendance, RequestPropertyName = "Orgid", PropertyLocation = PropertyLocationEnum.Body)]
        public async Task<BaseResponse> ExportAttendanceRecords(int orgId, [FromBody] ExportAttendanceFilter exportFilter)
        {
            // The query orgId must match the body's Orgid, which is the property the
            // UserOrganisationAccess attribute on this action names, whenever orgId is positive.
            // For example, orgId=5 with body Orgid=7, or with no body at all, yields 403
            // Forbidden. With orgId=0, the comparison is skipped.
            if (orgId > 0 && exportFilter?.Orgid != orgId)
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            AttendanceBLL _attendanceBLL = new AttendanceBLL(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            // Both orgId and the full filter are forwarded.
            return await _attendanceBLL.ExportAttendance(orgId, exportFilter);
        }

        /// <summary>
        /// Capture Attendance By Face Recognition
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Attendance/FaceRecognition")]
        public async Task<BaseResponse> CaptureAttendanceByFaceRecognition()
        {
            AttendanceBLL _attendanceBLL = new AttendanceBLL(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            // The action binds no parameters, so the only request-specific input handed to the
            // business layer is CurrentUserDetails.
            return await _attendanceBLL.CaptureAttendanceByFaceRecognition();
        }

        /// <summary>
        /// Get All Attendance List
        /// </summary>
        /// <param name="orgId">Path Params - orgId(optional)</param>
        /// <param name="attendanceFilterParams">Body Params</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Attendance", Read = 2)]
        [Route("Organisations/{orgId}/GetAttendance")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Attendance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAttendanceList(int orgId, [FromBody] AttendanceFilterParam attendanceFilterParams)
        {
            AttendanceBLL _attendanceBLL = new AttendanceBLL(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            // This shares its route template with the GET GetAllAttendance action and is told
            // apart only by HTTP method; here the filter comes from the request body.
            return await _attendanceBLL.GetAllAttendance(orgId, attendanceFilterParams);
        }
    }
}
