using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Twilio.Security;

namespace IncidentReporter.API.Controllers
{
    public class WhatsAppController : BaseController
    {
        WhatsAppBll _whatsAppBll;
        string _connectionString = string.Empty;

        public WhatsAppController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
            _whatsAppBll = new WhatsAppBll(_connectionString, CurrentUserDetails);
        }
        /// <summary>
        /// This endpoint will be called when there's a Ptw conset request has to be sent to Vendor or Employee.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("api/whatsapp/send-consent")]
        public BaseResponse SendConsentMessage(PtwConsentMessage message)
        {
            return _whatsAppBll.CreateConversation(message);
        }
        /// <summary>
        /// This endpoint will be called by the messaging platform to inform particlular vendor has responded.
        /// </summary>
        [HttpPost]
        [Route("api/whatsapp/receive-message")]
        public async Task<BaseResponse> ReceiveMessage()
        {
            var formData = await Request.Content.ReadAsFormDataAsync();
            // Twilio signs what it posts with the account's auth token (X-Twilio-Signature over the URL and the form).
            string signature = Request.Headers.Contains("X-Twilio-Signature") ? Request.Headers.GetValues("X-Twilio-Signature").FirstOrDefault() : null;
            if (string.IsNullOrEmpty(signature) || !new RequestValidator(AppConfig.Get("TWILIO_AUTH_TOKEN")).Validate(Request.RequestUri.AbsoluteUri, formData, signature))
                return new BaseResponse(ResponseStatus.Error) { Message = "Unauthorized: Invalid Signature" };
            return _whatsAppBll.HandleIncomingMessage(formData);
        }
    }
}
