/*
 * Stops an action whose bound model failed validation and returns 400 with a JSON BaseResponse
 * instead. Each model-state key that has errors becomes one ErrorResponse. Each of its error
 * messages is used as an error code, and the readable text for that code comes from
 * ErrorValues.GetMessage.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using Newtonsoft.Json;

namespace IncidentReporter.API.Handlers
{
    public class ModelValidationHandler: ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // Valid models fall through with no effect, and the action runs.
            if (!actionContext.ModelState.IsValid)
            {
                BaseResponse response = new BaseResponse (ResponseStatus.Error)
                {
                    Errors = actionContext.ModelState.Where(modelError => modelError.Value.Errors.Any()).Select(
                        modelError => new ErrorResponse
                        {
                            Key = modelError.Key,
                            ErrorCodes = modelError.Value.Errors.Select(errorValue => new Error
                            {
                                ErrorCode = errorValue.ErrorMessage,
                                ErrorMessage = ErrorValues.GetMessage(errorValue.ErrorMessage)
                            }).ToList()
                        }).ToList()
                };

                var httpResponse = new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(response)),
                    ReasonPhrase = "Model Validation Failed"
                };

                // StringContent defaults to text/plain, so the content type is replaced with
                // application/json.
                if (httpResponse.Content != null)
                    httpResponse.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                // Setting Response short-circuits the pipeline, so the action is not executed.
                actionContext.Response = httpResponse;

                base.OnActionExecuting(actionContext);
            }
        }
    }
}
