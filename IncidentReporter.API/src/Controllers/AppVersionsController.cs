/*
 * Exposes app-version records over HTTP by passing every request straight to one AppVersionsBLL,
 * which does all filtering, inserting and updating and returns the BaseResponse sent back. The
 * controller keeps no other state; its only setup is building that BLL from the configured
 * connection string.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class AppVersionsController : BaseController
    {        
        private AppVersionsBLL _appVersionsBll;

        /// <summary>
        /// Web API creates a new controller for each request, so this BLL lives for one request
        /// only and is never shared between calls.
        /// </summary>
        public AppVersionsController()
        {
            string cs = AppConfig.Conn("CONNECTION_STRING");

            _appVersionsBll = new AppVersionsBLL(cs);
        }

        [HttpGet]
        [Route("AppVersions")]
        public BaseResponse Get([FromUri] AppVersionsFilter filter)
        {
            return _appVersionsBll.Get(filter);
        }

        [HttpGet]
        [Route("AppVersions/All")]
        public BaseResponse GetAllVersions([FromUri] FilterAppVersion filterAppVersion)
        {

            return _appVersionsBll.GetAllVersions(filterAppVersion);
        }

        [HttpPost]
        [Route("AppVersions")]
        public BaseResponse AddVersion(AppVersionDBO newRecord)
        {

            return _appVersionsBll.AddVersion(newRecord);
        }

        [HttpPut]
        [Route("AppVersions/{id}")]
        public BaseResponse UpdateVersion(int id, AppVersionDBO updatedRecord)
        {
            return _appVersionsBll.UpdateVersion(id, updatedRecord);
        }
    }
}
