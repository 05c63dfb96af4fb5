/*
 * Serves module version data and the list of module APIs by building a VersionsBLL for each
 * request from the CONNECTION_STRING setting and the caller's details, then returning its
 * BaseResponse as is.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class VersionsController : BaseController
    {
        public VersionsController() { }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Modules/Version/All")]
        public async Task<BaseResponse> GetAllModuleVersions([FromUri] string AppVersion)
        {
            VersionsBLL versionsBll = new VersionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await versionsBll.GetAllModuleVersions(AppVersion);
        }
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Modules/APIs")]
        public async Task<BaseResponse> GetAllModuleApis()
        {
            VersionsBLL versionsBll = new VersionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await versionsBll.GetAllModuleApis();
        }
    }
}
