/*
 * Routes department requests under Organisations/{orgId} to DepartmentsBLL: create, update, fetch
 * one, list with a posted filter, list by site from the query string, view history and delete.
 * Every action reads the connection string afresh through AppConfig.Conn, builds a DepartmentsBLL
 * with the caller's CurrentUserDetails, awaits one call and returns its BaseResponse unchanged.
 * Each action checks the token and organisation access on the route orgId; all but the
 * query-string list also demand a Departments permission level through MimetoAuthorise.
 */
using Newtonsoft.Json;
using IncidentReporter.API.Handlers;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Models;
using IncidentReporter.API.BLL;

namespace IncidentReporter.API.Controllers
{
    public class DepartmentsController : BaseController
    {
        /// <summary>
        /// Create and update share the Department route and differ only by verb; the request DTO
        /// has no [FromBody], but Web API binds a complex parameter from the body by default while
        /// orgId comes from the route.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Departments", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Departments,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Department")]
        public async Task<BaseResponse> CreateDepartment(CreateDepartmentRequestDTO createDepartmentRequest, int orgId)
        {
            // There is no cached connection-string field here, so the lookup repeats on every
            // call.
            DepartmentsBLL departmentsBLL = new DepartmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            var baseResponse = await departmentsBLL.CreateDepartmentAsync(createDepartmentRequest, orgId);

            return baseResponse;
        }
    
        /// <summary>
        /// Update needs the Update level rather than Create; the route carries only orgId.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Departments", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Departments,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Department")]
        public async Task<BaseResponse> UpdateDepartment(UpdateDepartmentRequestDTO updateDepartmentRequest, int orgId)
        {
            DepartmentsBLL departmentsBLL = new DepartmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            var baseResponse = await departmentsBLL.UpdateDepartmentAsync(updateDepartmentRequest, orgId);

            return baseResponse;
        }

        
        /// <summary>
        /// The departmentId segment must keep this name for the parameter below to bind.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Departments", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Departments,
                RequestPropertyName = "orgId",
                PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Department/{departmentId}")]
        public async Task<BaseResponse> GetDepartmentById(int orgId, int departmentId)
        {
            DepartmentsBLL departmentsBLL = new DepartmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var baseResponse = await departmentsBLL.GetDepartmentByIdAsync(orgId, departmentId);
            return baseResponse;
        }
        
        /// <summary>
        /// This POST shares Organisations/{orgId}/Departments with the GET below, and the verb
        /// picks the action; its Authorise flag is false where the other department actions pass
        /// true.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Departments", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Departments,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Departments")]
        public async Task<BaseResponse> GetAllDepartments(int orgId, DepartmentFilterDTO filter)
        {
            DepartmentsBLL departmentsBLL = new DepartmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            var baseResponse = await departmentsBLL.GetAllDepartmentsAsync(orgId, filter);
            return baseResponse;
        }
        
        /// <summary>
        /// Has no MimetoAuthorise, so only the token and organisation checks apply; siteId binds
        /// from repeated query keys, e.g. ?siteId=3&amp;siteId=7 gives [3, 7], and stays null when
        /// absent, as does excludeUserDepartments.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Departments,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Departments")]
        public async Task<BaseResponse> GetDepartmentsByOrgId(int orgId, [FromUri]List<int> siteId = null, [FromUri]int? excludeUserDepartments = null)
        {
            DepartmentsBLL departmentsBLL = new DepartmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // Both optional filters reach the BLL as they arrived, null included.
            var baseResponse = await departmentsBLL.GetDepartmentsByOrgIdAsync(orgId, siteId,excludeUserDepartments);
            return baseResponse;
        }


        //view department history
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/Department/{departmentId}/History")]
        [MimetoAuthorise(ModuleName = "Departments", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Departments,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetDepartmentHistory(int orgId, int departmentId)
        {
            // Takes the same org and department pair as GetDepartmentById; the History segment
            // gives it its own route.
            DepartmentsBLL departmentsBLL = new DepartmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            var baseResponse = await departmentsBLL.GetDepartmentHistoryAsync(orgId, departmentId);
            return baseResponse;
        }

        //delete department
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Departments", Update = 2)]
        [Route("Organisations/{orgId}/Department/{deptId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Departments,
            RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteDepartmentById(int orgId, int deptId)
        {
			// Deletion requires the Update permission level, and the route names its id deptId,
			// which must match this action's parameter name for binding.
			DepartmentsBLL departmentsBLL = new DepartmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
			var baseResponse = await departmentsBLL.DeleteDepartmentByIdAsync(orgId, deptId);
			return baseResponse;
		}
    }
}
