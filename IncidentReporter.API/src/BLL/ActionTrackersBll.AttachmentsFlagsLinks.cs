/*
 * Supporting steps for action tracker updates: deleting the attachments listed for removal from
 * both disk and repository, reading a boolean page flag from an organisation's preferences JSON,
 * building a portal link to one action tracker, and reading a string setting from JSON with a
 * fallback. The attachment step and the flag lookup catch their own exceptions, returning an Error
 * response or false instead of throwing.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;

namespace IncidentReporter.API.BLL
{
    public partial class ActionTrackersBll : BaseBLL
    {
        /// <summary>
        /// Method to handle deleting action trackers attachments.
        /// </summary>
        private async Task<BaseResponse> ProcessAttachmentsAsync(UpdateActionTrackersRequestDto actionTracker,
            int actionTrackerId)
        {
            // Only the catch block changes this from Success, so any deletions done before an
            // exception stay done even though Error is returned.
            var response = new BaseResponse(ResponseStatus.Success);

            try
            {

                // A null or empty list means there is nothing to delete, and the result is
                // Success.
                if (actionTracker.DeleteAttachmentsIds != null && actionTracker.DeleteAttachmentsIds.Any())
                {

                    foreach (var attachmentId in actionTracker.DeleteAttachmentsIds)
                    {
                        var Doc = await _actionTrackersRepo.GetActionTrackerAttachmentById(attachmentId);
                        // Attachments that are not found or have a blank Path are skipped, so
                        // neither their file nor their record is removed.
                        if (Doc != null && !string.IsNullOrWhiteSpace(Doc.Path))
                        {
                            // The stored Path is taken as relative to the application root, and
                            // "~" is prefixed before mapping it to a physical path.
                            var fullPath = HostingEnvironment.MapPath(Path.Combine("~", Doc.Path));

                            if (File.Exists(fullPath))
                            {
                                AttachmentsHelper.DeleteAttachment(fullPath);
                            }

                            // The record is deleted even when its file is already gone from disk.
                            _actionTrackersRepo.DeleteAttachments(attachmentId, actionTrackerId,
                                IncidentReporter.DAL.Models.EntityType.ActionTrackers);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }


        /// <summary>
        /// It return organisation's Preference Flag based on flag Key.
        /// </summary>
        private bool GetActionTrackerPageFlag(int orgId, string flagKey)
        {
            try
            {
                var repo = new OrganisationRepo(_conn);
                // This blocks on the asynchronous preferences call.
                var pref = repo.GetOrganisationPreferences(orgId).GetAwaiter().GetResult();
                if (pref == null || string.IsNullOrWhiteSpace(pref.PageFlags))
                {
                    return false;
                }
                var pageFlagsList = JsonConvert
                    .DeserializeObject<List<Dictionary<string, object>>>(pref.PageFlags);
                // PageFlags holds an array of objects, and the first object that contains the key
                // wins. For example, with [{"x":true},{"x":false}] and key "x", the result is
                // true.
                var pageFlags = pageFlagsList?
                    .FirstOrDefault(p => p.ContainsKey(flagKey));
                if (pageFlags == null)
                {
                    return false;
                }
                var value = pageFlags[flagKey];
                // Convert.ToBoolean accepts a JSON true or the string "true". Values it cannot
                // convert throw, which ends in the catch.
                return value != null && Convert.ToBoolean(value);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GenerateAlertLink(int orgId, int alertId)
        {
            string baseUrl = PortalLinkHelper.PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);

            // Unlike the flag lookup, missing configuration throws here.
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new Exception("TELMEVO_PORTAL_BASE_URL is not configured.");

            // With orgId 5 and alertId 12, this gives {base}/Organisations/5/Action-Trackers/12.
            return $"{baseUrl}/Organisations/{orgId}/Action-Trackers/{alertId}";
        }

        private static string GetValueFromAdditionalSettings(
    string additionalSettingsJson,
    string key)
        {
            if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
            {
                var json = JObject.Parse(additionalSettingsJson);
                var token = json?[key];
                // A missing key or a non-string value falls through to the default. Invalid JSON
                // throws from Parse and is not caught here.
                if (token != null && token.Type == JTokenType.String)
                    return token.ToString();
            }
            return "TELMEVO Team";
        }
    }
    }
