/*
 * Exposes a POST endpoint that creates a suggestion for the organisation in the route, handing the
 * route id and request body to the business layer and returning its response.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Suggestions;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    ///     Controller for Suggestions
    /// </summary>
    public class SuggestionsController : BaseController
    {
        /// <summary>
        /// Set once in the constructor and handed to each business-layer object this controller
        /// creates.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Constrcutor
        /// </summary>
        public SuggestionsController()
        {
            // Looked up under the CONNECTION_STRING key and only stored here until a request needs
            // it.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }


        /// <summary>
        /// Creates a Suggestion.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Suggestions")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.None, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateSuggestion(int orgId, [FromBody] CreateSuggestionRequestDto request)
        {
            // A new business-layer object is built per call, so this controller keeps no state
            // between requests.
            SuggestionsBLL bll = new SuggestionsBLL(_connectionString);

            // The business layer's response is returned unchanged to the caller.
            return await bll.CreateSuggestionAsync(orgId, request);
        }
    }
}
