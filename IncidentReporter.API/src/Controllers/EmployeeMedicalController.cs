/*
 * Declares a controller derived from BaseController that adds no routes, fields or actions of its
 * own.
 */
using IncidentReporter.API.Models;
using IncidentReporter.API.Handlers;
using System.Net.Http;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Controllers
{
    public class EmployeeMedicalController : BaseController
    {
        /// <summary>
        /// Parameterless and empty, so construction sets no state here.
        /// </summary>
        public EmployeeMedicalController()
        {
            
        }

       
    }
}
