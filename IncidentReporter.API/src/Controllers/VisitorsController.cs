/*
 * Exposes the visitor-management HTTP endpoints, grouped under organisation routes and OTP routes.
 * Each action builds a fresh VisitorsBLL from the configured connection string and the caller's
 * details. It then returns whatever BaseResponse that layer produces. Nothing is kept between
 * requests, and route and body values are passed through unchanged, so lookups and checks rest
 * with VisitorsBLL and the filter attributes stacked on each action.
 */
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Every action repeats the same construction step, so any change to how VisitorsBLL is built
    /// has to be made in each method.
    /// </summary>
    public class VisitorsController: BaseController
    {
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/VisitorVisitTypes")]
        public async Task<BaseResponse> GetVisitorVisitTypes(int orgId)
        {
            // Building a new VisitorsBLL per call means no business-layer state carries over
            // between requests.
            var visitorBLL = new VisitorsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await visitorBLL.GetVisitorVisitTypes(orgId);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/VisitorStatuses")]
        public async Task<BaseResponse> GetVisitorRequestStatuses(int orgId)
        {
            var visitorBLL = new VisitorsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await visitorBLL.GetVisitorRequestStatuses(orgId);
        }

        /// <summary>
        /// Of the visitor actions, only this one adds UserOrganisationAccess, pointing it at the
        /// orgId request value alongside the module permission check with Create = 2.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Visitor Management", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Query)]
        [Route("Organisations/{orgId}/Visit")]
        public async Task<BaseResponse> InsertVisit(int orgId, VisitorsVisitingRecordDBO visitorVisit)
        {
            var visitorBLL = new VisitorsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await visitorBLL.InsertVisit(orgId, visitorVisit);
        }


        /// <summary>
        /// These OTP routes carry no orgId and lack the organisation access attribute, so the DTO
        /// in the body is all that identifies the visitor.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Visitor Management", Create = 2)]
        [Route("VisitorOtp/Send")]
        public BaseResponse SendOtpToVisitor(VisitorOtpDTO visitorOtp)
        {
            var visitorsBLL = new VisitorsBLL(AppConfig.Conn("CONNECTION_STRING"),CurrentUserDetails);
            return visitorsBLL.SendOtpToVisitor(visitorOtp);
        }

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Visitor Management", Create = 2)]
        [Route("VisitorOtp/Verify")]
        public BaseResponse VeirfyVisitorOtp(VisitoOtpVerificationDTO visitorOtp)
        {
            var visitorsBLL = new VisitorsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return visitorsBLL.VerifyVisitorOtp(visitorOtp);
        }

        /// <summary>
        /// Only orgId and visitId are bound from the route, and the action takes no body parameter,
        /// so the photo content is not passed in as an argument.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Visitor Management", Create = 2)]
        [Route("Organisations/{orgId}/Visit/{visitId}/UploadPhoto")]
        public async Task<BaseResponse> UploadVisitorPhoto(int orgId, int visitId)
        {
            var visitorsBLL = new VisitorsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await visitorsBLL.UploadVisitorPhoto(orgId, visitId);
        }

        /// <summary>
        /// FromUri makes Web API fill VisitFilterDTO from query-string values, since this is a GET
        /// and its filter cannot come from a body.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Visitor Management", Read = 2)]
        [Route("Organisations/{orgId}/ViewAllVisits")]
        public async Task<BaseResponse> ViewAllVisits(int orgId,[FromUri] VisitFilterDTO visitFilter)
        {
            var visitorBLL = new VisitorsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await visitorBLL.ViewAllVisits(orgId,visitFilter);
        }

        /// <summary>
        /// Listing visitors is a POST with the filter in the body, unlike ViewAllVisits, which
        /// reads its filter from the query string; both require Read = 2 rather than Create.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Visitor Management", Read = 2)]
        [Route("Organisations/{orgId}/Visitors")]
        public async Task<BaseResponse> GetAllVisitors(int orgId, VisitorsFilterDTO filter)
        {
            var visitorsBLL = new VisitorsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await visitorsBLL.GetAllVisitorsAsync(orgId,filter);
        }

        /// <summary>
        /// Only orgId is bound here, nothing else from the request reaches MarkVisitorAttendance,
        /// and the call runs synchronously.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Visitor Management", Create = 2)]
        [Route("Organisations/{orgId}/VisitorAttendance")]
        public BaseResponse MarkVisitorAttendance(int orgId)
        {
            var visitorsBLL = new VisitorsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return visitorsBLL.MarkVisitorAttendance(orgId);
        }
    }
}
