/*
 * Reads and writes rows of the user_devices table, which holds the devices registered to each user
 * with their endpoint, ARN and hardware fields, using Dapper over the MySQL connection kept by
 * BaseRepo. Every method builds an anonymous parameter object, calls OpenConnection, runs a single
 * command on _conn, and passes the flag OpenConnection returned to CloseConnection in a finally
 * block. Devices are never physically deleted: removal sets status to 0 or RecordStatus.Inactive,
 * and the read queries keep only live rows. Several reads join users and notification_sounds so
 * each device comes back with its owner's notification sound, and two of them also drop users who
 * muted every target module in user_module_notification_preferences.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Live rows are matched with the literal status 1 in some queries and with RecordStatus.Active
    /// in others, and removal writes either 0 or RecordStatus.Inactive, so a change to one style
    /// must be checked against the other.
    /// </summary>
    public class UserDeviceRepo : BaseRepo
    {
        /// <summary>
        /// Hands an existing MySqlConnection to BaseRepo, which exposes it to every method here as
        /// _conn.
        /// </summary>
        public UserDeviceRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Hands a connection string to BaseRepo rather than an open connection object.
        /// </summary>
        public UserDeviceRepo(String connectionString) : base(connectionString) { }

        /// <summary>
        /// Inserts a device row or, when the insert hits a unique key of user_devices, updates the
        /// existing row in place, and returns the id of whichever row was written.
        /// </summary>
        public int UpsertUserDevice(UserDeviceDBO userDevice)
        {
            // Starts false so that CloseConnection receives false if anything throws before
            // OpenConnection has run.
            bool IsConnectionOpened = false;
            try
            {
                // These three assignments change the caller's object, so after the call it carries
                // the stamped time and Status true even though the SQL may only update an existing
                // row.
                userDevice.CreatedOn = DateTime.UtcNow;
                // Copying CreatedOn instead of calling UtcNow again makes created and updated
                // identical on a fresh insert.
                userDevice.ModifiedOn = userDevice.CreatedOn;
                userDevice.Status = true;

                // DeviceType is sent as its ToString() form, so the column holds that text rather
                // than a number.
                var param = new
                {
                    userDevice.UserId,
                    DeviceType = userDevice.DeviceType.ToString(),
                    userDevice.DeviceId,
                    userDevice.EndPoint,
                    userDevice.Status,
                    userDevice.CreatedOn,
                    userDevice.ModifiedOn,
                    userDevice.OwnerId,
                    userDevice.Uuid,
                    userDevice.Manufacturer,
                    userDevice.Model,
                    userDevice.Version,
                    userDevice.Serial,
                    userDevice.IsTelmevo,
                    userDevice.IsAppUser,
                    userDevice.TopicArn,
                    userDevice.SubscriptionArn,
                    userDevice.DeploymentChannel
                };

                IsConnectionOpened = OpenConnection();
                // On a duplicate, user_id, device_id and created are left untouched, status is
                // forced back to 1 (reviving a soft-deleted row), and id = LAST_INSERT_ID(id)
                // makes MySQL report the existing row's id. The trailing SELECT LAST_INSERT_ID()
                // therefore returns the new id after an insert and the old id after an update, and
                // ExecuteScalar<int> takes that single value.
                return _conn.ExecuteScalar<int>(@"INSERT INTO user_devices
                        (user_id,device_type,device_id,end_point,status,created,updated,owner_id,
                        uuid,manufacturer,model,version,serial,is_telmevo,is_app_user,
                        topic_arn,subscription_arn,deployment_channel)
                        VALUES
                        (@UserId,@DeviceType,@DeviceId,@EndPoint,@Status,@CreatedOn,
                        @ModifiedOn,@OwnerId,@Uuid,@Manufacturer,@Model,@Version,@Serial,
                        @IsTelmevo,@IsAppUser,@TopicArn,@SubscriptionArn,@DeploymentChannel)
                        ON DUPLICATE KEY UPDATE
                        end_point          = VALUES(end_point),
                        topic_arn          = VALUES(topic_arn),
                        subscription_arn   = VALUES(subscription_arn),
                        deployment_channel = VALUES(deployment_channel),
                        device_type        = VALUES(device_type),
                        uuid               = VALUES(uuid),
                        manufacturer       = VALUES(manufacturer),
                        model              = VALUES(model),
                        version            = VALUES(version),
                        serial             = VALUES(serial),
                        is_telmevo           = VALUES(is_telmevo),
                        is_app_user        = VALUES(is_app_user),
                        owner_id           = VALUES(owner_id),
                        status             = 1,
                        updated            = VALUES(updated),
                        id                 = LAST_INSERT_ID(id);
                        SELECT LAST_INSERT_ID();", param);
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Same stamping and column set as UpsertUserDevice but with a plain INSERT, so a clash on
        /// any unique key of user_devices surfaces as an exception from MySQL instead of updating
        /// the row.
        /// </summary>
        public int InsertUserDevice(UserDeviceDBO userDevice)
        {
            bool IsConnectionOpened = false;
            try
            {
                // Mutates the caller's object the same way UpsertUserDevice does.
                userDevice.CreatedOn = DateTime.UtcNow;
                userDevice.ModifiedOn = userDevice.CreatedOn;
                userDevice.Status = true;

                var param = new
                {
                    userDevice.UserId,
                    DeviceType = userDevice.DeviceType.ToString(),
                    userDevice.DeviceId,
                    userDevice.EndPoint,
                    userDevice.Status,
                    userDevice.CreatedOn,
                    userDevice.ModifiedOn,
                    userDevice.OwnerId,
                    userDevice.Uuid,
                    userDevice.Manufacturer,
                    userDevice.Model,
                    userDevice.Version,
                    userDevice.Serial,
                    userDevice.IsTelmevo,
                    userDevice.IsAppUser,
                    userDevice.TopicArn,
                    userDevice.SubscriptionArn,
                    userDevice.DeploymentChannel
                };

                IsConnectionOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(@"INSERT INTO user_devices
                        (user_id,device_type,device_id,end_point,status,created,updated,owner_id,
                        uuid,manufacturer,model,version,serial,is_telmevo,is_app_user,
                        topic_arn,subscription_arn,deployment_channel)
                        VALUES
                        (@UserId,@DeviceType,@DeviceId,@EndPoint,@Status,@CreatedOn,
                        @ModifiedOn,@OwnerId,@Uuid,@Manufacturer,@Model,@Version,@Serial,
                        @IsTelmevo,@IsAppUser,@TopicArn,@SubscriptionArn,@DeploymentChannel);
                        SELECT LAST_INSERT_ID();", param);
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Soft-deletes one device by its row id (user_devices.id, not the device_id column) and
        /// returns the affected row count, which is 0 when no row has that id. The updated
        /// timestamp is left unchanged.
        /// </summary>
        public int DeleteDevice(int deviceId)
        {
            bool IsConnectionOpened = false;
            try
            {
                var param = new
                {
                    deviceId
                };
                IsConnectionOpened = OpenConnection();
                return _conn.Execute("Update user_devices set status = 0 where id =@deviceId;", param);
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Returns every live device of one user together with that user's notification sound. The
        /// INNER JOIN on users drops devices whose user_id has no users row, while the LEFT JOIN
        /// leaves the sound fields null when the user has no sound or it is missing. The result is
        /// an empty list when nothing matches.
        /// </summary>
        public List<UserDeviceDBO> GetUserDeviceDetails(int userId)
        {
            bool IsConnectionOpened = false;
            try
            {
                StringBuilder Query = new StringBuilder(@"SELECT u.device_type as DeviceType, 
                                                          u.end_point as EndPoint,
                                                          u.device_id as DeviceId,
                                                          u.user_id as UserId,
                                                          u.id as Id,
                                                          un.notification_sound_id as NotificationSoundId,
                                                          n.name AS NotificationSoundName,
                                                          n.file_name AS NotificationSoundFileName,
                                                          n.channel_type AS NotificationSoundChannel,
                                                          u.is_telmevo as IsTelmevo
                                                          from user_devices as u
                                                          INNER JOIN users un ON u.user_id = un.id
                                                          LEFT JOIN notification_sounds n ON un.notification_sound_id = n.id
                                                        where u.user_id=@UserId and u.status=1");
                var param = new
                {
                    userId
                };

                IsConnectionOpened = OpenConnection();
                return _conn.Query<UserDeviceDBO>(Query.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Like GetUserDeviceDetails, but also removes the user when they have muted every module
        /// in targetPortalModuleIds for orgId.
        /// </summary>
        public List<UserDeviceDBO> GetUserDeviceDetailsForModuleNotification(int userId, int orgId, List<int> targetPortalModuleIds)
        {
            bool IsConnectionOpened = false;
            try
            {
                // The subquery counts live preference rows with is_notification_allowed = 0 for
                // the target modules and compares the count with the list length. Example: targets
                // [3, 7] give TotalModules 2. A user who muted only module 3 counts 1 < 2 and is
                // kept, while one who muted both counts 2, which is not below 2, so that user is
                // dropped. A user with no preference rows counts 0 and is kept.
                StringBuilder Query = new StringBuilder(@"
                    SELECT u.device_type as DeviceType, 
                           u.end_point as EndPoint,
                           u.device_id as DeviceId,
                           u.user_id as UserId,                       
                           u.id as Id,
                           un.notification_sound_id as NotificationSoundId,
                           n.name AS NotificationSoundName,
                           n.file_name AS NotificationSoundFileName,
                           n.channel_type AS NotificationSoundChannel,
                           u.is_telmevo as IsTelmevo
                    FROM user_devices as u
                    INNER JOIN users un ON u.user_id = un.id
                    LEFT JOIN notification_sounds n ON un.notification_sound_id = n.id
                    WHERE u.user_id = @userId 
                      AND u.status = 1
                      AND (
                          -- Drop the user only if they turned off ALL mapped modules for this event
                          SELECT COUNT(*) 
                          FROM user_module_notification_preferences p 
                          WHERE p.user_id = u.user_id 
                            AND p.org_id = @orgId 
                            AND p.mimeto_module_id IN @targetPortalModuleIds 
                            AND p.is_notification_allowed = 0
                            AND p.status = 1
                      ) < @TotalModules");

                // Dapper expands the targetPortalModuleIds list into the IN clause. A null list
                // throws at .Count before any connection is opened. With an empty list
                // TotalModules is 0, and since COUNT(*) can never be below 0 the query returns no
                // rows.
                var param = new
                {
                    userId,
                    orgId,
                    targetPortalModuleIds,
                    TotalModules = targetPortalModuleIds.Count
                };

                IsConnectionOpened = OpenConnection();
                return _conn.Query<UserDeviceDBO>(Query.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Looks up a live device by its device_id text and owner. Only four columns are selected,
        /// so every other property, UserId included, keeps its default value on the returned
        /// object.
        /// </summary>
        public UserDeviceDBO GetUserDeviceByToken(string deviceId, int userId)
        {
            var IsConnectionOpened = false;
            try
            {
                string Query = @"SELECT  u.device_type as DeviceType,
                                                          u.end_point as EndPoint,
                                                          u.device_id as DeviceId,
                                                          u.id as Id                                                         
                                                          from user_devices as u                                                          
                                                        where u.device_id=@DeviceId  
                                                        and u.user_id=@UserId and u.status=1";

                var param = new
                {
                    userId,
                    deviceId
                };

                IsConnectionOpened = OpenConnection();
                // FirstOrDefault returns null when no live row matches. With several matches it
                // takes whichever row MySQL returns first, because the query has no ORDER BY.
                return _conn.Query<UserDeviceDBO>(Query.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Despite the parameter name, deviceId is compared with the row id (ud.id), not the
        /// device_id column. The method returns the full column set of one active row owned by
        /// userId, or null.
        /// </summary>
        public UserDeviceDBO GetUserDeviceByUserIdAndDeviceId(int userId, int deviceId)
        {
            var IsConnectionOpened = false;
            try
            {
                string Query = @"SELECT ud.id AS Id,
                                    ud.user_id AS UserId,
                                    ud.device_type AS DeviceType,
                                    ud.device_id AS DeviceId,
                                    ud.end_point AS EndPoint,
                                    ud.topic_arn AS TopicArn,
                                    ud.subscription_arn AS SubscriptionArn,
                                    ud.deployment_channel AS DeploymentChannel,
                                    ud.is_telmevo AS IsTelmevo,
                                    ud.status AS Status,
                                    ud.created AS CreatedOn,
                                    ud.updated AS ModifiedOn,
                                    ud.owner_id AS OwnerId,
                                    ud.uuid AS Uuid,
                                    ud.manufacturer AS Manufacturer,
                                    ud.model AS Model,
                                    ud.version AS Version,
                                    ud.serial AS Serial
                                FROM user_devices ud
                                WHERE ud.id = @deviceId AND ud.user_id = @userId
                                AND ud.status = @activeRecordStatus;";

                // Dapper sends the RecordStatus member as a query parameter, so the status filter
                // follows whatever value that member has.
                var param = new { userId, deviceId, activeRecordStatus = RecordStatus.Active };

                IsConnectionOpened = OpenConnection();
                return _conn.Query<UserDeviceDBO>(Query.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Soft-deletes one device row of a user, also clearing is_app_user and subscription_arn
        /// and stamping updated. It returns the affected row count.
        /// </summary>
        public int DeleteUserDeviceByUserIdAndDeviceId(int userId, int deviceId)
        {
            var IsConnectionOpened = false;
            try
            {
                // Requiring the row to be active in the WHERE clause means a second call on the
                // same row matches nothing and returns 0, and a row owned by another user is never
                // touched.
                string Query = @"UPDATE user_devices ud
                                SET
                                    ud.status = @inactiveRecordStatus,
                                    ud.is_app_user = 0,
                                    ud.subscription_arn = NULL,
                                    ud.updated = @modifiedOn
                                WHERE ud.user_id = @userId
                                AND ud.id = @deviceId AND ud.status = @activeRecordStatus;";

                var param = new { userId, deviceId, ModifiedOn = DateTime.UtcNow, inactiveRecordStatus = RecordStatus.Inactive, activeRecordStatus = RecordStatus.Active };

                IsConnectionOpened = OpenConnection();
                return _conn.Execute(Query.ToString(), param);
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Returns the live devices of every user who has a verified, active membership in the
        /// organisation. A null orgId makes organisation_id = NULL, which SQL never treats as true,
        /// so the result is then an empty list.
        /// </summary>
        public List<UserDeviceDBO> GetUserDeviceDetailsBasedonOrgId(int? orgId)
        {
            bool IsConnectionOpened = false;
            try
            {
                // No notification sound or is_telmevo columns are selected here, so those
                // properties stay at their defaults on each result.
                string Query = @"SELECT  ud.device_type as DeviceType, 
                                                          ud.end_point as EndPoint,
                                                          ud.device_id as DeviceId,
                                                          ud.user_id as UserId,
                                                          ud.id as Id                                                         
                                                          from user_devices as ud    
                                                          join user_organisation uo on uo.user_id = ud.user_id
                                                        where uo.organisation_id =@orgId 
                                                        and uo.verification_status = 1 
                                                        and ud.status = 1 and uo.is_active=1";
                var param = new
                {
                    orgId
                };

                IsConnectionOpened = OpenConnection();
                return _conn.Query<UserDeviceDBO>(Query.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }

        }

        /// <summary>
        /// Batch form of GetUserDeviceDetails for many users at once. Dapper expands the list into
        /// IN. Null entries can never equal user_id, and an empty list matches nothing.
        /// </summary>
        public List<UserDeviceDBO> GetUserDevicesByUserIds(List<int?> userId)
        {
            bool IsConnectionOpened = false;
            try
            {
                // is_telmevo is not selected in this query, so IsTelmevo keeps its default on
                // every returned device, unlike the single-user variants.
                StringBuilder Query = new StringBuilder(@"SELECT u.device_type as DeviceType, 
                                                          u.end_point as EndPoint,
                                                          u.device_id as DeviceId,
                                                          u.user_id as UserId,                      
                                                          u.id as Id,
                                                          un.notification_sound_id as NotificationSoundId,
                                                          n.name AS NotificationSoundName,
                                                          n.file_name AS NotificationSoundFileName,
                                                          n.channel_type AS NotificationSoundChannel
                                                          from user_devices as u
                                                          INNER JOIN users un ON u.user_id = un.id
                                                          LEFT JOIN notification_sounds n ON un.notification_sound_id = n.id
                                                        where u.user_id IN @userId and u.status = 1");
                var param = new
                {
                    userId
                };

                IsConnectionOpened = OpenConnection();
                return _conn.Query<UserDeviceDBO>(Query.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Batch form of GetUserDeviceDetailsForModuleNotification. The muted-module count is
        /// evaluated separately for each device's user_id, so users in one call can be kept or
        /// dropped independently.
        /// </summary>
        public List<UserDeviceDBO> GetUserDevicesForModuleNotification(List<int?> userIds, int orgId, List<int> targetPortalModuleIds)
        {
            bool IsConnectionOpened = false;
            try
            {
                StringBuilder Query = new StringBuilder(@"
                    SELECT u.device_type as DeviceType, 
                            u.end_point as EndPoint,
                            u.device_id as DeviceId,
                            u.user_id as UserId,                       
                            u.id as Id,
                            un.notification_sound_id as NotificationSoundId,
                            n.name AS NotificationSoundName,
                            n.file_name AS NotificationSoundFileName,
                            n.channel_type AS NotificationSoundChannel,
                            u.is_telmevo as IsTelmevo
                    FROM user_devices as u
                    INNER JOIN users un ON u.user_id = un.id
                    LEFT JOIN notification_sounds n ON un.notification_sound_id = n.id
                    WHERE u.user_id IN @userIds 
                        AND u.status = 1
                        AND (
                            -- Drop the user only if they turned off ALL mapped portal modules for this event
                            SELECT COUNT(*) 
                            FROM user_module_notification_preferences p 
                            WHERE p.user_id = u.user_id 
                            AND p.org_id = @orgId 
                            AND p.mimeto_module_id IN @targetPortalModuleIds 
                            AND p.is_notification_allowed = 0
                            AND p.status = 1
                        ) < @TotalModules");

                // The same TotalModules rule applies to every user in the call. A null module list
                // throws at .Count, and an empty one yields no rows.
                var param = new
                {
                    userIds,
                    orgId,
                    targetPortalModuleIds,
                    TotalModules = targetPortalModuleIds.Count
                };

                IsConnectionOpened = OpenConnection();
                return _conn.Query<UserDeviceDBO>(Query.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Sets status 0 on one row by id, whatever its owner or current status, and returns the
        /// affected row count. A null Id compares as NULL and updates nothing. The updated
        /// timestamp is not touched.
        /// </summary>
        public int DeactivateUserDeviceRecords(int? Id)
        {
            var IsConnectionOpened = false;
            try
            {
                const string Procedure = @"UPDATE user_devices ud
                                    SET ud.status = 0
                                WHERE ud.id=@Id";
                var param = new
                {
                    Id
                };

                IsConnectionOpened = OpenConnection();
                return _conn.Execute(Procedure, param);
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }


        /// <summary>
        /// Rewrites the endpoint, is_telmevo and ARN fields of one row chosen only by
        /// userDevice.Id.
        /// </summary>
        public int UpdateUserDeviceEndPointById(UserDeviceDBO userDevice)
        {
            var IsConnectionOpened = false;
            try
            {
                // The connection is opened before the parameters are built, so an exception while
                // reading userDevice still reaches CloseConnection with the true flag.
                IsConnectionOpened = OpenConnection();

                var param = new
                {
                    userDevice.EndPoint,
                    userDevice.IsTelmevo,
                    userDevice.TopicArn,
                    userDevice.SubscriptionArn,
                    userDevice.DeploymentChannel,
                    ModifiedOn = DateTime.UtcNow,
                    UserDeviceId = userDevice.Id
                };

                // There is no status filter, so an inactive row is updated too but stays inactive,
                // because status is not in the SET list.
                const string Procedure = @"UPDATE user_devices
                                    SET end_point = @EndPoint,
                                        is_telmevo = @IsTelmevo,
                                        topic_arn = @TopicArn,
                                        subscription_arn = @SubscriptionArn,
                                        deployment_channel = @DeploymentChannel,
                                        updated = @ModifiedOn
                                    WHERE id = @UserDeviceId;";

                return _conn.Execute(Procedure, param);
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Looks up a live device by device_id text and owner, like GetUserDeviceByToken, but also
        /// returns UserId, TopicArn and SubscriptionArn. It returns null when there is no match.
        /// </summary>
        public UserDeviceDBO GetuserDeviceByDeviceIdAndUserId(string deviceId, int userId)
        {
            var IsConnectionOpened = false;
            try
            {
                string Query = @"SELECT  u.device_type as DeviceType,
                                         u.end_point as EndPoint,
                                         u.device_id as DeviceId,
                                         u.id as Id,
                                         u.user_id as UserId,
                                         u.topic_arn as TopicArn,
                                         u.subscription_arn as SubscriptionArn
                                 FROM user_devices as u                                                          
                                 WHERE u.device_id=@DeviceId AND u.user_id=@UserId AND u.status = 1;";

                var param = new
                {
                    userId,
                    deviceId
                };

                IsConnectionOpened = OpenConnection();
                return _conn.Query<UserDeviceDBO>(Query, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }


        /// <summary>
        /// Updates one row only when its id, device_id and user_id all match the given object, and
        /// returns the affected row count.
        /// </summary>
        public int UpdateUserDeviceEndPointByDeviceIdAndUserId(UserDeviceDBO userDevice)
        {
            var IsConnectionOpened = false;
            try
            {
                IsConnectionOpened = OpenConnection();

                var param = new
                {
                    userDevice.EndPoint,
                    userDevice.TopicArn,
                    userDevice.SubscriptionArn,
                    userDevice.DeploymentChannel,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active,
                    Id = userDevice.Id,
                    DeviceId = userDevice.DeviceId,
                    UserId = userDevice.UserId
                };

                // Writing status back to RecordStatus.Active makes this update revive a
                // soft-deleted row as well. Unlike UpdateUserDeviceEndPointById, is_telmevo is
                // left unchanged.
                const string Procedure = @"UPDATE user_devices
                                    SET end_point = @EndPoint,
                                        topic_arn = @TopicArn,
                                        subscription_arn = @SubscriptionArn,
                                        deployment_channel = @DeploymentChannel,
                                        updated = @ModifiedOn,
                                        `status` = @Status
                                    WHERE id = @Id AND device_id = @DeviceId AND user_id = @UserId;";

                return _conn.Execute(Procedure, param);
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }


        /// <summary>
        /// Marks every device row of the user inactive, whether already inactive or not. updated,
        /// is_app_user and subscription_arn are not changed here, unlike
        /// DeleteUserDeviceByUserIdAndDeviceId.
        /// </summary>
        public int DeactivateAllUserDevices(int userId)
        {
            var IsConnectionOpened = false;
            try
            {
                const string Procedure = @"UPDATE user_devices ud
                                    SET ud.status = @Status                                     
                                WHERE ud.user_id = @UserId";
                var param = new
                {
                    userId,
                    Status = RecordStatus.Inactive
                };

                IsConnectionOpened = OpenConnection();
                return _conn.Execute(Procedure, param);
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }

        /// <summary>
        /// Returns the id of the user's earliest-created live device, or null from
        /// ExecuteScalar&lt;int?&gt; when the user has none. When several rows share the earliest
        /// created value, which one LIMIT 1 picks is not fixed by the ORDER BY.
        /// </summary>
        public int? GetFirstUserDeviceId(int userId)
        {
            var IsConnectionOpened = false;
            try
            {
                IsConnectionOpened = OpenConnection();
                return _conn.ExecuteScalar<int?>(@"
                    SELECT id
                    FROM user_devices
                    WHERE user_id = @UserId
                      AND status = 1
                    ORDER BY created ASC
                    LIMIT 1;", new { UserId = userId });
            }
            finally
            {
                CloseConnection(IsConnectionOpened);
            }
        }
    }
}
