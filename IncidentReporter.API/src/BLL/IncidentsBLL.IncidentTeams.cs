/*
 * Creates an incident submitted through Microsoft Teams. It first rejects requests that lack a
 * location, coordinates or division, then resolves the organisation from the Teams tenant id and
 * checks that the org has statuses and that the division belongs to it. The incident and its
 * checklist responses are then written inside one transaction on the shared connection, which is
 * opened at the start and closed in the finally block.
 */
using IncidentReporter.API.Filters;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        public async Task<BaseResponse> CreateIncidentTeams(IncidentTeamsDBO incident)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // This stays null until validation passes, so the catch only calls Rollback once a
            // transaction has actually begun.
            MySqlTransaction transaction = null;
            int userId = 0;

            try
            {
                // Every early return below still passes through the finally block, which closes
                // this connection.
                _conn.Open();
                var usersRepo = new UsersRepo(_conn);

                // Validate location
                if (string.IsNullOrWhiteSpace(incident.Location))
                {
                    response.Message = "Location is required.";
                    return response;
                }

                // Validate longitude
                if (incident.Longitude == null)
                {
                    response.Message = "Longitude is required.";
                    return response;
                }

                // Validate latitude
                if (incident.Latitude == null)
                {
                    response.Message = "Latitude is required.";
                    return response;
                }


                // A DivisionId of 0 is rejected the same way as a missing one.
                if (incident.DivisionId == 0 || incident.DivisionId == null)
                {
                    response.Message = "DivisionId is required.";
                    return response;
                }

                // The org comes from the Teams tenant, not from the current user, and the division
                // check below compares against this id.
                var orgId = usersRepo.GetOrgIdByTenantId(incident.MsTeamsData.TenantId);

                // The new incident is given the org's status at Position 1. If no status has that
                // position, FirstOrDefault leaves IncidentStatusId at 0.
                var orderedStatuses = _repo.GetIncidentStatusesByOrgId(orgId);
                if (!orderedStatuses.Any())
                {
                    response.Message = "No Incident Statuses found for the requested organisation.";
                    return response;
                }

                var divisionRepo = new DivisionsRepo(_connectionString);
                // Unlike the writes below, this repo is built from the connection string rather
                // than the open _conn.
                var division = divisionRepo.GetDivisionById(Convert.ToInt32(incident.DivisionId));

                if (division == null || division.OrganisationId != orgId)
                {
                    response.Message = "Invalid division.";
                    return response;
                }

                // Start transaction
                transaction = _conn.BeginTransaction();

                if (incident.UserId == null)
                {
                    response.Message = "UserId is required.";
                    return response;
                }
                // The same id is stored as both the reporter and the owner of the new incident.
                userId = Convert.ToInt32(incident.UserId);

                var userDet = new UsersRepo(_connectionString).GetUserById(Convert.ToInt32(incident.UserId));

                var orgDet = await new OrganisationRepo(_conn).GetOrgById(Convert.ToInt32(orgId));

                var incidentDBO = new IncidentDBO
                {
                    Longitude = incident.Longitude,
                    Latitude = incident.Latitude,
                    DivisionId = incident.DivisionId,
                    DivisionName = division.DivisionName,
                    OrganisationName = orgDet.OrganisationName,
                    Location = incident.Location,
                    LocationId = incident.LocationId,
                    IncidentDescription = incident.IncidentDescription,
                    OrganisationId = orgId,
                    UserId = userId,
                    OwnerId = userId,
                    ProfilePhoto = userDet.Photo,
                    DisplayName = userDet.DisplayName,
                    CanEscalated = false,
                    IncidentDateTime = incident.IncidentDateTime,
                    AssignedToID = incident.AssignedToID,
                };


                // Escalation is turned on only for divisions with a positive EscalateAfter, so
                // null or 0 keeps it off.
                if (division.EscalateAfter != null && division.EscalateAfter > 0)
                {
                    incidentDBO.CanEscalated = true;
                }

                // as per latest requirement change if Allow anonymous reporting is enabled then provide the selected value by reportee.
                if (Convert.ToBoolean(division.AnonymousReporting))
                {
                    incidentDBO.AnonymouslyReported = incident.AnonymouslyReported;
                }
                else
                {
                    // Convert.ToBoolean gives false for a null AnonymousReporting, so such
                    // divisions also force the flag off.
                    incidentDBO.AnonymouslyReported = false;
                }

                // A null description is stored as an empty string.
                incidentDBO.IncidentDescription = incident.IncidentDescription ?? String.Empty;
                incidentDBO.IncidentStatusId = orderedStatuses
                    .Where(status => status.Position == 1)
                    .Select(status => status.Id)
                    .FirstOrDefault();

                // When an assignee is given, the assignment time is stamped in UTC and their
                // display name is copied onto the incident.
                if (incidentDBO.AssignedToID != null)
                {
                    incidentDBO.AssignedOn = DateTime.UtcNow;
                    var assignTo = new UsersRepo(_connectionString).GetUserById(Convert.ToInt32(incident.AssignedToID));
                    incidentDBO.AssignedToName = assignTo.DisplayName;
                }

                // The incident and its checklist rows are written on the transaction's connection,
                // so a failure before the commit rolls back both.
                incidentDBO.Id = new IncidentsRepo(_conn).CreateIncident(incidentDBO);

                // Each checklist row takes the new incident's Id before the bulk insert, so
                // CreateIncident must run first.
                if (incident.CheckListData != null)
                {
                    foreach (var item in incident.CheckListData)
                    {
                        item.IncidentId = incidentDBO.Id;
                    }
                    var divisionsRepo = new DivisionsRepo(_conn);
                    divisionsRepo.CreateCheckListResponse(incident.CheckListData);
                    incidentDBO.CheckListData = incident.CheckListData;
                }

                // Success is set only after the commit, so a failed commit falls to the catch and
                // returns Error.
                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Data = new { Incident = incidentDBO };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateIncidentTeams");
                // The caller receives only a generic message, while the full exception is logged
                // under the method name.
                transaction?.Rollback();
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }
    }
}
