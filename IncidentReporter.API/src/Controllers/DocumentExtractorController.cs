/*
 * Exposes template upload and template listing for an organisation's document extractor. Each
 * action builds a new DocumentExtractorHelper from the configured connection string and the
 * current user, awaits it, and wraps the result in a 200 OK.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;

namespace IncidentReporter.API.Controllers
{
    public class DocumentExtractorController : BaseController
    {

        /// <summary>
        /// Both actions require the TOKEN_VALIDATION check. The response body is whatever the
        /// helper returns, serialized by Web API.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/DocumentExtractor/Templates/Upload")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        public async Task<IHttpActionResult> UploadTemplate(int orgId)
        {
            var documentHelper = new DocumentExtractorHelper(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            var response =  await documentHelper.UploadTemplateAsync();
            return Ok(response);

        }

        [HttpGet]
        [Route("Organisations/{orgId}/DocumentExtractor/Templates/List")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        public async Task<IHttpActionResult> GetTemplateList(int orgId)
        {
            var documentHelper = new DocumentExtractorHelper(AppConfig.Conn("CONNECTION_STRING"), this.CurrentUserDetails);
            var response = await documentHelper.GetTemplateListAsync();
            return Ok(response);

        }
    }
}
