/*
 * Logs every unhandled Web API action exception through the named ExceptionLogger and leaves the
 * error response itself to the framework.
 */
using System.Web.Http.Filters;
using NLog;

namespace IncidentReporter.API.Filters
{
    public class GlobalExceptionFilter : ExceptionFilterAttribute
    {
        private static readonly Logger exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public override void OnException(HttpActionExecutedContext context)
        {
            exceptionLogger.Error(context.Exception, "Unhandled Exception in Web API");
        }
    }
}
