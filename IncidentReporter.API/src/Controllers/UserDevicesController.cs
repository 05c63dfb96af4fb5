/*
 * Web API actions that add and remove user devices. Each action builds a new UserDeviceBLL from
 * the configured connection string and the caller's details, then returns that object's
 * BaseResponse unchanged. The controller keeps no state between requests.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Models;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class UserDevicesController : BaseController
    {
        public UserDevicesController()
        {
        }

        [HttpPost]
        [Authorise(AuthType.RESOURCE_OWNER)]
        [Route("Users/{userId}/UserDevices")]
        public BaseResponse Post(UserDeviceDBO userDevice)
        {
            UserDeviceBLL userDeviceBLL = new UserDeviceBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return userDeviceBLL.Insert(userDevice);
        }

        [HttpDelete]
        [Authorise(AuthType.RESOURCE_OWNER, true)]
        [Route("UserDevices/{deviceId}")]
        public BaseResponse Delete(int deviceId)
        {
            UserDeviceBLL userDeviceBLL = new UserDeviceBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This deletes by device id alone, whereas the organisation-scoped route below also
            // passes the user id.
            return userDeviceBLL.Delete(deviceId);
        }

        /// <summary>
        /// orgId is not a method parameter; the access attribute reads it from the route by name,
        /// so renaming the route segment must also change RequestPropertyName.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.RESOURCE_OWNER)]
        [Route("Organisations/{orgId}/Users/{userId}/UserDevices/{deviceId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Users, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse DeleteUserDeviceByUserIdAndDeviceId(int userId, int deviceId)
        {
            UserDeviceBLL userDeviceBLL = new UserDeviceBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return userDeviceBLL.DeleteUserDeviceByUserIdAndDeviceId(userId, deviceId);
        }
    }
}
