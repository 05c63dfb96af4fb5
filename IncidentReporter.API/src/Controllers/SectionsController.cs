/*
 * Routes section create, update, filtered listing, lookup and delete for an organisation to
 * SectionsBLL. Each action builds a new SectionsBLL from the connection string and
 * CurrentUserDetails and returns its BaseResponse unchanged. Every action carries the token check,
 * the "Sections" module permission and an organisation-access check on the route orgId. Only
 * UpdateSection changes the request before delegating: it folds the route id into the DTO, because
 * the BLL update call takes no separate section id.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class SectionsController : BaseController
    {
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Sections", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Sections, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Section")]
        public async Task<BaseResponse> CreateSection(CreateSectionRequestDto request, int orgId)
        {
            var sectionsBll = new SectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await sectionsBll.CreateSectionAsync(request, orgId);
        }

        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Sections", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Sections, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Section/{sectionId}")]
        public async Task<BaseResponse> UpdateSection(UpdateSectionRequestDto request, int orgId, int sectionId)
        {
            // The route value overwrites any SectionId in the body, so a PUT to Section/7 updates
            // section 7 whatever the body says. A body must be sent, because a null request makes
            // this assignment throw before the BLL is reached.
            request.SectionId = sectionId;
            var sectionsBll = new SectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await sectionsBll.UpdateSectionAsync(request, orgId);
        }

        /// <summary>
        /// The POST with the literal All segment carries SectionFilterDto in the body, while GET
        /// and DELETE on Section/{sectionId} take only route values.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Sections", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Sections, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Section/All")]
        public async Task<BaseResponse> GetAllSections(int orgId, SectionFilterDto filter)
        {
            var sectionsBll = new SectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await sectionsBll.GetAllSectionsAsync(orgId, filter);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Sections", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Sections, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Section/{sectionId}")]
        public async Task<BaseResponse> GetSectionById(int orgId, int sectionId)
        {
            var sectionsBll = new SectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await sectionsBll.GetSectionByIdAsync(orgId, sectionId);
        }

        /// <summary>
        /// As with project deletion, this is gated by the Update permission value rather than a
        /// separate delete setting.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Sections", Update = 2)]
        [Route("Organisations/{orgId}/Section/{sectionId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Sections, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteSectionById(int orgId, int sectionId)
        {
            var sectionsBll = new SectionsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await sectionsBll.DeleteSectionByIdAsync(orgId, sectionId);
        }

    }
}
