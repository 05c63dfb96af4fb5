/*
 * Forwards image-description requests for an organisation to OblaLioApiHelper, reading the
 * submitted form from the current request.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Web;
using System.Web.Http;
using System.Threading.Tasks;
using System.Net.Http;
using QRCoder;
using System.Drawing.Imaging;

namespace IncidentReporter.API.Controllers
{
    public class OblaLioController : BaseController
    {
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/OblaLio/DescribeImage")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.None, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [AttachmentModuleAccess]
        public async Task<BaseResponse> DescribeImage(int orgId)
        {
            OblaLioApiHelper oblaLioHelper = new OblaLioApiHelper(CurrentUserDetails);

            // HttpContext.Current is read as an argument before the await, while the request
            // context is still current. The form is parsed before the helper call starts.
            return await oblaLioHelper.DescribeImagesAsync(orgId, OblaLioFormReader.Read(HttpContext.Current));
        }
    }
}
