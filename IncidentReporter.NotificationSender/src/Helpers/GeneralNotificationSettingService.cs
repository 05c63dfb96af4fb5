using System.Linq;
using Dapper;
using MySql.Data.MySqlClient;
using IncidentReporter.NotificationSender.Models;

namespace IncidentReporter.NotificationSender.Helpers
{
    /// <summary>
    /// A user's general notification settings: one row per user and notification type in
    /// user_general_notification_settings. A user with no row for a type gets that notification.
    /// </summary>
    public class GeneralNotificationSettingService
    {
        private readonly string _connectionString;

        public GeneralNotificationSettingService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>False only when the user has turned this notification type off.</summary>
        public bool CheckIfUserAllowed(int userId, GeneralNotificationType notificationType, string connectionString)
        {
            using (var conn = new MySqlConnection(connectionString ?? _connectionString))
            {
                var allowed = conn.Query<bool?>(@"SELECT is_allowed FROM user_general_notification_settings
                                                  WHERE user_id = @userId AND notification_type = @notificationType AND status = 1",
                    new { userId, notificationType = (int)notificationType }).FirstOrDefault();
                return allowed ?? true;
            }
        }
    }
}
