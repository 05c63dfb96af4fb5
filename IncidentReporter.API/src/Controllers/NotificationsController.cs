using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using static IncidentReporter.DAL.Helpers.Constants;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Thin Web API controller: every action builds a fresh NotificationsBLL per request with the
    /// CONNECTION_STRING connection and the caller's CurrentUserDetails, so no BLL state is shared
    /// between requests. Access rules live in the attributes on each action, which run before the
    /// body.
    /// </summary>
    public class NotificationsController : BaseController
    {
        /// <summary>
        /// Parameterless constructor so Web API's default activator can create the controller
        /// without a dependency resolver.
        /// </summary>
        public NotificationsController()
        {
        }

        /// <summary>
        /// This action handles to export Notifications in xlsx format
        /// </summary>
        /// <returns>A base response</returns>
        /// <exception cref="HttpResponseException" />
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Notifications/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Notifications, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        public BaseResponse ExportNotifications(bool Export, [FromBody] NotificationsFilter notificationsFilter)
        {
            // The Export flag is bound from the query string but never passed on; only the body
            // filter reaches the BLL. The organisation check reads OrgId from this same body.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The filter comes straight from the body and may be null if the body is empty or
            // unreadable; the BLL receives it as is.
            return notificationsBLL.ExportNotifications(notificationsFilter);
        }

        /// <summary>
        /// This action handles creating a new notification
        /// </summary>
        /// <returns>A base response</returns>
        /// <exception cref="HttpResponseException" />
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, false)]
        [MimetoAuthorise(ModuleName = "Notifications", Create = 2)]
        [Route("Organisations/{orgId}/Notifications")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Notifications, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse CreateNotification()
        {
            // No request data is bound here; the BLL reads what it needs itself. The orgId route
            // value is still checked by UserOrganisationAccess before this line runs.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Creation requires MIMETO create level 2 on the Notifications module and ownership of
            // the route organisation, both enforced by the attributes above.
            return notificationsBLL.CreateNotification();
        }

        /// <summary>
        /// This action handles sending email support request
        /// </summary>
        /// <returns>A base response</returns>
        /// <exception cref="HttpResponseException" />
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Notifications", Create = 2)]
        [Route("Organisations/{orgId}/EmailSupport")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Notifications, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse EmailSupportRequest()
        {
            // Restricted to the organisation owner, plus MIMETO create level 2. The BLL reads the
            // request content itself, since no parameter is bound.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.SendEmailSupportRequest();
        }

        /// <summary>
        /// This action handles returning list of portal notifications
        /// </summary>
        /// <returns>A base response</returns>
        /// <exception cref="HttpResponseException" />
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Notifications", Read = 2)]
        [Route("Notifications")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Notifications, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        public BaseResponse GetPortalNotifications(NotificationsFilter notificationFilter)
        {
            // The listing uses POST so the filter can travel in the body; UserOrganisationAccess
            // reads OrgId from that body, so the filter must carry it.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.GetNotifications(notificationFilter);
        }

        /// <summary>
        /// This Action gets notifications for a user
        /// </summary>
        /// <returns>List of User Notification with Notification details</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpGet]
        [Authorise(AuthType.RESOURCE_OWNER, false)]
        [Route("Users/{id}/Notifications")]
        public BaseResponse GetUserNotifications([FromUri] UserNotificationsFilter notificationFilter)
        {
            // The route id is not a method parameter; RESOURCE_OWNER authorisation compares it
            // with the caller, and the filter binds from the query string.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.GetUserNotifications(notificationFilter);
        }

        /// <summary>
        /// This action handles to update the notification as read for the logged in user
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Users/{id}/Notifications/{userNotificationId}")]
        public BaseResponse UpdateNotificationAsRead()
        {
            // Neither the user id nor userNotificationId is bound here; the BLL takes them from
            // the request. Only token validation guards this route.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.UpdateNotificationAsRead();
        }

        /// <summary>
        /// This action gets the incident activities of OrgId.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.CONNECTED_ORGS, true)]
        [Route("Activities")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Notifications, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        public BaseResponse GetIncidentActivities([FromUri] NotificationsFilter filter)
        {
            // The organisation id is taken from the query string, matching the Query location
            // given to UserOrganisationAccess.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.GetIncidentActivities(filter);
        }

        /// <summary>
        /// This action handles to Delete the notification By Notification Id
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Notifications/{notificationId}")]
        public BaseResponse DeleteNotificationsById(int notificationId)
        {
            // Only a valid token is required; no organisation or MIMETO attribute applies, so any
            // scoping by owner must happen inside the BLL.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.DeleteNotificationById(notificationId);
        }

        /// <summary>
        /// This action handles the post method for dashboard maintenance notification
        /// </summary>
        /// <returns>A base response</returns>
        /// <exception cref="HttpResponseException" />
        [HttpPost]
        [Authorise(AuthType.ADMIN_ONLY, true)]
        [Route("Dashboard/MaintenanceNotification")]
        public BaseResponse SendMaintenanceNotifications(MaintenanceNotificationRequest request)
        {
            // Admin-only. The request is bound from the body by Web API's default rule for complex
            // types.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.SendMaintenanceNotifications(request);
        }

        /// <summary>
        /// This Action gets module wise notifications for a user
        /// </summary>
        /// <returns>List of User Module Notification with Module details</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("UserModuleNotifications")]
        public async Task<BaseResponse> GetUserModuleNotifications([FromUri] UserModuleNotificationsFilter userModuleNotificationFilter)
        {
            // Awaited so the request thread is released while the BLL does its asynchronous work.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await notificationsBLL.GetUserModuleNotifications(userModuleNotificationFilter);
        }

        /// <summary>
        /// This Action gets module wise notifications count for a user
        /// </summary>
        /// <returns>List of User Module Notification count</returns>
        /// <exception cref="HttpResponseException"/>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("UserModuleNotificationsCount")]
        public async Task<BaseResponse> GetUserModuleNotificationsCount([FromUri] UserModuleNotificationsFilter userModuleNotificationFilter)
        {
            // Uses the same filter type as the list endpoint but returns only counts.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await notificationsBLL.GetUserModuleNotificationsCount(userModuleNotificationFilter);
        }

        /// <summary>
        /// This action handles to update the notification for the module for logged in user
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("User/{userId}/UpdateUserModuleNotifications")]
        public BaseResponse UpdateUserModuleNotification(int userId, [FromBody] UpdateUserModuleNotificationDTO updateRequest)
        {
            // The route userId is passed through unchanged; this action has no resource-owner
            // check on it.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.UpdateUserModuleNotification(userId, updateRequest);
        }
        #region Pending Actions Notification
        /// <summary>
        /// This action handles to return pending actions notification counts
        /// </summary>
        /// <returns>pending actions count</returns>
        /// <exception cref="HttpResponseException" />
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/PendingActionsNotifications")]
        public async Task<BaseResponse> GetPendingActionsNotifications(int orgId)
        {
            // The route orgId goes straight to the BLL; this route has no UserOrganisationAccess
            // attribute.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await notificationsBLL.GetPendingActionsNotificationsCount(orgId);
        }
        #endregion Pending Actions Notification

        #region Notification Triggers

        /// <summary>
        /// Action to fetch notification entities like module roles available for a given module
        /// </summary>
        /// <param name="moduleId">Id of module for which entities are to be fetched</param>
        /// <returns><see cref="BaseResponse"/></returns>
        /// <exception cref="HttpResponseException" />
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("NotificationEntities")]
        public async Task<BaseResponse> GetNotificationEntitiesAsync(int moduleId)
        {
            // moduleId comes from the query string; if it is missing, binding fails because the
            // int parameter has no default.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await notificationsBLL.GetNotificationEntitiesAsync(moduleId);
        }
        #endregion

        #region Notification Template
        /// <summary>
        /// Action to fetch all notification template 
        /// </summary>
        /// <param name="orgId">Id of the Organisation notification templates to be fetched for</param>
        /// <param name="filter">Notification template filter</param>
        /// <returns>List of <see cref="NotificationTemplateDto"/></returns>
        /// <exception cref="HttpResponseException" />
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/NotificationTemplates")]
        public async Task<BaseResponse> GetNotificationTemplates(int orgId, [FromUri] NotificationTemplateFilter filter)
        {
            // The orgId is taken from the route, while the filter binds from the query string.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await notificationsBLL.GetNotificationTemplatesAsync(orgId, filter);
        }

        /// <summary>
        /// Action to fetch a notification template by id
        /// </summary>
        /// <param name="id">Id if notification template</param>
        /// <returns>List of <see cref="NotificationTemplateDto"/></returns>
        /// <exception cref="HttpResponseException" />
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("NotificationTemplates/{id}")]
        public BaseResponse GetNotificationTemplateById(int id)
        {
            // Synchronous call, unlike the template list action.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.GetNotificationTemplateById(id);
        }

        /// <summary>
        /// Action to create a notification template
        /// </summary>
        /// <param name="request"><see cref="UpsertNotificationTemplateRequestDto"/></param>
        /// <returns><see cref="BaseResponse"/></returns>
        /// <exception cref="HttpResponseException" />
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("NotificationTemplates")]
        public BaseResponse CreateNotificationTemplate([FromBody] UpsertNotificationTemplateRequestDto request)
        {
            // The create action and the update action share the same upsert DTO; here the id comes
            // from the body or is absent.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.CreateNotificationTemplate(request);
        }


        /// <summary>
        /// Action to update a notification template
        /// </summary>
        /// <param name="id">Id of notification template to be updated</param>
        /// <param name="request"><see cref="UpsertNotificationTemplateRequestDto"/></param>
        /// <returns><see cref="BaseResponse"/></returns>
        /// <exception cref="HttpResponseException" />
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("NotificationTemplates/{id}")]
        public BaseResponse UpdateNotificationTemplate(int id, [FromBody] UpsertNotificationTemplateRequestDto request)
        {
            // The route id selects the template to update; it is passed to the BLL separately from
            // the body DTO.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return notificationsBLL.UpdateNotificationTemplate(id, request);
        }

        #endregion

        #region User ENS
        /// <summary>
        /// Action to fetch user push notifications sent through event notification module
        /// </summary>
        /// <param name="filter"><see cref="UserPushNotificationHistoryFilterDTO"/> filter to be applied on notification history</param>
        /// <returns><see cref="BaseResponse"/></returns>
        /// <exception cref="HttpResponseException" />
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("UserPushNotifications")]
        public async Task<BaseResponse> GetUserPushNotificationHistoryAsync([FromUri] UserPushNotificationHistoryFilterDTO filter)
        {
            // Passing false to Authorise here is the same setting the read-marking actions use.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await notificationsBLL.GetUserPushNotificationHistoryAsync(filter);
        }

        /// <summary>
        /// Action to mark user push notification sent through event notification module as read
        /// </summary>
        /// <param name="notificationId">Id of the notification to be marked as read</param>
        /// <returns><see cref="BaseResponse"/></returns>
        /// <exception cref="HttpResponseException" />
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("UserPushNotifications/{notificationId}/Read")]
        public async Task<BaseResponse> MarkUserPushNotificationAsReadAsync(int notificationId)
        {
            // The caller is identified through CurrentUserDetails; the notification id comes only
            // from the route.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await notificationsBLL.MarkUserPushNotificationAsReadAsync(notificationId);
        }

        /// <summary>
        /// Action to mark all user push notification sent through event notification module as read
        /// </summary>
        /// <returns><see cref="BaseResponse"/></returns>
        /// <exception cref="HttpResponseException" />
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("UserPushNotifications/ReadAll")]
        public async Task<BaseResponse> MarkAllUserPushNotificationsAsReadAsync()
        {
            // Takes no parameters; which notifications are marked depends entirely on the current
            // user known to the BLL.
            NotificationsBLL notificationsBLL = new NotificationsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await notificationsBLL.MarkAllUserPushNotificationsAsReadAsync();
        }
        #endregion User ENS
    }
}
