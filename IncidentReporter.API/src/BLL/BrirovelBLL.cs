/*
 * Relays a user's chat questions to an external assistant service over HTTP and stores each
 * question and answer in the user's chat history. It also asks the same service for an
 * organisation's period presentation and writes the returned file to disk. Both paths go through
 * one POST helper that reads the base URL from configuration and throws on a non-2xx answer. The
 * chat methods catch everything and return an error response, while the presentation method lets
 * failures reach its caller.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The Brirovel assistant: a user's questions go to the assistant service (BRIROVEL_API_BASE_URL) with the
    /// user's recent questions and answers, and are kept in the user's chat history; a presentation of an
    /// organisation's period is made by the service and saved under BRIROVEL_PRESENTATIONS_FOLDER.
    /// </summary>
    public class BrirovelBLL : BaseBLL
    {
        /// <summary>
        /// Number of history rows returned when the user views their chat.
        /// </summary>
        private const int ChatHistoryLimit = 50;
        /// <summary>
        /// Number of recent exchanges sent with each question as conversation context.
        /// </summary>
        private const int ChatContextLimit = 10;

        private readonly string _connectionString;
        private readonly RequestParams _currentUserDetails;

        public BrirovelBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Returns Fail for an empty query and Error for any exception, including an unreachable
        /// service or a non-JSON reply. On success, Data holds the saved chat row with its new id.
        /// </summary>
        public async Task<BaseResponse> GetChatbotResponseAsync(int orgId, BrirovelQueryRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            if (string.IsNullOrWhiteSpace(request?.Query))
            {
                response.Message = "Query is required.";
                return response;
            }

            try
            {
                var repo = new BrirovelRepo(_connectionString);
                int userId = _currentUserDetails.CurentUserId;
                // The latest questions go along, oldest first, so the assistant can follow the conversation.
                var history = (await repo.GetUserChatHistoryAsync(orgId, userId, ChatContextLimit).ConfigureAwait(false))
                    .OrderBy(x => x.CreatedOn).ThenBy(x => x.Id)
                    .Select(x => new { query = x.Query, response = x.Response });

                // The trimmed query is sent and stored, so surrounding whitespace never reaches
                // the service or the history.
                var answer = await PostAsync("chat", new { organisationId = orgId, userId, query = request.Query.Trim(), history }).ConfigureAwait(false);
                // The answer is read from the "response" field of the JSON reply; a missing or
                // blank field is treated as no answer and nothing is saved.
                string reply = JObject.Parse(await answer.Content.ReadAsStringAsync().ConfigureAwait(false))["response"]?.ToString();
                if (string.IsNullOrWhiteSpace(reply))
                {
                    response.Message = "The assistant gave no answer. Please try again.";
                    return response;
                }

                var chat = new BrirovelChatHistoryDbo
                {
                    OrganisationId = orgId,
                    UserId = userId,
                    Query = request.Query.Trim(),
                    Response = reply,
                    CreatedOn = DateTime.UtcNow
                };
                // The row is stored only after a usable reply, so failed questions never enter the
                // history.
                chat.Id = await repo.InsertChatHistoryAsync(chat).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = chat;
            }
            catch (Exception ex)
            {
                LogError(ex, request, nameof(GetChatbotResponseAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        public async Task<BaseResponse> GetUserChatHistory(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Returns up to ChatHistoryLimit rows in the order the repository gives them.
                response.Data = await new BrirovelRepo(_connectionString)
                    .GetUserChatHistoryAsync(orgId, _currentUserDetails.CurentUserId, ChatHistoryLimit).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetUserChatHistory));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Has the assistant make the presentation of the organisation's period (of one user's records when the
        /// request names a user) and returns the full path of the saved file. Failures are thrown to the caller.
        /// </summary>
        public async Task<string> GeneratePresentationForUser(int orgId, BrirovelPresentationRequestDTO request)
        {
            // A one-day period with equal start and end dates is allowed.
            if (request == null || request.ToDate < request.FromDate)
                throw new ArgumentException("A presentation needs a period whose end is not before its start.");

            var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null)
                throw new ArgumentException("No organisation found for id " + orgId);

            var answer = await PostAsync("presentation", new
            {
                organisationId = orgId,
                organisationName = organisation.OrganisationName,
                userId = request.UserId,
                requestedBy = _currentUserDetails?.CurentUserId,
                fromDate = request.FromDate.ToString("yyyy-MM-dd"),
                toDate = request.ToDate.ToString("yyyy-MM-dd")
            }).ConfigureAwait(false);

            // The file type comes from the reply's content type: any media type containing
            // "presentationml" is saved as .pptx and exactly application/pdf as .pdf. Anything
            // else, JSON included, is thrown.
            string mediaType = answer.Content.Headers.ContentType?.MediaType ?? string.Empty;
            string extension = mediaType.Contains("presentationml") ? ".pptx" : mediaType == "application/pdf" ? ".pdf" : null;
            if (extension == null)
                throw new InvalidOperationException("The assistant answered no presentation (" + mediaType + ").");

            string folder = AppConfig.Get("BRIROVEL_PRESENTATIONS_FOLDER") ?? "Presentations";
            // A relative folder is placed under the application's base directory. An absolute
            // configured path wins, because Path.Combine ignores the first part then.
            folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            Directory.CreateDirectory(folder);
            // Example: org 4, user 12 and a .pptx reply give Presentation_4_12_<from yyyyMMdd>_<to
            // yyyyMMdd>.pptx. The same request again overwrites that file.
            string filePath = Path.Combine(folder, "Presentation_" + orgId + (request.UserId.HasValue ? "_" + request.UserId : string.Empty)
                + "_" + request.FromDate.ToString("yyyyMMdd") + "_" + request.ToDate.ToString("yyyyMMdd") + extension);
            File.WriteAllBytes(filePath, await answer.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
            return filePath;
        }

        /// <summary>POSTs the JSON body to the assistant's route; an answer other than 2xx is thrown.</summary>
        private static async Task<HttpResponseMessage> PostAsync(string route, object body)
        {
            string baseUrl = AppConfig.Get("BRIROVEL_API_BASE_URL");
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException("BRIROVEL_API_BASE_URL is not set.");

            // Each call uses its own client with a two-minute timeout, which presentation
            // generation may need.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            {
                var answer = await client.PostAsync(baseUrl.TrimEnd('/') + "/" + route,
                    new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).ConfigureAwait(false);
                if (!answer.IsSuccessStatusCode)
                    throw new HttpRequestException("The assistant answered " + (int)answer.StatusCode + " on " + route);
                // The body is buffered before the client is disposed, so callers can still read
                // the content after this method returns.
                await answer.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                return answer;
            }
        }
    }
}
