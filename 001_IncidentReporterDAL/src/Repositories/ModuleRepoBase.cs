using Dapper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Shared reads of the module repositories the scheduled jobs use: a list query, a count and
    /// the reminder rows due in the last three minutes (the window the inspection reminders use).
    /// </summary>
    public abstract class ModuleRepoBase : BaseRepo
    {
        protected ModuleRepoBase(MySqlConnection conn) : base(conn)
        {
        }

        protected ModuleRepoBase(string connectionString) : base(connectionString)
        {
        }

        protected List<T> QueryList<T>(string sql, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<T>(sql, param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        protected int Execute(string sql, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        protected int InsertReturningId(string sql, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql + " SELECT LAST_INSERT_ID();", param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The reminder status rows whose trigger time fell in the last three minutes, joined by
        /// the caller's SQL; @CurrentDateTime is now in UTC.
        /// </summary>
        protected List<T> DueReminders<T>(string sql)
        {
            return QueryList<T>(sql, new { CurrentDateTime = DateTime.UtcNow, Status = 1 });
        }
    }
}
