/*
 * Registers a mobile device token for push notifications and removes it again, keeping Amazon SNS
 * and the device table in step. Insert validates the device and picks a platform application ARN
 * from configuration. It then has AmazonSnsHelper create or repair the endpoint and topic
 * subscription, and upserts the row with the returned ARNs stamped onto it. The delete and logout
 * paths look the row up first and release its subscription and endpoint on a best-effort basis.
 * They delete the row whether or not that cleanup succeeded, and every public method reports
 * failure through a BaseResponse or the log rather than by throwing.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using NLog;
using System;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business layer for device registration. The platform application ARN
    /// and topic ARN are resolved server-side from AppConfig using the device
    /// type, isTelmevo flag and the deployment channel.
    /// </summary>
    public class UserDeviceBLL : BaseBLL
    {
        /// <summary>
        /// Created once per instance from the connection string and used for every lookup, upsert
        /// and delete.
        /// </summary>
        private readonly UserDeviceRepo _repo;
        /// <summary>
        /// Insert and Delete take the user id from here, so the current caller always owns what
        /// they register or remove.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private Logger _logger = LogManager.GetCurrentClassLogger();

        public UserDeviceBLL(string connectionString, RequestParams currentUserDetails)
        {
            _repo = new UserDeviceRepo(connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Returns Fail with a message in Data when the device, its type or its id is missing.
        /// Returns Error when no platform ARN is configured or anything throws, and Success with
        /// the saved entity otherwise.
        /// </summary>
        public BaseResponse Insert(UserDeviceDBO userDevice)
        {
            // Starting as Fail means the early validation returns carry that status, while later
            // failures overwrite it with Error.
            var response = new BaseResponse(ResponseStatus.Fail);
            string platformApplicationArn = string.Empty;
            string deploymentChannel = string.Empty;
            string topicArn = string.Empty;
            try
            {
                // Rejecting here, before any SNS or database call, means no endpoint is ever
                // created for an unusable device.
                if (userDevice == null || !userDevice.DeviceType.HasValue)
                {
                    response.Data = new { Name = "DeviceType is empty (or) invalid." };
                    return response;
                }

                if (string.IsNullOrWhiteSpace(userDevice.DeviceId))
                {
                    response.Data = new { Message = "DeviceId is rquired." };
                    return response;
                }

                // A missing flag is treated as false and written back, so the stored row matches
                // the ARN lookup; for example, null on an Android device becomes false and selects
                // ANDROID_APP_ARN.
                bool isTelmevo = userDevice.IsTelmevo ?? false;
                userDevice.IsTelmevo = isTelmevo;

                platformApplicationArn = ResolvePlatformApplicationArn(userDevice.DeviceType.Value, isTelmevo);

                // Catches both the null returned for device types other than Android and IOS and a
                // configuration key that is absent or blank.
                if (string.IsNullOrWhiteSpace(platformApplicationArn))
                {
                    LogInfo(string.Format("No platform application ARN configured for device type {0} (isTelmevo={1}).",
                        userDevice.DeviceType, isTelmevo), null, "Insert");
                    response.Status = ResponseStatus.Error;
                    response.Message = "Push notification platform is not configured for the supplied device type.";
                    return response;
                }

                // The channel is upper-cased into the topic key, so a channel of "dev" reads
                // SNS_TOPIC_ARN_TELMEVO_DEV; the key carries the TELMEVO prefix whatever the
                // isTelmevo flag.
                deploymentChannel = AppConfig.Get("SNS_CHANNEL");
                topicArn = AppConfig.Get(string.Format("SNS_TOPIC_ARN_TELMEVO_{0}", deploymentChannel.ToUpper()));

                LogInfo(string.Format("Registering device token with SNS : {0}", userDevice.DeviceId), null, "Insert");

                // The result supplies the endpoint ARN, subscription ARN, outcome and healed flag
                // used below. An SnsRegistrationException from this call is caught with a retry
                // message.
                var registration = AmazonSnsHelper.RegisterOrHealEndpoint(
                    userDevice.DeviceId, platformApplicationArn, topicArn, _currentUserDetails.CurentUserId);

                LogInfo(string.Format("SNS registration outcome : {0}, endpoint : {1}",
                    registration.Outcome, registration.EndpointArn), null, "Insert");

                // The SNS values are set before the upsert so the stored row points at the live
                // endpoint and subscription. The channel is stored upper-cased, in the same form
                // used to build the config key.
                userDevice.EndPoint = registration.EndpointArn;
                userDevice.TopicArn = topicArn;
                userDevice.SubscriptionArn = registration.SubscriptionArn;
                userDevice.DeploymentChannel = deploymentChannel.ToUpper();
                // UserId and OwnerId both come from the caller's details, replacing whatever the
                // client sent.
                userDevice.UserId = _currentUserDetails.CurentUserId;
                userDevice.OwnerId = _currentUserDetails.CurentUserId;

                // The id returned by the upsert is written back so the response carries the saved
                // row's id.
                userDevice.Id = _repo.UpsertUserDevice(userDevice);
                // These two are filled only after the upsert, so they reach the response rather
                // than the values passed to the repository.
                userDevice.WasEndpointHealed = registration.WasHealed;
                userDevice.RegistrationOutcome = registration.Outcome.ToString();

                response.Data = new BaseResponseData { UserDevice = userDevice };
                response.Status = ResponseStatus.Success;
            }
            catch (SnsRegistrationException snsEx)
            {
                // The specific catch must stay ahead of the general Exception catch, or C# rejects
                // it as unreachable. It gives registration failures their own retry message.
                response.Status = ResponseStatus.Error;
                response.Message = "Unable to register the device for push notifications. Please try again.";
                LogError(snsEx, null, "Insert");
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "Insert");
            }

            return response;
        }

        /// <summary>
        /// Maps device type and flag onto one of four configuration keys; any other device type
        /// yields null.
        /// </summary>
        private static string ResolvePlatformApplicationArn(DeviceType deviceType, bool isTelmevo)
        {
            if (deviceType == DeviceType.Android)
            {
                return isTelmevo ? AppConfig.Get("ANDROID_APP_ARN_TELMEVO") : AppConfig.Get("ANDROID_APP_ARN");
            }
            if (deviceType == DeviceType.IOS)
            {
                return isTelmevo ? AppConfig.Get("IOS_APP_ARN_TELMEVO") : AppConfig.Get("IOS_APP_ARN");
            }
            return null;
        }

        /// <summary>
        /// Deletes one of the current user's devices by its numeric id. Scoping the lookup to the
        /// current user makes another user's device come back as 404 Not Found.
        /// </summary>
        public BaseResponse Delete(int deviceId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var userDevice = _repo.GetUserDeviceByUserIdAndDeviceId(_currentUserDetails.CurentUserId, deviceId);
                if (userDevice == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find user device record";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }

                // Must run before the row is deleted, because the subscription and endpoint ARNs
                // are only known from it. Its failures are logged and never stop the delete.
                ReleaseSnsResources(userDevice);

                _repo.DeleteDevice(deviceId);
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "Delete");
            }
            return response;
        }

        /// <summary>
        /// Same flow as Delete for an explicit user id, except that a delete count of zero or less
        /// is reported as Error.
        /// </summary>
        public BaseResponse DeleteUserDeviceByUserIdAndDeviceId(int userId, int deviceId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var userDevice = _repo.GetUserDeviceByUserIdAndDeviceId(userId, deviceId);
                if (userDevice == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find user device record";
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }

                ReleaseSnsResources(userDevice);

                var result = _repo.DeleteUserDeviceByUserIdAndDeviceId(userId, deviceId);
                if (result <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Error deleting user device record";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteUserDeviceByUserIdAndDeviceId");
            }
            return response;
        }

        /// <summary>
        /// Unsubscribes only when a subscription ARN is stored, then always attempts the endpoint
        /// deletion. A false result is only logged and any exception is swallowed, so callers go on
        /// to delete the row either way.
        /// </summary>
        private void ReleaseSnsResources(UserDeviceDBO userDevice)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(userDevice.SubscriptionArn))
                {
                    AmazonSnsHelper.TryUnsubscribe(userDevice.SubscriptionArn);
                }

                if (!AmazonSnsHelper.TryDeleteFromAmazonSNS(userDevice.EndPoint))
                {
                    LogInfo(string.Format("SNS endpoint {0} could not be deleted; ", userDevice.EndPoint) +
                            string.Format("proceeding with local deletion of user device {0}.", userDevice.Id),
                            null, "ReleaseSnsResources");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ReleaseSnsResources");
            }
        }

        /// <summary>
        /// Logout path that finds the device by token and user, releases its SNS resources and
        /// deletes the row. It returns nothing and only logs every outcome, so logout proceeds
        /// whatever happens here.
        /// </summary>
        public void DeactivateDeviceByToken(string deviceToken, int userId)
        {
            try
            {
                var device = _repo.GetuserDeviceByDeviceIdAndUserId(deviceToken, userId);
                // The device Id is required because the later delete keys on it, not on the token.
                if (device == null || !device.Id.HasValue)
                {
                    LogInfo(string.Format("Logout: No active device found for token {0} and User {1}.", deviceToken, userId), null, "DeactivateDeviceByToken");
                    return;
                }

                // 1. Action: Unsubscribe from SNS Topic
                if (!string.IsNullOrWhiteSpace(device.SubscriptionArn))
                {
                    // This inner catch keeps an unsubscribe failure from skipping endpoint
                    // deletion and the row delete.
                    try {
                        AmazonSnsHelper.TryUnsubscribe(device.SubscriptionArn);
                    } catch (Exception ex) { LogError(ex, null, "DeactivateDeviceByToken"); }
                }

                // 2. Action: Completely remove the SNS Endpoint from AWS
                if (!string.IsNullOrWhiteSpace(device.EndPoint))
                {
                    // Unlike ReleaseSnsResources, endpoint deletion is skipped when no endpoint is
                    // stored.
                    bool awsDeleted = AmazonSnsHelper.TryDeleteFromAmazonSNS(device.EndPoint);
                    if (!awsDeleted)
                    {
                        LogInfo(string.Format("Logout: SNS endpoint {0} could not be deleted from AWS; proceeding with local database deletion.", device.EndPoint), null, "DeactivateDeviceByToken");
                    }
                }

                // 3. Action: Delete the record from the database
                var result = _repo.DeleteUserDeviceByUserIdAndDeviceId(userId, device.Id.Value);
                // Only a positive delete count is logged; a count of zero returns without any
                // message.
                if (result > 0)
                {
                    LogInfo(string.Format("Logout: Successfully deactivated device ID {0} for User {1}.", device.Id, userId), null, "DeactivateDeviceByToken");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "DeactivateDeviceByToken");
            }
        }
    }
}
