/*
 * Validates a suggestion submitted for an organisation, stores it, then publishes a notification
 * event to NSQ. CreateSuggestionAsync trims the inputs, requires a name, phone number and
 * suggestion text, and confirms the organisation exists before inserting. The id returned by the
 * insert is used in both the event and the response. Every exception inside the method is logged
 * and turned into an Error response rather than being thrown to the caller.
 */
using System;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Suggestions;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.BLL
{
    public class SuggestionsBLL : BaseBLL
    {
        private readonly string _connectionString;
        /// <summary>
        /// Built once per instance from the same connection string. OrganisationRepo, by contrast,
        /// is created on each call.
        /// </summary>
        private readonly SuggestionsRepo _suggestionsRepo;

        public SuggestionsBLL(string connectionString)
        {
            _connectionString = connectionString;
            _suggestionsRepo = new SuggestionsRepo(connectionString);
        }

        public async Task<BaseResponse> CreateSuggestionAsync(int orgId, CreateSuggestionRequestDto request)
        {
            // The response starts as Fail, so each early return reports failure with only a
            // message set.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // Non-positive ids are rejected before any database query, with the same message
                // used when the organisation is not found.
                if (orgId <= 0)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Null fields become empty strings and surrounding whitespace is removed, so a
                // name of "   " fails the required check below.
                var name = (request.Name ?? string.Empty).Trim();
                var phoneNumber = (request.PhoneNumber ?? string.Empty).Trim();
                var department = (request.Department ?? string.Empty).Trim();
                var site = (request.Site ?? string.Empty).Trim();
                var suggestionText = (request.Suggestion ?? string.Empty).Trim();

                // Department and site are optional and are not checked here.
                if (string.IsNullOrWhiteSpace(name) ||
                    string.IsNullOrWhiteSpace(phoneNumber) ||
                    string.IsNullOrWhiteSpace(suggestionText))
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // Validate organisation exists
                var organisation = await new OrganisationRepo(_connectionString)
                                           .GetOrgById(orgId)
                                           .ConfigureAwait(false);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // This one timestamp fills CreatedOn, ModifiedOn and SubmittedOn, so all three
                // match exactly.
                var currentTimestamp = DateTime.UtcNow;

                // Blank department or site values are stored as null rather than as empty strings.
                var suggestion = new SuggestionDbo
                {
                    OrganisationId = orgId,
                    Name = name,
                    PhoneNumber = phoneNumber,
                    Department = string.IsNullOrWhiteSpace(department) ? null : department,
                    Site = string.IsNullOrWhiteSpace(site) ? null : site,
                    Suggestion = suggestionText,
                    CreatedOn = currentTimestamp,
                    ModifiedOn = currentTimestamp,
                    Status = RecordStatus.Active
                };

                // The result is taken as the new suggestion's id. Zero or less is treated as a
                // failed insert.
                var inserted = await _suggestionsRepo.InsertSuggestionAsync(suggestion).ConfigureAwait(false);

                if (inserted <= 0)
                {
                    response.Message = "Failed to save suggestion.";
                    return response;
                }              

                // ── NSQ Notification ──
                var notificationEvent = new Event(API.Models.Events.SUGGESTION_REQUEST.ToString());
                notificationEvent.Add("SuggestionId", inserted);
                notificationEvent.Add("OrganisationId", orgId);
                notificationEvent.Add("OrganisationName", organisation.OrganisationName);
                notificationEvent.Add("Name", suggestion.Name);
                notificationEvent.Add("PhoneNumber", suggestion.PhoneNumber);
                // Null optional values are sent to NSQ as empty strings, so the event always
                // carries these keys.
                notificationEvent.Add("Department", suggestion.Department ?? string.Empty);
                notificationEvent.Add("Site", suggestion.Site ?? string.Empty);
                notificationEvent.Add("Suggestion", suggestion.Suggestion);
                // This uses a 12-hour clock with AM/PM, so 14:05 is shown as "02:05 PM". The value
                // is UTC, but no zone is shown.
                notificationEvent.Add("SubmittedOn", currentTimestamp.ToString("dd-MMM-yyyy hh:mm tt"));

                LogInfo("Pushing Suggestion Request Notification object to NSQ");
                LogInfo("NotificationObject: {@Object}", notificationEvent);
                // The topic name comes from the NOTIFICATIONS_TOPIC_NAME app setting. If this call
                // throws, the catch below returns Error even though the suggestion is already
                // saved.
                NsqHelper.AddToNSQ(notificationEvent, System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);


                response.Status = ResponseStatus.Success;
                response.Message = "Suggestion submitted successfully.";
                response.Data = new
                {
                    SuggestionId = inserted,
                    OrganisationId = orgId
                };
            }
            catch (Exception ex)
            {
                LogError(ex);
                // Error marks an unexpected exception, which separates it from the Fail status
                // used for validation and insert failures.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
    }
}
