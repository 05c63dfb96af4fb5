using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Asset types of an organisation (the asset_types table), as the API's user flows read them:
    /// the types a new app user is linked to.
    /// </summary>
    public partial class AssetsRepo : BaseRepo
    {
        public AssetsRepo(string connectionString) : base(connectionString) { }

        public AssetsRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>The ids of the organisation's active asset types.</summary>
        public List<int> GetActiveAssetTypeIdsByOrganisation(int organisationId)
        {
            bool openConn = false;
            try
            {
                const string sql = @"SELECT id FROM asset_types WHERE org_id = @OrganisationId AND status = @Status";
                openConn = OpenConnection();
                return _conn.Query<int>(sql, new { OrganisationId = organisationId, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>The ids of the organisation's active asset types among the given ids.</summary>
        public List<int> GetAssetTypesByOrgAndAssetTypeIds(int organisationId, List<int> assetTypeIds)
        {
            if (assetTypeIds == null || assetTypeIds.Count == 0)
                return new List<int>();

            bool openConn = false;
            try
            {
                const string sql = @"SELECT id FROM asset_types
                                     WHERE org_id = @OrganisationId AND id IN @AssetTypeIds AND status = @Status";
                openConn = OpenConnection();
                return _conn.Query<int>(sql, new { OrganisationId = organisationId, AssetTypeIds = assetTypeIds, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}
