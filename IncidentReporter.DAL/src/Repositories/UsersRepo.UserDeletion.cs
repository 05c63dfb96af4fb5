/*
 * Removes or detaches a user's data, and some organisation data, across the incident-reporting
 * tables through Dapper calls on the `_conn` shared from BaseRepo. Each public method wraps its
 * SQL in the same pattern. OpenConnection returns a flag, the statements run, and CloseConnection
 * gets that flag in a finally block even when a statement throws. Many deletes come in pairs: one
 * reaches the user in every organisation, and one is narrowed to a single organisation, often
 * through a join to incidents. No transaction is opened here, so a caller chaining several calls
 * chooses their order, and each call runs on its own. Most methods return Execute's affected-row
 * count, while the reads return ids or escalate rows for the caller to act on.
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
    public sealed partial class UsersRepo : BaseRepo
    {


        /// <summary>
        /// Delete user from table [organisation_field_staff] Using UserId & OrgId
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteFromOrganisatiobFieldStaffByUserIdAndOrgId(int userId, int orgId)
        {
            // The flag starts false, so if OpenConnection throws, the finally block still hands
            // CloseConnection a defined value. After the call it holds whatever OpenConnection
            // returned. Every public method below repeats this shape.
            var needToCloseConn = false;
            try
            {
                var deleteSql = @"DELETE From organisation_field_staff WHERE user_id = @userId AND organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                // Execute returns the number of rows deleted, so 0 means the user had no
                // field-staff row in that organisation.
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }

        }

        /// <summary>
        /// GetEscalateConfig
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public List<EscalateDBO> GetEscalateConfigByUserIds(int userId)
        {
            var needToCloseConn = false;
            try
            {
                StringBuilder selectListSql = new StringBuilder();
                // Columns are aliased to the EscalateDBO property names so Dapper can map them by
                // name. user_id comes back as the raw comma-separated string in UserIds, spaces
                // and all.
                selectListSql.Append(@"SELECT 
                                em.id as Id,
                                em.user_id as UserIds,
                                em.division_id as DivisionId,
                                em.parent_uuid as ParentUuid
                                from escalate_master as em ");

                // FIND_IN_SET matches userId only as a whole element of the comma-separated
                // user_id value, spaces removed. For example, userId 5 matches "5" and "3, 5, 7"
                // but not "15" or "50".
                selectListSql.Append(@"where FIND_IN_SET(@userId, REPLACE(em.user_id, ' ', '')) > 0 ");
                // The id is passed as a parameter rather than built into the SQL text.
                var param = new { userId };


                needToCloseConn = OpenConnection();
                // ToList hands the caller a List. When no escalate row lists the user, the caller
                // gets an empty list rather than null.
                return _conn.Query<EscalateDBO>(selectListSql.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// GetEscalateConfigByUserIdsAndOrgId
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<EscalateDBO> GetEscalateConfigByUserIdsAndOrgId(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                StringBuilder selectListSql = new StringBuilder();
                // The inner join keeps only escalate rows whose division_id points at an
                // organisation_divisions row. That row's organisation_id then narrows the result
                // to orgId. A row listing the user in a division of another organisation, or in a
                // division with no organisation_divisions row, is left out.
                selectListSql.Append(@"SELECT 
                                em.id AS Id,
                                em.user_id AS UserIds,
                                em.division_id AS DivisionId,
                                em.parent_uuid AS ParentUuid
                                FROM escalate_master as em 
                                INNER JOIN organisation_divisions AS od ON od.id = em.division_id ");

                selectListSql.Append(" WHERE FIND_IN_SET(@userId, REPLACE(em.user_id, ' ', '')) > 0 AND od.organisation_id = @orgId");
                // This uses the same whole-element list match as the method above.
                var param = new { userId, orgId };


                needToCloseConn = OpenConnection();
                return _conn.Query<EscalateDBO>(selectListSql.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// UpdateEscalateConfigbyId
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="userIds"></param>
        /// <returns></returns>
        public int UpdateEscalateConfigbyId(int Id,string userIds)
        {
            var needToCloseConn = false;
            try
            {
                // The string replaces the whole stored list exactly as given. The reads above
                // strip spaces before matching, so a stored "3, 7" still matches userId 7. To take
                // 5 out of "3,5,7", a caller passes "3,7".
                var updateQuery = @"UPDATE escalate_master em
                                    SET em.user_id = @userIds
                                WHERE em.id=@Id";
                var param = new { userIds, Id };

                needToCloseConn = OpenConnection();
                return _conn.Execute(updateQuery, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// DeleteEscalateConfigById
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public int DeleteEscalateConfigById(int Id)
        {
            var needToCloseConn = false;
            try
            {
                // Removes one escalate_master row by its id. Rows in escalate_cron that point at
                // it through escalated_master_id are not touched here;
                // DeleteEscalatedCronByEscalateMasterId handles those.
                var deleteQuery = @"DELETE From escalate_master WHERE id = @Id";
                needToCloseConn = OpenConnection();
                var param = new { Id };
                return _conn.Execute(deleteQuery, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }
        /// <summary>
        /// DeleteEscalatedCronByEscalateMasterId
        /// </summary>
        /// <param name="emId"></param>
        /// <returns></returns>
        public int DeleteEscalatedCronByEscalateMasterId(int emId)
        {
            var needToCloseConn = false;
            try
            {
                // The connection is opened before the SET because the safe-updates setting belongs
                // to the session. The SET, the delete and the reset must all run on the same open
                // `_conn`.
                needToCloseConn = OpenConnection();
                // MySQL safe-updates mode refuses an UPDATE or DELETE whose WHERE does not use a
                // key column. Turning it off lets the delete by escalated_master_id run whether or
                // not that column is a key.
                var deleteQuery = @"SET SQL_SAFE_UPDATES = 0;";
                _conn.Execute(deleteQuery);
                deleteQuery = @"DELETE FROM escalate_cron where escalated_master_id = @emId";
                var param = new { emId };
                int deletedRows = _conn.Execute(deleteQuery, param);
                // Safe-updates mode is switched back on after the delete, so later statements on
                // this connection run with it on. deletedRows keeps the row count from the delete,
                // not from this SET.
                deleteQuery = @"SET SQL_SAFE_UPDATES = 1;";
                _conn.Execute(deleteQuery);
                return deletedRows;
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// DeleteEscalateConfigByUserId
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public int DeleteEscalateConfigByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // This is an exact equality match on user_id. It does not use the list element
                // match of the escalate reads above.
                var deleteQuery = @"DELETE From escalate_master WHERE user_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId};
                return _conn.Execute(deleteQuery, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }


        /// <summary>
        /// GetCountByRoleId
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="roleId"></param>
        /// <returns></returns>
        public int GetCountByRoleId(int userId, int roleId)
        {
            var needToCloseConn = false;
            try
            {
                // COUNT never yields NULL, so ExecuteScalar<int> returns 0 when the user holds no
                // active row with roleId. Rows whose is_active is anything other than 1 are not
                // counted.
                var selectListSql = "SELECT COUNT(user_id) From user_organisation WHERE user_id = @userId and role_id=@roleId and is_active=1";
                needToCloseConn = OpenConnection();
                var param = new { userId, roleId };
                return _conn.ExecuteScalar<int>(selectListSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Delete user login and its entries in table [user_organisation]
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public int DeleteUserLogins(int userId)
        {
            var needToCloseConn = false;
            try
            {
                needToCloseConn = OpenConnection();


                // Only the first login row Dapper returns is used. With no ORDER BY, the database
                // decides which one that is if the user has several.
                string selectListSql = @"SELECT id as Id FROM user_logins WHERE user_id=@userId";
                var param = new { userId };
                UserLoginDBO userlogin = _conn.Query<UserLoginDBO>(selectListSql, param).FirstOrDefault();

                // A user with no login row returns 0 at once, and user_organisation is not
                // touched.
                if (userlogin == null)
                {
                    return 0;
                }
                int id = (int)userlogin.Id;
                var idParam = new { id = id };

                // user_organisation rows tied to the login through user_login_id are removed
                // first, before the login row they point at. Their count is not part of the
                // result.
                string deleteUserOrganisationSql = @"DELETE 
                    FROM user_organisation 
                    WHERE user_login_id=@id";

                _conn.Execute(deleteUserOrganisationSql, idParam);

                string deleteUserLoginSql = @"DELETE FROM user_logins where id=@id";
                // The value returned is the number of user_logins rows deleted, which is 1 for the
                // login found above.
                return _conn.Execute(deleteUserLoginSql, idParam); ;
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Removes every user_organisation row of the user in orgId, whatever its role.
        /// DeleteAppUserByRole and DeleteUserOrganisationByRoleId narrow the same delete to one
        /// role.
        /// </summary>
        public int DeletePortalUser(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                var deleteSql = @"DELETE FROM user_organisation
                                    WHERE user_id = @userId AND organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Runs the same statement as DeleteUserOrganisationsByUserId: all of the user's
        /// user_organisation rows go, in every organisation.
        /// </summary>
        public int DeletePortalUserAll(int userId)
        {
            var needToCloseConn = false;
            try
            {
                var deleteSql = @"DELETE FROM user_organisation
                                    WHERE user_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteAppUserByRole(int userId, int orgId)
        {
            var needToCloseConn = false;
            // The role is fixed at 1 and sent as a parameter. Only the user's role-1 rows in orgId
            // are removed; rows with other roles in that organisation stay.
            int subscriberRoleIndex = 1;
            try
            {
                var deleteSql = @"DELETE FROM user_organisation
                                    WHERE user_id = @userId AND 
                                          organisation_id = @orgId AND
                                          role_id = @subscriberRoleIndex";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId, subscriberRoleIndex };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteAppUserFromOrganisation(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // No incident is deleted: the user's incidents in orgId stay, and only their
                // user_id is set to NULL. The count is the number of incidents detached.
                // DeleteIncidentByUserId instead matches owner_id and removes the rows.
                var updateQuery = @"UPDATE incidents i
                                    SET i.user_id=null
                                WHERE i.user_id=@userId and i.organisation_id=@orgId";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Execute(updateQuery, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Delete appointments belong to a user in an organisation
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public int DeleteAppointmentByUserIdAndOrgid(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Runs the same delete as DeleteAppointmentByUserIdAndOrgId below. Only the user's
                // appointments in orgId go; those in other organisations stay.
                var deleteSql = @"DELETE FROM appointments
                                    WHERE user_id = @userId and organisation_id=@orgId";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteUserByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes the users row itself by its id. A result of 0 means no user had that id.
                var deleteSql = @"DELETE FROM users
                                    WHERE id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteAppointmentByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes the user's appointments in every organisation, with no organisation
                // filter.
                var deleteSql = @"DELETE FROM appointments
                                    WHERE user_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Delete appointments belong to a user in an organisation
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public int DeleteAppointmentByUserIdAndOrgId(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                var deleteSql = @"DELETE FROM appointments
                                    WHERE user_id = @userId AND organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Delete user organisation
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public int DeleteUserOrganisationsByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes every user_organisation row of the user across all organisations and
                // roles, the same statement DeletePortalUserAll runs.
                var deleteSql = @"DELETE FROM user_organisation
                                    WHERE user_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteUserOrganisationByRoleId(int userId, int orgId, int roleId)
        {
            var needToCloseConn = false;
            try
            {
                // Only rows matching all three values go. A user holding two roles in orgId keeps
                // the row for the other role.
                var deleteSql = @"DELETE FROM user_organisation
                                    WHERE user_id = @userId AND organisation_id = @orgId AND role_id = @roleId";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId, roleId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public void DeleteUserOrganisationByUserIdOrgId(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Runs the same delete as DeletePortalUser, but the affected-row count is dropped
                // and the caller gets nothing back.
                var deleteSql = @"DELETE FROM user_organisation
                                    WHERE user_id = @userId AND organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Delete invoice belong to a user
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public int DeleteUserInvoiceByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Invoices are matched by created_by, the user who created them. All of that
                // user's invoices go, in every organisation.
                var deleteIncidentSql = @"DELETE FROM invoices
                                    WHERE created_by = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteIncidentSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteUserInvoiceByUserIdAndOrgId(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Narrows the same created_by match to invoices whose organisation_id is orgId.
                var deleteIncidentSql = @"DELETE FROM invoices
                                    WHERE created_by = @userId AND organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Execute(deleteIncidentSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Delete images belong to a user
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public int DeleteUserImagesByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes every image row with this user_id, whether or not it is linked to an
                // incident.
                var deleteSql = @"DELETE FROM user_images
                                    WHERE user_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteUserImagesByUserIdAndOrgId(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // MySQL rejects a DELETE whose subquery reads the table being deleted from.
                // Wrapping the inner SELECT in the derived table c makes MySQL build the id list
                // first. The join keeps only images tied through incident_id to an incident of
                // orgId. Images with no incident, or with an incident elsewhere, stay.
                var deleteSql = @"DELETE FROM user_images
                                        WHERE id IN (SELECT Id FROM (SELECT DISTINCT u.id AS Id 
                                        FROM user_images AS u INNER JOIN incidents AS i ON i.id = u.incident_id 
                                        WHERE i.organisation_id = @orgId AND u.user_id = @userId) AS c);";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }


        /// <summary>
        /// Get ids of notifications owned by a user in the given organisations
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public List<int> GetNotificationIdbyUserIdAndOrgId(int userId, List<int> orgIds)
        {
            var needToCloseConn = false;
            try
            {
                // Dapper expands IN @orgIds into one parameter per list element, so orgIds [2, 8]
                // becomes a two-item IN list. Query<Int32> maps the single id column, so the alias
                // plays no part.
                var sql = @"SELECT n.id as Id FROM notifications AS n WHERE n.owner_id = @userId AND n.organisation_id IN @orgIds";
                needToCloseConn = OpenConnection();
                var parameters = new { userId, orgIds };
                return _conn.Query<Int32>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }


        public List<int> GetNotificationIdbyUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Returns the ids of all notifications the user owns, in any organisation. The
                // result is an empty list when there are none.
                var sql = @"SELECT n.id as Id from notifications as n WHERE n.owner_id = @userId;";
                needToCloseConn = OpenConnection();
                var parameters = new { userId };
                return _conn.Query<Int32>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteFromRenewalRemindersByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes the user's renewal reminders in every organisation.
                var deleteSql = @"DELETE FROM renewal_reminders
                                    WHERE user_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteFromRenewalRemindersByUserIdAndOrgId(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Narrows the same delete to reminders whose organisation_id is orgId.
                var deleteSql = @"DELETE FROM renewal_reminders
                                    WHERE user_id = @userId AND organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeletefromUserNotificationByNotificationId(List<int> notificationId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes the user_notifications rows of the listed notifications for every user,
                // not only the owner. Dapper expands the list as with orgIds above. The ids have
                // the shape GetNotificationIdbyUserId and its org-scoped form return.
                var deleteSql = @"DELETE FROM user_notifications WHERE notification_id IN @notificationId";
                needToCloseConn = OpenConnection();
                var param = new
                {
                    notificationId
                };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteUserNotificationByUserIdOrgId(int userId, List<int> orgIds = null)
        {
            var needToCloseConn = false;
            try
            {
                // The notifications are kept, not removed. Status goes to 0 and owner_id to NULL,
                // so they no longer point at the user, and the count is the number of
                // notifications changed.
                var deleteSql = @"UPDATE notifications 
                                    SET status = 0, 
                                    owner_id = null 
                                    WHERE owner_id = @userId ";
                // With orgIds null, the clause is left out and all of the user's notifications are
                // detached. With a list, only those in the listed organisations are detached; for
                // example, [4] touches organisation 4 only.
                if (orgIds != null)
                {
                    deleteSql += " AND organisation_id IN @orgIds";
                }
                needToCloseConn = OpenConnection();
                var param = new
                {
                    userId,
                    orgIds
                };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }
        public int DeleteUserNotificationByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Only status is cleared here. owner_id still points at the user, unlike in
                // DeleteUserNotificationByUserIdOrgId.
                var deleteSql = @"UPDATE notifications SET status = 0 WHERE owner_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new
                {
                    userId,
                };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteUserActivitiesByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes every activity the user created, whether or not it is tied to an
                // incident, in any organisation.
                var deleteSql = @"DELETE FROM activities
                                    WHERE created_by = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Delete user activities if id match with userId and organisation
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteUserActivitiesByUserIdAndOrgId(int userId,int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Uses the same derived-table form as the image delete. Activities are reached
                // through incident_id, so only those tied to an incident in orgId go; activities
                // of the user with no incident stay.
                var deleteSql = @"DELETE FROM activities
                                        WHERE id IN (SELECT Id FROM (SELECT DISTINCT a.id AS Id 
                                        FROM activities AS a 
                                        INNER JOIN incidents AS i ON i.id = a.incident_id 
                                        WHERE i.organisation_id = @orgId AND a.created_by= @userId) AS c);";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteIncidentHistoryByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes all incident history rows the user created, across organisations. There
                // is no org-scoped form of this delete here.
                var deleteSql = @"DELETE FROM incident_history
                                    WHERE created_by = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteAttachmentsByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes every attachment the user created, whatever its entity_type or
                // organisation.
                var deleteSql = @"DELETE FROM attachments
                                    WHERE created_by = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteAttachmentsByUserIdAndOrgId(int userId, int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // The join follows only attachments whose entity_type is 'IncidentHistory', from
                // entity_id to incident_history and then to its incident. Attachments on other
                // entity types, or on history of another organisation, are kept. The derived table
                // c is there for the same MySQL reason as in the image delete.
                var deleteSql = @"DELETE FROM attachments
                                        WHERE id IN (SELECT Id FROM (SELECT DISTINCT a.id AS Id FROM attachments as a 
                                        INNER JOIN incident_history as ih on ih.id = a.entity_id
                                        AND a.entity_type = 'IncidentHistory'
                                        INNER JOIN incidents AS i ON i.id = ih.incident_id
                                        WHERE i.organisation_id = @orgId AND a.created_by = @userId) AS c);";
                needToCloseConn = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteUserLoginsByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes all of the user's login rows. DeleteUserLogins differs: it handles only
                // the first login and also clears user_organisation rows by login id.
                var deleteSql = @"DELETE FROM user_logins
                                    WHERE user_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteOrganisationsByOrgId(int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes the organisation row itself. The deletes below clear the tables keyed by
                // organisation_id.
                var deleteSql = @"DELETE FROM organisations
                                    WHERE id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }


        public int DeleteOrganisationsFieldStaffByOrgId(int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes every field-staff row of the organisation, for all users.
                var deleteSql = @"DELETE FROM organisation_field_staff
                                    WHERE organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteOrganisationsSettingsByOrgId(int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes all settings rows of the organisation.
                var deleteSql = @"DELETE FROM organisation_settings
                                    WHERE organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteIncidentLocationsByOrgId(int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes all incident locations recorded for the organisation.
                var deleteSql = @"DELETE FROM incident_locations
                                    WHERE organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteOrganisationDivisionByOrgId(int orgId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes all divisions of the organisation. The escalate read by orgId joins
                // through these rows, so it finds nothing for that organisation afterwards.
                var deleteSql = @"DELETE FROM organisation_divisions
                                    WHERE organisation_id = @orgId";
                needToCloseConn = OpenConnection();
                var param = new { orgId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteIncidentByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Incidents are matched by owner_id and removed, while
                // DeleteAppUserFromOrganisation only clears user_id.
                var deleteSql = @"DELETE FROM incidents
                                    WHERE owner_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteOrgStaffByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes the user's field-staff rows in every organisation.
                // DeleteFromOrganisatiobFieldStaffByUserIdAndOrgId is the single-organisation
                // form.
                var deleteSql = @"DELETE FROM organisation_field_staff
                                    WHERE user_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// roleId defaults to 3, so a call with only userId removes just the user's division rows
        /// with role 3, and other roles stay.
        /// </summary>
        public int DeleteDivisionStaffByUserId(int userId, int roleId = 3)
        {
            var needToCloseConn = false;
            try
            {
                var deleteSql = @"DELETE FROM division_field_staff
                                    WHERE user_id = @userId and role_id=@roleId";
                needToCloseConn = OpenConnection();
                var param = new { userId, roleId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int DeleteUserDeviceByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Removes every device row registered to the user.
                var deleteSql = @"DELETE FROM user_devices
                                    WHERE user_id = @userId";
                needToCloseConn = OpenConnection();
                var param = new { userId };
                return _conn.Execute(deleteSql, param);
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        public int GetOwnerOrgIdByUserId(int userId)
        {
            var needToCloseConn = false;
            try
            {
                // Returns the id of an organisation whose user_id is the user. FirstOrDefault on
                // int gives 0 when there is none. With several matches and no ORDER BY, the
                // database picks which comes first.
                var deleteSql = @"select o.id 
                                    from organisations as o
                                    WHERE o.user_id = @userId";
                var param = new { userId };
                needToCloseConn = OpenConnection();
                return _conn.Query<int>(deleteSql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }

        /// <summary>
        /// Sets the user's owner_id to the user's own id. It calls neither OpenConnection nor
        /// CloseConnection, so `_conn` must already be open when it runs.
        /// </summary>
        private int UpdateOwnerId(int userId)
        {
            var newPasswordused = @"UPDATE users u
                                    SET u.owner_id=@userId
                                WHERE u.id=@userId";
            var param = new
            {
                userId,
            };
            return _conn.Execute(newPasswordused, param); ;
        }

        /// <summary>
        /// Update Password
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="newPassword"></param>
        /// <returns></returns>
        public int UpdatePassword(int userId, string newPassword)
        {
            var needToCloseConn = false;
            try
            {
                // Both password and app_password receive the same value, for every user_logins row
                // of the user.
                var newPasswordused = @"UPDATE user_logins ul
                                SET ul.password = @newPassword,
                                    ul.app_password = @newPassword 
                                WHERE ul.user_id=@userId";
                // Hashing comes before the anonymous parameter object is built, because that
                // object takes the value of newPassword when it is created. Building it first
                // would send the unhashed value.
                newPassword = Helpers.PasswordHelper.HashPassword(newPassword);
                var param = new
                {
                    newPassword,
                    userId,
                };
                needToCloseConn = OpenConnection();
                // Returns the number of login rows updated; 0 means the user has no login.
                return _conn.Execute(newPasswordused, param); ;
            }
            finally
            {
                CloseConnection(needToCloseConn);
            }
        }
    }
}
