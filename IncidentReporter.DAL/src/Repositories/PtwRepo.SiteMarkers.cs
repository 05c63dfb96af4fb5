/*
 * Reads, updates and deletes site marker rows that place pins on a site image for permit-to-work
 * entities, and lists organisations that have active job types. Each site_markers row stores one
 * pin, so reads group rows into markers by id, and updates spread a marker's pins over its
 * existing row plus new rows copied from it. Every method pairs a connection flag with
 * CloseConnection in a finally block, so a connection opened here is released even when a query
 * throws.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        #region PTW Sites Management
        
        /// <summary>
        /// Returns one SiteMarkerDBO per distinct row id among the permit's rows, each holding the
        /// pins read for that id; no matching rows gives an empty list. It uses _conn without
        /// calling OpenConnection, so the flag stays false when CloseConnection runs.
        /// </summary>
        public List<SiteMarkerDBO> GetSiteMarkersByPtwId(int ptwId)
        {
            bool isTransientConnection = false;

            try
            {
                string sql = @"
                                SELECT sm.id, sm.entityType, sm.entityId, sm.site_image_id, sm.created_on, sm.x_coord AS XCoord, sm.y_coord AS YCoord
                                FROM site_markers sm
                                WHERE sm.entityId = @PtwId AND sm.entityType = @EntityType";

                var markersDict = new Dictionary<int, SiteMarkerDBO>();

                // The entity type is stored as the enum member's name, so the filter compares the
                // column against SiteMarkerEntityType.PermitToWork.ToString().
                var rows = _conn.Query(sql, new { PtwId = ptwId, EntityType = SiteMarkerEntityType.PermitToWork.ToString() }).ToList();

                foreach (var row in rows)
                {
                    // Rows sharing an id fold into one marker: rows (5, x1, y1) and (5, x2, y2)
                    // give marker 5 with two pins.
                    int markerId = row.id;

                    // Create or retrieve the SiteMarkerDBO
                    if (!markersDict.TryGetValue(markerId, out var signInMarker))
                    {
                        signInMarker = new SiteMarkerDBO
                        {
                            Id = row.id,
                            EntityType = SiteMarkerEntityType.PermitToWork,
                            EntityId = (int)row.entityId,
                            SiteImageId = (int)row.site_image_id,
                            CreatedOn = row.created_on,
                            Pins = new List<Pin>()
                        };
                        markersDict[markerId] = signInMarker;
                    }

                    // Add the corresponding Pin
                    signInMarker.Pins.Add(new Pin
                    {
                        XCoord = row.XCoord,
                        YCoord = row.YCoord
                    });
                }

                return markersDict.Values.ToList();
            }
            finally
            {
                CloseConnection(isTransientConnection);
            }
        }
        public void UpdateSiteMarkers(List<SiteMarkerDBO> siteMarkers)
        {
            // A null or empty list returns before any connection is opened.
            if (siteMarkers == null || !siteMarkers.Any())
            {
                return;
            }

            bool isTransientConnection = false;

            try
            {
                isTransientConnection = OpenConnection();

                // The row is matched by marker id only. A row holds one pin, so a marker's first
                // pin updates its row and each further pin is added as a row of the same entity
                // and image, as new pins are.
                string sql = @"
                               UPDATE site_markers 
                               SET x_coord = @XCoord, 
                                   y_coord = @YCoord
                               WHERE id = @Id";
                string insertSql = @"
                               INSERT INTO site_markers (entityType, entityId, site_image_id, x_coord, y_coord, created_on)
                               SELECT entityType, entityId, site_image_id, @XCoord, @YCoord, UTC_TIMESTAMP() FROM site_markers WHERE id = @Id";

                // Prepare the parameters for batch execution
                var updateParams = siteMarkers.SelectMany(marker => marker.Pins.Select((pin, index) => new
                {
                    Id = marker.Id,
                    XCoord = pin.XCoord,
                    YCoord = pin.YCoord,
                    IsFirstPin = index == 0
                })).ToList();

                // Dapper runs each statement once per element of the sequence, so a marker with
                // pins [a, b, c] gives one update of its row to a and two inserts for b and c. A
                // marker with no pins yields no element and is left unchanged.
                _conn.Execute(sql, updateParams.Where(p => p.IsFirstPin));  // Batch update all markers
                // The insert copies entityType, entityId and site_image_id from the row with that
                // id, so it adds nothing when no such row exists.
                _conn.Execute(insertSql, updateParams.Where(p => !p.IsFirstPin));
            }
            finally
            {
                CloseConnection(isTransientConnection);
            }
        }

        #endregion

        public void DeleteSiteMarkers(List<int> markerIds)
        {
            bool isTransientConnection = false;

            try
            {
                isTransientConnection = OpenConnection();

                // An empty list returns without running the delete, and the connection opened
                // above is still closed in finally.
                if (!markerIds.Any())
                {
                    return;
                }

                // Dapper expands the list parameter into one parameter per id, so markerIds [3, 8]
                // matches rows 3 and 8.
                string sql = "DELETE FROM site_markers WHERE id IN @MarkerIds";
                _conn.Execute(sql, new { MarkerIds = markerIds });
            }
            finally
            {
                CloseConnection(isTransientConnection);
            }
        }
        /// <summary>
        /// Returns each organisation id that has at least one ptw_job_types row with status 1.
        /// DISTINCT lists each id once, and when there are no such rows the list is empty.
        /// </summary>
        public List<int> GetOrganisationsWithActiveJobTypes()
        {
            bool isTransientConnection = false;
            try
            {
                string sql = @" SELECT DISTINCT organisation_id 
                            FROM ptw_job_types 
                            WHERE status = 1";
                // 1) Open a transient connection if we do not have open one already
                isTransientConnection = OpenConnection();

                // 2) Use Dapper to get all matching org ids
                var orgIds = _conn.Query<int>(sql).ToList();

                return orgIds;
            }
            finally
            {
                // 3) Close the connection if we opened one
                CloseConnection(isTransientConnection);
            }
        }
    }
}
