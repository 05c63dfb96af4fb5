/*
 * Builds a business-logic object for Loto data that keeps a LotoRepo, a MySQL connection, the raw
 * connection string and the caller's request details, all set once in the constructor from one
 * connection string.
 */
using NLog;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System.Web.Http.ModelBinding;
using AutoMapper;

namespace IncidentReporter.API.BLL
{
    public class LotoBLL:BaseBLL
    {
        #region Private Vars
        private LotoRepo _repo;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private RequestParams _currentUserDetails;
        private MySqlConnection _conn;
        private string _connectionString;
        #endregion

        #region Constructor
        /// <summary>
        /// The connection and the repository get the same string, so both reach the same database;
        /// the connection is only created here, not opened.
        /// </summary>
        public LotoBLL(string connectionString, RequestParams currentUserDetails)
        {
            _conn = new MySqlConnection(connectionString);
            _repo = new LotoRepo(connectionString);
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
        }
        #endregion

        #region Public Methods
        #endregion
    }
}
