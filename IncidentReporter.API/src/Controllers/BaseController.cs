/*
 * Base Web API controller carrying the current caller's details for derived controllers.
 */
using IncidentReporter.API.Models;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class BaseController : ApiController
    {
        public RequestParams CurrentUserDetails { get; set; }

        public BaseController()
        {
        }
    }
}
