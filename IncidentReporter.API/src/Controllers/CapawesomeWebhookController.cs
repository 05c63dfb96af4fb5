using IncidentReporter.API.BLL;
using IncidentReporter.API.Models;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Receives build-service webhook events; this action carries no Authorise or organisation
    /// attributes, so any caller can reach it.
    /// </summary>
    public class CapawesomeWebhookController : BaseController
    {
        public CapawesomeWebhookController()
        {
        }

        /// <summary>
        /// Receives Capawesome Appflow webhook events.
        /// The signature is read from the x-signature header.
        /// Public endpoint — no auth required.
        /// </summary>
        [HttpPost]
        [Route("capawesome-webhook")]
        public async Task<BaseResponse> ReceiveWebhook()
        {
            // The body is read as raw text before any parsing so the exact bytes of the payload
            // can be checked against the signature.
            var rawPayload = await Request.Content.ReadAsStringAsync();
            string signature = null;

            // A missing header leaves signature null, and that null is still passed on to
            // ProcessWebhook.
            if (Request.Headers.Contains("x-signature"))
            {
                // Only the first value is used when the header is repeated.
                signature = Request.Headers.GetValues("x-signature").FirstOrDefault();
            }

            var bll = new CapawesomeWebhookBll();
            return bll.ProcessWebhook(rawPayload, signature);
        }
    }
}
