/*
 * Exposes three chatbot endpoints scoped to the organisation in the route: ask a query, read the
 * caller's chat history and generate a presentation. Each action reads the connection string,
 * builds a fresh BrirovelBLL from it and CurrentUserDetails, awaits one call on it and wraps the
 * result in Ok. Nothing is shared between requests or between actions.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class BrirovelChatbotController : BaseController
    {
        #region REGION 1 : POST API methods

        /// <summary>
        /// All three actions carry the same three filter attributes. UserOrganisationAccess is told
        /// to read "orgId" from the route, so the route token and the parameter name must both stay
        /// orgId for that check to find its value.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/BrirovelChatbot/Query")]
        [Authorise(AuthType.TOKEN_VALIDATION,isThisAnonymousRequestBlockNecessary:true)]
        [MimetoAuthorise(ModuleName = "Brirovel Chatbot", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BrirovelChatbot, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<IHttpActionResult> AskBrirovelAssistant(int orgId, [FromBody] BrirovelQueryRequestDTO request)
        {
            var connectionString = AppConfig.Conn("CONNECTION_STRING");
            var chatbotHelper = new BrirovelBLL(connectionString, CurrentUserDetails);
            // The BLL receives orgId and the request body together. The request is bound from the
            // JSON body and is null when the body is empty or does not deserialize.
            var response = await chatbotHelper.GetChatbotResponseAsync(orgId,request);
            return Ok(response);
        }

        #endregion

        #region REGION 2 : GET API methods

        [HttpGet]
        [Route("Organisations/{orgId}/BrirovelChatbot/ChatHistory")]
        [Authorise(AuthType.TOKEN_VALIDATION, isThisAnonymousRequestBlockNecessary: true)]
        [MimetoAuthorise(ModuleName = "Brirovel Chatbot", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BrirovelChatbot, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<IHttpActionResult> GetUserChatHistory(int orgId)
        {
            var connectionString = AppConfig.Conn("CONNECTION_STRING");
            var chatbotHelper = new BrirovelBLL(connectionString, CurrentUserDetails);
            // Only orgId is passed here. Which user's history comes back rests on the
            // CurrentUserDetails given to the BLL constructor on the line above.
            var response = await chatbotHelper.GetUserChatHistory(orgId);
            return Ok(response);
        }

        #endregion

        #region REGION 3 : Generate Presentaion

        [HttpPost]
        [Route("Organisations/{orgId}/BrirovelChatbot/Presentation")]
        [Authorise(AuthType.TOKEN_VALIDATION, isThisAnonymousRequestBlockNecessary: true)]
        [MimetoAuthorise(ModuleName = "Brirovel Chatbot", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BrirovelChatbot, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<IHttpActionResult> GeneratePresentation(int orgId,[FromBody] BrirovelPresentationRequestDTO request)
        {
            var connectionString = AppConfig.Conn("CONNECTION_STRING");
            var brirovelBll = new BrirovelBLL(connectionString, CurrentUserDetails);
            var response = await brirovelBll.GeneratePresentationForUser(orgId,request);
            return Ok(response);
        }

        #endregion
    }

}
