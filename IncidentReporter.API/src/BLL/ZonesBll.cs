/*
 * Serves an organisation's zones: it lists them, returns one zone with its sites, lists the sites
 * of chosen zones, and creates, updates and soft-deletes zones together with their zone-to-site
 * mappings. Each public method first looks the organisation up by orgId through OrganisationRepo
 * and returns a 404 response when it is missing. Data access is then passed to ZonesRepo. Each
 * method catches exceptions, logs them through LogError and returns a generic Error message, so
 * failures reach the caller as a BaseResponse. The write methods open the shared connection, begin
 * a transaction and hand it to the ZonesRepo write calls, then close the connection in a finally
 * block.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// An instance owns one MySqlConnection field that the write methods open and close themselves.
    /// Overlapping write calls on the same instance would therefore try to open a connection that
    /// is already open.
    /// </summary>
    public class ZonesBll : BaseBLL
    {
        /// <summary>
        /// CurentUserId is written to the created and modified audit columns, and it limits site
        /// lookups to sites that user can access.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly ZonesRepo _zonesRepo;
        /// <summary>
        /// This connection is shared with the OrganisationRepo and IncidentsRepo instances built
        /// inside each method. ZonesRepo only receives the connection string, so it is not bound to
        /// this connection.
        /// </summary>
        private readonly MySqlConnection _conn;

        public ZonesBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _zonesRepo = new ZonesRepo(connectionString);
            _conn = new MySqlConnection(connectionString);
        }
        #region

        /// <summary>
        /// On success, Data.Zones holds the organisation's zones. An unknown orgId gives a 404 with
        /// Status Error before any zone query runs.
        /// </summary>
        public async Task<BaseResponse> GetZonesAsync(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO orgDbo = await orgRepo.GetOrgById(orgId);

                if (orgDbo == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The list goes into the response as the repository returned it, with no further
                // filtering here.
                List<ZoneDbo> lstZones = await _zonesRepo.GetZonesByOrganisationIdAsync(orgId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Zones fetched successfully.";
                response.Data = new BaseResponseData
                {
                    Zones = lstZones
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetZonesAsync));
            }

            return response;
        }

        public async Task<BaseResponse> GetSitesByZoneIdsAsync(int orgId, ZoneSitesRequestDbo request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO orgDbo = await orgRepo.GetOrgById(orgId);

                if (orgDbo == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Keeps only positive ids and removes repeats, so [3, 0, 3, -1, 7] becomes [3, 7].
                // A null request or null ZoneIds leaves zoneIds null, and that null is passed on
                // to the repository unchanged.
                List<int> zoneIds = request?.ZoneIds?.Where(x => x > 0).Distinct().ToList();

                // Security: Get accessible site IDs for the current user
                var incidentsRepo = new IncidentsRepo(_conn);
                // Gets the ids of the sites the current user may see in this organisation. The
                // repository receives this list together with the zone ids, so the returned sites
                // are limited to that set.
                List<int> accessibleSiteIds = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                // The org id, cleaned zone ids and accessible site ids all go to one repository
                // call, and its result becomes Data.Sites.
                var sites = await _zonesRepo.GetSitesByZoneIdsAsync(orgId, zoneIds, accessibleSiteIds).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Zone sites fetched successfully.";
                response.Data = new BaseResponseData
                {
                    Sites = sites
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetSitesByZoneIdsAsync));
            }

            return response;
        }
        #endregion
        /// <summary>
        /// Checks the organisation, the name and name uniqueness, then inserts the zone and, when
        /// site ids are given, its site mappings. Everything is committed together at the end.
        /// </summary>
        public async Task<BaseResponse> CreateZoneAsync(CreateZoneRequestDto request, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                _conn.Open();
                // The same transaction is passed to both the zone insert and the mapping insert,
                // so the zone row and its mappings are committed as one unit.
                var transaction = _conn.BeginTransaction();

                // check org exists
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO orgDbo = await orgRepo.GetOrgById(orgId);
                if (orgDbo == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Name validation runs after the organisation check, so an unknown org is reported
                // as 404 even when the name is blank.
                if (string.IsNullOrWhiteSpace(request.ZoneName))
                {
                    response.Message = "Zone Name is required.";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The check uses the trimmed name, which is also the value that gets stored. For
                // example, " North " is treated as a duplicate of an existing "North".
                bool isDuplicate = await _zonesRepo.IsZoneNameDuplicateAsync(request.ZoneName.Trim(), orgId);
                if (isDuplicate)
                {
                    response.Message = "Zone Name already exists.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                ZoneDetailsDbo zone = new ZoneDetailsDbo
                {
                    Name = request.ZoneName.Trim(),
                    Description = request.Description?.Trim(),
                    OrganisationId = orgId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };

                // The repository returns the new row id. It is stored on the zone so that the
                // mapping rows and the response both carry it.
                zone.Id = await _zonesRepo.CreateZoneRecordAsync(zone, transaction);

                // Mappings are written only for a non-empty list. One ZoneSiteDbo template is
                // shared by every id in request.SiteIds, and the ids are passed through as given.
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    var zoneSiteDbo = new ZoneSiteDbo
                    {
                        ZoneId = zone.Id,
                        OrganisationId = orgId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow
                    };
                    await _zonesRepo.InsertZoneSiteMappingsAsync(zoneSiteDbo, request.SiteIds, transaction);
                }

                // Commit runs only after both inserts finish without throwing.
                transaction.Commit();

                // Data is an anonymous object with a Zone property holding the saved entity,
                // including its new Id.
                response.Data = new { Zone = zone };
                response.Message = "Zone created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateZoneAsync));
            }
            finally
            {
                // Closes the connection on every path, including the early validation returns.
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Validates the request, updates the zone's name and description, and rewrites its site
        /// mappings only when the set of sites has changed. All writes share one transaction.
        /// </summary>
        public async Task<BaseResponse> UpdateZoneAsync(UpdateZoneRequestDto request, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                _conn.Open();
                var transaction = _conn.BeginTransaction();

                // check org exists
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO orgDbo = await orgRepo.GetOrgById(orgId);
                if (orgDbo == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // A ZoneId of zero or less is rejected together with a blank name, using a single
                // message.
                if (request.ZoneId <= 0 || string.IsNullOrWhiteSpace(request.ZoneName))
                {
                    response.Message = "Invalid Zone Name or Id.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                ZoneDetailsDbo existingZone = await _zonesRepo.GetZoneDetailsByIdAsync(request.ZoneId);
                // A zone that belongs to another organisation is reported as not found, the same
                // as a missing zone, so it cannot be changed through this orgId.
                if (existingZone == null || existingZone.OrganisationId != orgId)
                {
                    response.Message = "Zone not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The duplicate check excludes this zone's own id, so saving a zone under its
                // current name passes.
                bool isDuplicate = await _zonesRepo.IsZoneNameDuplicateForUpdateAsync(request.ZoneName.Trim(), orgId, request.ZoneId);
                if (isDuplicate)
                {
                    response.Message = "Zone Name already exists.";
                    return response;
                }

                existingZone.Name = request.ZoneName.Trim();
                existingZone.Description = request.Description?.Trim();
                existingZone.ModifiedBy = _currentUserDetails.CurentUserId;
                existingZone.ModifiedOn = DateTime.UtcNow;

                // A false result rolls the transaction back before any mapping is touched.
                bool isUpdated = await _zonesRepo.UpdateZoneAsync(existingZone, transaction);
                if (!isUpdated)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Zone.";
                    return response;
                }

                // Compare existing mappings with the incoming site list
                List<ZoneSiteDetailsDbo> existingSiteDetails = await _zonesRepo.GetSitesByZoneIdAsync(existingZone.Id);
                // Both lists are sorted so the comparison ignores order. Existing [5, 2] and
                // requested [2, 5] both become [2, 5], and the mappings are left alone. Repeats
                // still count, so requested [2, 2, 5] differs from [2, 5] and causes a rewrite.
                List<int> existingSiteIds = existingSiteDetails.Select(s => s.SiteId).OrderBy(x => x).ToList();
                // A null SiteIds is treated as an empty list. If the zone has any mappings, that
                // empty list differs from them and all mappings are removed.
                List<int> requestedSiteIds = (request.SiteIds ?? new List<int>()).OrderBy(x => x).ToList();

                if (!existingSiteIds.SequenceEqual(requestedSiteIds))
                {
                    // The mappings are replaced as a whole: every current mapping is soft-deleted,
                    // then the requested set is inserted, all in the same transaction as the zone
                    // update.
                    await _zonesRepo.SoftDeleteZoneSiteMappingsAsync(existingZone.Id, _currentUserDetails.CurentUserId, transaction);

                    if (requestedSiteIds.Any())
                    {
                        var zoneSiteDbo = new ZoneSiteDbo
                        {
                            ZoneId = existingZone.Id,
                            OrganisationId = orgId,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow
                        };
                        await _zonesRepo.InsertZoneSiteMappingsAsync(zoneSiteDbo, requestedSiteIds, transaction);
                    }
                }

                // The zone update and the mapping rewrite commit together here.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Zone updated successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateZoneAsync));
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Returns the zone and its mapped sites as an anonymous object. Message is left at its
        /// default on success.
        /// </summary>
        public async Task<BaseResponse> GetZoneByIdAsync(int orgId, int zoneId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO orgDbo = await orgRepo.GetOrgById(orgId);

                if (orgDbo == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                ZoneDetailsDbo zone = await _zonesRepo.GetZoneDetailsByIdAsync(zoneId);
                // The ownership check matches UpdateZoneAsync, so a zone id from another
                // organisation gives a 404.
                if (zone == null || zone.OrganisationId != orgId)
                {
                    response.Message = "Zone not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                List<ZoneSiteDetailsDbo> sites = await _zonesRepo.GetSitesByZoneIdAsync(zoneId);

                response.Data = new { Zone = zone, Sites = sites };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetZoneByIdAsync));
            }

            return response;
        }

        /// <summary>
        /// Returns the filtered zone list from the repository, with each zone's Sites filled in
        /// from one batched query.
        /// </summary>
        public async Task<BaseResponse> GetAllZonesAsync(int orgId, ZoneFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO orgDbo = await orgRepo.GetOrgById(orgId);

                if (orgDbo == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                ZoneListResult result = await _zonesRepo.GetAllZonesAsync(orgId, filter);

                // The sites query is skipped when there are no zones, so an empty page returns the
                // result without extra database calls.
                if (result != null && result.Zones != null && result.Zones.Any())
                {
                    // Populate sites inline for each zone
                    List<int> zoneIds = result.Zones.Select(z => z.Id).ToList();
                    // One query covers every zone on the page instead of one query per zone. The
                    // rows are then split up in memory by ZoneId.
                    List<ZoneSiteDetailsDbo> allSites = await _zonesRepo.GetSitesDetailsByZoneIdsAsync(zoneIds);

                    foreach (ZoneDetailsDbo zone in result.Zones)
                    {
                        // For zones 4 and 9, site rows with ZoneId 4 go to zone 4 and the rest to
                        // zone 9. A zone with no rows gets an empty list, not null.
                        zone.Sites = allSites.Where(s => s.ZoneId == zone.Id).ToList();
                    }
                }

                // The whole ZoneListResult becomes Data, so any other fields it carries pass
                // through unchanged.
                response.Data = result;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllZonesAsync));
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes the zone and then its site mappings inside one transaction, after the same
        /// organisation and ownership checks as the other methods.
        /// </summary>
        public async Task<BaseResponse> DeleteZoneByIdAsync(int orgId, int zoneId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                _conn.Open();
                var transaction = _conn.BeginTransaction();

                var orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO orgDbo = await orgRepo.GetOrgById(orgId);
                if (orgDbo == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                ZoneDetailsDbo zoneDetails = await _zonesRepo.GetZoneDetailsByIdAsync(zoneId);
                if (zoneDetails == null || zoneDetails.OrganisationId != orgId)
                {
                    response.Message = "Zone not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The zone row is marked deleted first. A false result rolls back before the
                // mappings are touched.
                bool deleted = await _zonesRepo.SoftDeleteZoneByIdAsync(zoneId, _currentUserDetails.CurentUserId, transaction);
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = "Failed to delete Zone.";
                    return response;
                }

                // The return value is not used, so a zone with no mappings still counts as
                // deleted.
                await _zonesRepo.SoftDeleteZoneSiteMappingsAsync(zoneId, _currentUserDetails.CurentUserId, transaction);

                // The zone and mapping soft-deletes become visible together on commit.
                transaction.Commit();

                response.Message = "Zone deleted successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteZoneByIdAsync));
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }
    }
}
