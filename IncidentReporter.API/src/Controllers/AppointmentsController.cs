/*
 * Exposes HTTP endpoints for appointments and for each organisation's appointment settings:
 * export, filtered lists, creating and updating settings, booking, free slots, status changes and
 * lookups by user. Every action follows the same path. The attributes on it gate the request by
 * auth type, module permission and organisation access. The action then builds a new
 * AppointmentsBLL from the "CONNECTION_STRING" connection and the current user's details, and
 * returns that object's BaseResponse unchanged. The controller keeps no state between requests, so
 * the actions can be called in any order.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Holds no fields. Each action creates its own business-logic object, so nothing is shared
    /// between requests or threads.
    /// </summary>
    public class AppointmentsController : BaseController
    {
        /// <summary>
        /// Does no setup. All per-request work happens inside the actions.
        /// </summary>
        public AppointmentsController()
        {

        }

        /// <summary>
        /// Export Appointments by filters
        /// </summary>
        /// <param name="Export">Export flag</param>
        /// <param name="appointmentFilter">Filter object</param>
        /// <returns>BaseResponse</returns>
        [HttpPost, Authorise(AuthType.OWNED_ORGS, true), MimetoAuthorise(ModuleName = "Appointments", Read = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body), Route("Appointments/Export")]
        public BaseResponse ExportAppointments(bool Export, [FromBody]AppointmentsFilter appointmentFilter)
        {
            // A new BLL is built for each call, using the connection string and the caller's
            // details, so the export runs in the context of the current user.
            AppointmentsBLL appointmentsBll = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // The UserOrganisationAccess attribute reads "OrgId" from the request body, which is
            // this same AppointmentsFilter object.
            return appointmentsBll.ExportAppointments(appointmentFilter);
        }

        /// <summary>
        /// Save Appointment Settings for particular organisation
        /// </summary>
        /// <param name="appointment">Appointment Setting Object</param>
        /// <returns>BaseResponse</returns>
        [HttpPost, Authorise(AuthType.ORG_OWNER, true), MimetoAuthorise(ModuleName = "Appointments", Create = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route), Route("Organisations/{orgId}/AppointmentSettings")]
        public BaseResponse CreateAppointmentSettings(AppointmentSettingDBO appointment)
        {
            // AppointmentSettingDBO is a complex type, so Web API binds it from the request body
            // by default. The {orgId} route value is what the access attribute checks.
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return _appointmentBLL.CreateAppointmentSettings(appointment);
        }

        /// <summary>
        /// Get Appointment Setting by Organisation Id
        /// </summary>
        /// <param name="orgId">Unique Key</param>
        /// <returns>BaseResponse</returns>
        [HttpGet, Authorise(AuthType.ORG_CONNECTED, false), MimetoAuthorise(ModuleName = "Appointments", Read = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route), Route("Organisations/{orgId}/AppointmentSettings")]
        public BaseResponse GetAppointmentSettings(int orgId)
        {
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // orgId comes from the route. It is the same value that UserOrganisationAccess reads
            // through PropertyLocationEnum.Route.
            return _appointmentBLL.GetAppointmentSettings(orgId);
        }

        /// <summary>
        /// Get Appointment Settings of the owned organisations
        /// </summary>
        /// <returns>BaseResponse</returns>
        [HttpGet, Authorise(AuthType.OWNED_ORGS, true), Route("AppointmentSettings")]
        public BaseResponse GetAppointmentSettings()
        {
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This route carries no orgId, so 0 is passed as the organisation id, and what 0
            // selects is decided inside AppointmentsBLL. Only the Authorise attribute guards this
            // action; there is no module or organisation-access attribute on it.
            return _appointmentBLL.GetAppointmentSettings(0);
        }

        /// <summary>
        /// Update Appointment Settings for particular organisation
        /// </summary>
        /// <param name="appointment">Appointment Setting Object</param>
        /// <returns>BaseResponse</returns>
        [HttpPut, Authorise(AuthType.ORG_OWNER, true), MimetoAuthorise(ModuleName = "Appointments", Create = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route), Route("Organisations/{orgId}/AppointmentSettings/{resourceId}")]
        public BaseResponse UpdateAppointmentSettings(AppointmentSettingDBO appointment)
        {
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Binding works as it does for create: the body supplies the settings object, and
            // {orgId} in the route feeds the organisation-access check.
            return _appointmentBLL.UpdateAppointmentSettings(appointment);
        }

        /// <summary>
        /// Save Appointment for particular organisation
        /// </summary>
        /// <param name="appointment">Appointment Object</param>
        /// <returns>BaseResponse</returns>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, true), MimetoAuthorise(ModuleName = "Appointments", Create = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route), Route("Organisations/{orgId}/Appointments")]
        public BaseResponse CreateAppointment(AppointmentDBO appointment)
        {
            // Uses TOKEN_VALIDATION auth, unlike the ORG_OWNER settings endpoints. Module
            // permission and organisation access are still checked against the orgId in the route.
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return _appointmentBLL.CreateAppointment(appointment);
        }

        /// <summary>
        /// Get Appointments by filters
        /// </summary>
        /// <param name="appointmentFilter">Filter object</param>
        /// <returns>BaseResponse</returns>
        [HttpGet, Authorise(AuthType.OWNED_ORGS, true), MimetoAuthorise(ModuleName = "Appointments", Read = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Query), Route("Appointments")]
        public BaseResponse GetAppointments([FromUri]AppointmentsFilter appointmentFilter)
        {
            // [FromUri] makes Web API build the filter from query-string values, and the access
            // check reads orgId from the query too. This GET shares the "Appointments" route with
            // the POST at the end of the class, and the HTTP verb decides which action runs.
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return _appointmentBLL.GetAppointments(appointmentFilter);
        }

        /// <summary>
        /// Get Available Appointment Slots
        /// </summary>
        /// <param name="Date">Appointment Date</param>
        /// <returns>BaseResponse</returns> 
        [HttpGet, Authorise(AuthType.ORG_CONNECTED, false), MimetoAuthorise(ModuleName = "Appointments", Read = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route), Route("Organisations/{orgId}/AppointmentSlots")]
        public BaseResponse GetAppointmentSlots(DateTime Date)
        {
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // DateTime is a simple type, so Web API binds Date from the query string. The orgId
            // route value is used only by the attributes.
            return _appointmentBLL.GetAvailableSlots(Date);
        }

        /// <summary>
        /// Update Appointment Status By Id
        /// </summary>
        /// <param name="approvalStatus">Approval Status Object</param>
        /// <returns>BaseResponse</returns> 
        [HttpPut, Authorise(AuthType.ORG_CONNECTED, true), MimetoAuthorise(ModuleName = "Appointments", Create = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route), Route("Organisations/{orgId}/Appointments/{Id}")]
        public BaseResponse UpdateAppointmentStatus(ApprovalStatusRequest approvalStatus)
        {
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The status request is bound from the body. The {orgId} route value feeds the
            // organisation-access check.
            return _appointmentBLL.UpdateAppointmentStatus(approvalStatus);
        }

        /// <summary>
        /// Get Appointments By User Id
        /// </summary>
        /// <param name="Id">Unique Key</param>
        /// <returns>BaseResponse</returns> 
        [HttpGet, Authorise(AuthType.RESOURCE_OWNER, false), Route("Users/{id}/Appointments")]
        public BaseResponse GetAppointmentsByUser(int Id)
        {
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Web API matches route values to parameters case-insensitively, so {id} binds to Id.
            // Only the RESOURCE_OWNER Authorise attribute guards this call.
            return _appointmentBLL.GetAppointmentsByUser(Id);
        }

        /// <summary>
        /// Get Appointments info
        /// </summary>
        /// <param name="SearchTerm">SearchTerm</param>
        /// <returns>BaseResponse</returns>
        [HttpGet, Authorise(AuthType.ORG_OWNER, true), MimetoAuthorise(ModuleName = "Appointments", Read = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route), Route("Organisations/{orgId}/GetAppointmentsInfo")]
        public BaseResponse GetAppointmentsInfo(string SearchTerm)
        {
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // SearchTerm is a simple string, so it is taken from the query string and handed to
            // the BLL as-is. The orgId route value feeds the ORG_OWNER and organisation-access
            // checks.
            return _appointmentBLL.GetAppointmentsInfo(SearchTerm);
        }

        /// <summary>
        /// Get Appointments List
        /// </summary>
        /// <param name="appointmentFilter">Filter object</param>
        /// <returns>BaseResponse</returns>
        [HttpPost, Authorise(AuthType.OWNED_ORGS, true), MimetoAuthorise(ModuleName = "Appointments", Read = 2), UserOrganisationAccess(ModuleName = ModuleNameEnum.Appointments, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body), Route("Appointments")]
        public BaseResponse GetAppointmentsList([FromBody]AppointmentsFilter appointmentFilter)
        {
            AppointmentsBLL _appointmentBLL = new AppointmentsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Calls the same BLL method as the GET on this route. Here the filter arrives as a
            // request body, and the access check reads "OrgId" from that body instead of from the
            // query.
            return _appointmentBLL.GetAppointments(appointmentFilter);
        }
    }
}
