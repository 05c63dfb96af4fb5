/*
 * Manages an organisation's integrations and their key/value settings: it creates one with its
 * settings, lists those of the caller's owned organisations, and replaces an integration's
 * settings. Each public method returns a BaseResponse that starts as Fail. It ends as Success, or
 * as Error with a generic message once the exception is logged. The writing methods open the
 * shared connection and run their repository calls inside one transaction that commits only at the
 * end, and their finally block closes the connection. The owning organisation, and for updates the
 * integration id, come from the current user's request details rather than the payload.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.API.BLL
{
    public class IntegrationsBLL : BaseBLL
    {
        IntegrationsRepo _repo;
        RequestParams _currentUserDetails;
        MySqlConnection _conn;
        string _connectionString;
        NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public IntegrationsBLL(string connectionString, RequestParams currentUserDetails)
        {
            // One connection per instance; the transactional methods open it, so an instance
            // serves a single call that opens it. The repository shares it, so its writes take
            // part in those methods' transaction.
            _conn = new MySqlConnection(connectionString);
            _repo = new IntegrationsRepo(_conn);
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
        }

        /// <summary>
        /// Rejects a second integration of the same type. The lookup by ResourceId and type string
        /// runs before any write, so on a match it returns Fail with ResourceAlreadyExists and the
        /// uncommitted transaction is only disposed. Otherwise the new row's id is stored on the
        /// object before the settings are inserted under it, and the returned integration carries
        /// that id.
        /// </summary>
        public BaseResponse CreateIntegration(IntegrationsDBO integration)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction tran = null;
            try
            {
                _conn.Open();
                tran = _conn.BeginTransaction();

                var existingIntegration = _repo.CheckIntegrationsExits(_currentUserDetails.ResourceId, integration.IntegrationType.ToString());
                if (existingIntegration != null)
                {
                    response.ErrorCode = ErrorCode.ResourceAlreadyExists;
                    return response;
                }

                // The organisation is always the caller's OrgId, whatever the request carried.
                integration.OrganisationId = _currentUserDetails.OrgId;
                integration.Id = _repo.CreateIntegration(integration);
                _repo.CreateIntegrationSettings(integration.IntegrationSettings, integration.Id);

                tran.Commit();

                response.Data = new BaseResponseData()
                {
                    Integration = integration
                };
                response.Status = ResponseStatus.Success;
                return response;

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateIntegration");
            }
            finally
            {
                if (tran != null) tran.Dispose();
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Fetches all settings of the owned organisations in one call and attaches them in memory
        /// by IntegrationId. Example: integrations 4 and 7 with setting rows for 4, 4 and 7 give
        /// integration 4 two settings and 7 one; an integration without rows gets an empty list.
        /// Settings are not queried when no integrations are found.
        /// </summary>
        public BaseResponse Get()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var integrations = _repo.GetIntegrations(_currentUserDetails.OwnedOrgs);
                if (integrations.Count > 0)
                {
                    var settings = _repo.GetIntegrationSettings(_currentUserDetails.OwnedOrgs);

                    for (int i = 0; i < integrations.Count; i++)
                    {
                        integrations[i].IntegrationSettings = settings.Where(x => x.IntegrationId == integrations[i].Id).ToList();
                    }
                }
                response.Data = new BaseResponseData()
                {
                    Integrations = integrations
                };
                response.Status = ResponseStatus.Success;
                return response;

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "Get");
            }
            return response;
        }

        /// <summary>
        /// Makes the stored settings match the request: entries with an Id are updated, entries
        /// without one are inserted, and stored settings whose Id the request lacks are deleted.
        /// Example: stored ids 1, 2, 3 and a request with ids 1 and 3 plus one new entry deletes 2,
        /// updates 1 and 3 and inserts one. An empty list deletes every stored setting.
        /// </summary>
        public BaseResponse UpdateIntegrationSettings(IntegrationsDBO settings)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            List<int?> settingsIdsFromRequest = new List<int?>();
            List<IntegrationSettingsDBO> settingsListToCreate = new List<IntegrationSettingsDBO>();
            List<IntegrationSettingsDBO> settingToUpdateList = new List<IntegrationSettingsDBO>();
            MySqlTransaction tran = null;
            try
            {
                _conn.Open();
                // Validation runs before the transaction begins; on failure the response stays
                // Fail with the message in Data, and finally still closes the connection.
                if (!ValidateIntegrationSettings(settings.IntegrationSettings, response))
                {
                    return response;
                }

                tran = _conn.BeginTransaction();
                // ResourceId is written onto the payload before it goes to
                // UpdateIntegrationStatus, so any Id sent in the body is overwritten.
                int integrationId = _currentUserDetails.ResourceId;
                settings.Id = integrationId;
                // Read before any change, so the deletion step compares against the settings as
                // they were before this request.
                var existingSettings = _repo.GetIntegrationDetailsBasedOnId(integrationId);
                _repo.UpdateIntegrationStatus(settings);

                for (int i = 0; i < settings.IntegrationSettings.Count; i++)
                {
                    if (settings.IntegrationSettings[i].Id != null)
                    {
                        settingsIdsFromRequest.Add(settings.IntegrationSettings[i].Id);
                        settingToUpdateList.Add(new IntegrationSettingsDBO()
                        {
                            KeyName = settings.IntegrationSettings[i].KeyName,
                            KeyValue = settings.IntegrationSettings[i].KeyValue,
                            Id = settings.IntegrationSettings[i].Id,
                            IntegrationId = integrationId
                        });
                    }
                    else
                    {
                        settingsListToCreate.Add(new IntegrationSettingsDBO()
                        {
                            KeyName = settings.IntegrationSettings[i].KeyName,
                            KeyValue = settings.IntegrationSettings[i].KeyValue,
                            IntegrationId = integrationId
                        });
                    }
                }

                if (existingSettings.Count > 0)
                {
                    List<int?> idSettingsId = existingSettings.Where(x => !settingsIdsFromRequest.Contains(x.Id)).
                                                Select(x => x.Id).ToList();
                    // The delete call is skipped when every stored id is still present in the
                    // request.
                    if (idSettingsId.Count() > 0)
                    {
                        _repo.DeleteIntegrationSettings(idSettingsId);
                    }
                }

                _repo.UpdateIntegrationSettingsList(settingToUpdateList);
                _repo.CreateIntegrationSettings(settingsListToCreate, integrationId);

                tran.Commit();
                response.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateIntegrationSettings");
            }
            finally
            {
                if (tran != null) tran.Dispose();
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Checks entries in order and stops at the first one with a blank KeyName or KeyValue,
        /// testing KeyName first, and puts the message in Data. Status is left alone, so the
        /// caller's Fail stands. A null or empty list passes.
        /// </summary>
        private bool ValidateIntegrationSettings(List<IntegrationSettingsDBO> settings, BaseResponse response)
        {
            if (settings == null || settings.Count == 0)
            {
                return true;
            }
            for (int i = 0; i < settings.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(settings[i].KeyName))
                {
                    response.Data = new { message = "KeyName is required." };
                    return false;
                }
                if (string.IsNullOrWhiteSpace(settings[i].KeyValue))
                {
                    response.Data = new { message = "KeyValue is required." };
                    return false;
                }

            }
            return true;
        }
    }
}
