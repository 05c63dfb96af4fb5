/*
 * Declares a controller derived from BaseController with no routes, fields or actions; unlike
 * InvestigationsController, it reads no connection string.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using System.Web;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.DAL.Models;
using Microsoft.Reporting.WebForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Net.Http;

namespace IncidentReporter.API.Controllers
{
    public class LotoController : BaseController
    {
        /// <summary>
        /// Parameterless and empty, so the controller needs no arguments to build.
        /// </summary>
        public LotoController()
        {

        }
    }
}
