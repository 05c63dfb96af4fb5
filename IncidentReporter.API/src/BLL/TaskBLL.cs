/*
 * Sets up task business logic for one caller: the constructor builds an unopened MySQL connection
 * from the given string, hands that same connection to a task repository, and stores the caller's
 * request details and an audit log helper.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using AngleSharp.Dom;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class TaskBLL : BaseBLL
    {
        TaskRepo _repo;
        RequestParams _currentUserDetails;
        MySqlConnection _conn;
        Logger _logger = LogManager.GetCurrentClassLogger();
        string _connectionString = string.Empty;
        readonly AuditLogHelper _auditLogHelper;
        /// <summary>
        /// Static, so one count is shared by every TaskBLL instance rather than starting at zero
        /// per constructor call.
        /// </summary>
        static int taskCounter = 0;

        public TaskBLL(string connectionString, RequestParams currentUserDetails)
            : base()
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            // The repository gets the same connection object held in _conn, so both work through
            // one connection.
            _repo = new TaskRepo(_conn);
            _currentUserDetails = currentUserDetails;
            _auditLogHelper = new AuditLogHelper();
        }
    }
}
