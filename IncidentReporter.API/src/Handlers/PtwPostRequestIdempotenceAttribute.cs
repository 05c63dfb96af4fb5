/*
 * Drops repeated permit-to-work POSTs. The body is read again and turned into a key built from
 * site, company, job types and caller. A key already seen within the last 15 seconds gets 200 with
 * an in-progress message instead of reaching the action. Other methods pass straight through.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using IncidentReporter.API.Controllers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;

namespace IncidentReporter.API.Handlers
{
	public class PtwPostRequestIdempotenceAttribute : ActionFilterAttribute
	{
		public override async Task OnActionExecutingAsync(HttpActionContext actionContext, System.Threading.CancellationToken cancellationToken)
		{
			if (actionContext.Request.Method.Method == "POST")
			{
				string requestBody = await GetRequestBody(actionContext);
				// Needs CurrentUserDetails to have been set already by an earlier filter such as
				// Authorise.
				int currentUserId = ((BaseController)actionContext.ControllerContext.Controller).CurrentUserDetails.CurentUserId;
				var ptwRequest = JsonConvert.DeserializeObject<CreatePermitToWorkDBO>(requestBody);
				if (!String.IsNullOrEmpty(requestBody))
				{

					// For SiteId 3, CompanyId 8, JobTypeIds [1, 4] and user 22, the key is
					// "3_8_1_4_22".
					string requestKey = GenerateCacheKey(ptwRequest, currentUserId);

					ObjectCache cache = WebApiApplication.AppCache;

					object resultCached = cache.Get(requestKey);
					if (resultCached != null)
					{
						actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.OK, new
						{
							Result = "PTW creation is in progress",
							RequestKey = requestKey
						});
						return;
					}

					// The expiry is absolute: the first request stores its key, and repeats do not
					// extend the window; the entry only marks the request and never holds its
					// result.
					cache.Set(requestKey, requestKey, new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(15.0) });
				}
			}
			await base.OnActionExecutingAsync(actionContext, cancellationToken);
		}
		private async Task<string> GetRequestBody(HttpActionContext actionContext)
		{
			// No content gives null, and the empty check in the caller then skips deduplication.
			if (actionContext.Request.Content == null)
			{
				return null;
			}
			using (Stream stream = await actionContext.Request.Content.ReadAsStreamAsync())
			{
				// Rewinds because the body stream may already have been read during model binding.
				stream.Position = 0L;
				using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
				{
					return await reader.ReadToEndAsync();
				}
			}
		}

		private string GenerateCacheKey(CreatePermitToWorkDBO ptwRequest, int currentUserId)
		{
			string jobTypeIds = string.Join("_", ptwRequest.JobTypeIds);
			return $"{ptwRequest.SiteId}_{ptwRequest.CompanyId}_{jobTypeIds}_{currentUserId}";
		}
	}
}
