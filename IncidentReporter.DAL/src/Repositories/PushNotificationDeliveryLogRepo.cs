using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public class PushNotificationDeliveryLogRepo : BaseRepo
    {
        public PushNotificationDeliveryLogRepo(MySqlConnection conn) : base(conn)
        { }

        public PushNotificationDeliveryLogRepo(string connectionString) : base(connectionString)
        { }

        /// <summary>
        /// Records a new notification dispatch attempt to the database.
        /// </summary>
        /// <param name="deliveryLog">The delivery log DBO containing UserDeviceId, AlratecNotificationId, DeliveryStatus, IsResolved, CheckCount, CreatedOn and ModifiedOn set by the caller.</param>
        /// <returns>The generated ID of the inserted log entry.</returns>
        public long InsertPushNotificationDeliveryLog(PushNotificationDeliveryLogDBO deliveryLog)
        {
            bool connWasAlreadyOpen = false;
            try
            {
                // OpenConnection reports whether the connection was already open, and the finally
                // block passes that back so a caller-owned open connection is left open.
                connWasAlreadyOpen = OpenConnection();

                // We use Dapper with manual parameters to maintain snake_case in the database
                // and PascalCase in the C# object without changing global naming strategies.
                string sql = @"
                    INSERT INTO push_notification_delivery_log
                        (user_device_id, alratec_notification_id, delivery_status, is_resolved, check_count, created_on, modified_on)
                    VALUES
                        (@UserDeviceId, @AlratecNotificationId, @DeliveryStatus, @IsResolved, @CheckCount, @CreatedOn, @ModifiedOn);
                    SELECT LAST_INSERT_ID();";

                // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same open
                // connection, so the scalar returned is the new row's auto-increment id; splitting
                // them across connections would lose it.
                return _conn.ExecuteScalar<long>(sql, deliveryLog);
            }
            finally
            {
                CloseConnection(connWasAlreadyOpen);
            }
        }

        /// <summary>
        /// Retrieves unresolved notification delivery logs that are below the poll limit.
        /// </summary>
        public List<PushNotificationDeliveryLogDBO> GetUnresolvedDeliveryLogs(int maxCheckCount, int batchLimit)
        {
            bool connWasAlreadyOpen = false;
            try
            {
                connWasAlreadyOpen = OpenConnection();

                // Columns are aliased explicitly so that they map to the PascalCase properties.
                string sql = @"
                    SELECT
                        id AS Id,
                        user_device_id AS UserDeviceId,
                        alratec_notification_id AS AlratecNotificationId,
                        delivery_status AS DeliveryStatus,
                        is_resolved AS IsResolved,
                        check_count AS CheckCount,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn
                    FROM push_notification_delivery_log
                    WHERE is_resolved = 0
                      AND check_count < @MaxCheckCount
                    ORDER BY created_on ASC
                    LIMIT @BatchLimit;";

                // Rows come back oldest created_on first, at most batchLimit of them; with
                // maxCheckCount 3, a row already checked 3 times is never returned again.
                return _conn.Query<PushNotificationDeliveryLogDBO>(sql, new
                {
                    MaxCheckCount = maxCheckCount,
                    BatchLimit = batchLimit
                }).ToList();
            }
            finally
            {
                CloseConnection(connWasAlreadyOpen);
            }
        }

        /// <summary>
        /// Updates the delivery status, resolution flag, and poll count of an existing dispatch log.
        /// </summary>
        public int UpdateDeliveryLogStatus(long id, int deliveryStatus, bool isResolved)
        {
            bool connWasAlreadyOpen = false;
            try
            {
                connWasAlreadyOpen = OpenConnection();

                string sql = @"
                    UPDATE push_notification_delivery_log
                    SET delivery_status = @DeliveryStatus,
                        is_resolved = @IsResolved,
                        check_count = check_count + 1,
                        modified_on = @ModifiedOn
                    WHERE id = @Id;";

                // Returns the affected row count; 0 means no row has this id, and the caller gets
                // no exception for it.
                return _conn.Execute(sql, new
                {
                    Id = id,
                    DeliveryStatus = deliveryStatus,
                    IsResolved = isResolved,
                    ModifiedOn = DateTime.UtcNow
                });
            }
            finally
            {
                CloseConnection(connWasAlreadyOpen);
            }
        }
    }
}
