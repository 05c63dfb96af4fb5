/*
 * Sets up the business layer for employee medical data by building one MySqlConnection from the
 * given string, handing it to an EmployeeMedicalRepo and keeping the caller's request details.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public class EmployeeMedicalBLL : BaseBLL
    {
        EmployeeMedicalRepo _repo;
        RequestParams _currentUserDetails;
        MySqlConnection _conn;
        Logger _logger = LogManager.GetCurrentClassLogger();
        private string _connectionString
            = string.Empty;

        public EmployeeMedicalBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            // The connection is created but not opened here, and the repo receives this same
            // instance.
            _conn = new MySqlConnection(_connectionString);
            _repo = new EmployeeMedicalRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }
    }
}
