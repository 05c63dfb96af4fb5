using Dapper;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The sites of the organisation an entity is set at (organisation_sites), kept per entity kind: AssetsBLL sets an
    /// asset's sites under kind 7 when it is created and, on an update, removes them and sets the new ones.
    /// </summary>
    public class Organisation_SitesRepo : BaseRepo
    {
        public Organisation_SitesRepo(MySqlConnection conn) : base(conn) { }
        public Organisation_SitesRepo(string connectionString) : base(connectionString) { }

        /// <summary>Sets the entity at the site; a mapping already in place is kept as it is.</summary>
        public int SetSites(int entityId, int locationId, int entityType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Execute(@"INSERT INTO organisation_sites (entity_id, location_id, entity_type, status, created_on)
                                       SELECT @EntityId, @LocationId, @EntityType, 1, UTC_TIMESTAMP() FROM DUAL
                                       WHERE NOT EXISTS (SELECT 1 FROM organisation_sites WHERE entity_id = @EntityId AND location_id = @LocationId
                                                         AND entity_type = @EntityType AND status = 1);",
                    new { EntityId = entityId, LocationId = locationId, EntityType = entityType });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Removes the entity's site mappings of that kind, so the caller can set the new list; the site passed is the
        /// first of that list and is set again with it.
        /// </summary>
        public int RemoveSites(int entityId, int locationId, int entityType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Execute(@"UPDATE organisation_sites SET status = 0, modified_on = UTC_TIMESTAMP()
                                       WHERE entity_id = @EntityId AND entity_type = @EntityType AND status = 1;",
                    new { EntityId = entityId, EntityType = entityType });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
