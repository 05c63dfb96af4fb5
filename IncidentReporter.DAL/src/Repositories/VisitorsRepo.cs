/*
 * Stores and reads visits in the user_organisation_visitors table through Dapper on the connection
 * held by BaseRepo. Each method follows the same pattern: open the connection, run one statement,
 * then pass the flag returned by OpenConnection to CloseConnection in a finally block, so the
 * connection is released on every path, including a failed query. InsertVisitor returns the new
 * row id, GetVisitorByUserIdAndOrgId returns the latest row for a user in an organisation, and
 * UpdateVisitor rewrites the editable columns of the row with a given Id.
 */
using System;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// A visitor's visit to an organisation (user_organisation_visitors): whom they visit, why and
    /// when, as the user forms (UsersBLL) add and edit it with a visitor user.
    /// </summary>
    public partial class VisitorsRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors hand their argument straight to BaseRepo: one builds the repository
        /// from a connection string, the other from an existing connection.
        /// </summary>
        public VisitorsRepo(string connectionString) : base(connectionString) { }

        public VisitorsRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// The aliases turn the snake_case columns into UserOrganisationVisitorDBO property names,
        /// so Dapper can bind each row without a custom mapping.
        /// </summary>
        private const string SelectColumns = @"id AS Id, user_id AS UserId, organisation_id AS OrganisationId,
                person_to_visit_user_id AS PersonToVisitUserId, purpose_of_visit AS PurposeOfVisit,
                visitor_entry_time AS VisitorEntryTime, visitor_expected_exit_time AS VisitorExpectedExitTime,
                visitor_actual_exit_time AS VisitorActualExitTime, status AS Status,
                created_on AS CreatedOn, modified_on AS ModifiedOn, created_by AS CreatedBy, modified_by AS ModifiedBy";

        /// <summary>
        /// Inserts one visit and returns the id that MySQL generated for it. The same CreatedOn and
        /// CreatedBy values fill both the created and the modified columns, so a new row starts
        /// with equal created and modified audit values.
        /// </summary>
        public int InsertVisitor(UserOrganisationVisitorDBO visitor)
        {
            bool openConn = false;
            try
            {
                // Both statements run in one command on the same connection, so LAST_INSERT_ID
                // returns the id of this insert, and ExecuteScalar reads it from the second
                // statement's single-cell result.
                const string sql = @"INSERT INTO user_organisation_visitors
                        (user_id, organisation_id, person_to_visit_user_id, purpose_of_visit, visitor_entry_time,
                         visitor_expected_exit_time, visitor_actual_exit_time, status, created_on, created_by, modified_on, modified_by)
                    VALUES (@UserId, @OrganisationId, @PersonToVisitUserId, @PurposeOfVisit, @VisitorEntryTime,
                         @VisitorExpectedExitTime, @VisitorActualExitTime, @Status, @CreatedOn, @CreatedBy, @CreatedOn, @CreatedBy);
                    SELECT LAST_INSERT_ID();";
                openConn = OpenConnection();
                // Status is sent as its integer value, so the column holds the enum number rather
                // than its name. A CreatedOn left at default(DateTime) is replaced with the
                // current UTC time.
                return _conn.ExecuteScalar<int>(sql, new
                {
                    visitor.UserId,
                    visitor.OrganisationId,
                    visitor.PersonToVisitUserId,
                    visitor.PurposeOfVisit,
                    visitor.VisitorEntryTime,
                    visitor.VisitorExpectedExitTime,
                    visitor.VisitorActualExitTime,
                    Status = (int)visitor.Status,
                    CreatedOn = visitor.CreatedOn == default(DateTime) ? DateTime.UtcNow : visitor.CreatedOn,
                    visitor.CreatedBy
                });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>The visitor record of the user in the organisation, or null.</summary>
        public UserOrganisationVisitorDBO GetVisitorByUserIdAndOrgId(int userId, int orgId)
        {
            bool openConn = false;
            try
            {
                // When the same user has several visits in one organisation, ORDER BY id DESC
                // LIMIT 1 picks the row with the highest id. FirstOrDefault then gives null when
                // there is none.
                string sql = "SELECT " + SelectColumns + @" FROM user_organisation_visitors
                              WHERE user_id = @UserId AND organisation_id = @OrgId ORDER BY id DESC LIMIT 1";
                openConn = OpenConnection();
                return _conn.Query<UserOrganisationVisitorDBO>(sql, new { UserId = userId, OrgId = orgId }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Returns the affected row count: 1 when the Id exists and 0 when it does not. The user,
        /// the organisation and the created columns are never changed by this statement.
        /// </summary>
        public int UpdateVisitor(UserOrganisationVisitorDBO visitor)
        {
            bool openConn = false;
            try
            {
                const string sql = @"UPDATE user_organisation_visitors
                    SET person_to_visit_user_id = @PersonToVisitUserId, purpose_of_visit = @PurposeOfVisit,
                        visitor_entry_time = @VisitorEntryTime, visitor_expected_exit_time = @VisitorExpectedExitTime,
                        visitor_actual_exit_time = @VisitorActualExitTime, status = @Status,
                        modified_on = @ModifiedOn, modified_by = @ModifiedBy
                    WHERE id = @Id";
                openConn = OpenConnection();
                // A ModifiedOn left at default(DateTime) becomes the current UTC time, and Status
                // is again sent as its integer value.
                return _conn.Execute(sql, new
                {
                    visitor.Id,
                    visitor.PersonToVisitUserId,
                    visitor.PurposeOfVisit,
                    visitor.VisitorEntryTime,
                    visitor.VisitorExpectedExitTime,
                    visitor.VisitorActualExitTime,
                    Status = (int)visitor.Status,
                    ModifiedOn = visitor.ModifiedOn == default(DateTime) ? DateTime.UtcNow : visitor.ModifiedOn,
                    visitor.ModifiedBy
                });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}
