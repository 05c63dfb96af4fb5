/*
 * Serves an organisation's Last Minute Risk Assessment records over HTTP: create, update, read
 * one, list and export by filter, export a single assessment with an optional section, and delete.
 * Every action constructs a new LastMinuteRiskAssessmentBll from the stored connection string and
 * the caller's CurrentUserDetails and forwards the route and body values unchanged. It returns the
 * BLL's BaseResponse as is, so validation and data access happen in the BLL. The permission
 * attribute uses the spaced string "Last Minute Risk Assessment" while the organisation check uses
 * ModuleNameEnum.LastMinuteRiskAssessment, and the two are written separately on each action.
 */
using IncidentReporter.API.BLL;
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.API.Controllers
{
/// <summary>
/// Every action repeats the same three checks: token validation, a module permission level from
/// MimetoAuthorise, and access to the organisation named by the orgId route value. A new action needs
/// all three, or it skips one of them.
/// </summary>
public class LastMinuteRiskAssessmentController : BaseController
{
    /// <summary>
    /// Filled in the constructor and only passed on to each BLL instance.
    /// </summary>
    private readonly string _connectionString;

    public LastMinuteRiskAssessmentController()
    {
        // Read under the key CONNECTION_STRING each time a controller instance is created.
        _connectionString = AppConfig.Conn("CONNECTION_STRING");
    }

    /// <summary>
    /// Creating needs the Create permission level; the body is handed to the BLL without any check
    /// here.
    /// </summary>
    [HttpPost]
    [Authorise(AuthType.TOKEN_VALIDATION, false)]
    [Route("Organisations/{orgId}/LastMinuteRiskAssessment")]
    [MimetoAuthorise(ModuleName = "Last Minute Risk Assessment", Create = 2)]
    [UserOrganisationAccess(ModuleName = ModuleNameEnum.LastMinuteRiskAssessment, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
    public async Task<BaseResponse> CreateLastMinuteRiskAssessmentAsync(int orgId, [FromBody] CreateLastMinuteRiskAssessmentRequestDto request)
    {
        var bll = new LastMinuteRiskAssessmentBll(_connectionString, this.CurrentUserDetails);
        return await bll.CreateLastMinuteRiskAssessmentAsync(orgId, request);
    }

    /// <summary>
    /// Update is gated by the Create permission level, the same as the create action, not by
    /// Update.
    /// </summary>
    [HttpPut]
    [Authorise(AuthType.TOKEN_VALIDATION, false)]
    [Route("Organisations/{orgId}/LastMinuteRiskAssessment/{lastMinuteRiskAssessmentId}")]
    [MimetoAuthorise(ModuleName = "Last Minute Risk Assessment", Create = 2)]
    [UserOrganisationAccess(ModuleName = ModuleNameEnum.LastMinuteRiskAssessment, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
    public async Task<BaseResponse> UpdateLastMinuteRiskAssessmentAsync(int orgId, int lastMinuteRiskAssessmentId, [FromBody] UpdateLastMinuteRiskAssessmentRequestDto request)
    {
        var bll = new LastMinuteRiskAssessmentBll(_connectionString, this.CurrentUserDetails);
        return await bll.UpdateLastMinuteRiskAssessmentAsync(orgId, lastMinuteRiskAssessmentId, request);
    }

    /// <summary>
    /// The organisation check is configured on orgId alone; the assessment id is only passed on to
    /// the BLL.
    /// </summary>
    [HttpGet]
    [Authorise(AuthType.TOKEN_VALIDATION, false)]
    [Route("Organisations/{orgId}/LastMinuteRiskAssessment/{lastMinuteRiskAssessmentId}")]
    [MimetoAuthorise(ModuleName = "Last Minute Risk Assessment", Read = 2)]
    [UserOrganisationAccess(ModuleName = ModuleNameEnum.LastMinuteRiskAssessment, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
    public async Task<BaseResponse> GetLastMinuteRiskAssessmentDetailsById(int orgId, int lastMinuteRiskAssessmentId)
    {
        var bll = new LastMinuteRiskAssessmentBll(_connectionString, this.CurrentUserDetails);
        return await bll.GetLastMinuteRiskAssessmentDetailsByIdAsync(orgId, lastMinuteRiskAssessmentId);
    }

    /// <summary>
    /// Listing uses POST so the filter DTO can be sent in the body; a missing body reaches the BLL
    /// as a null filter.
    /// </summary>
    [HttpPost]
    [Authorise(AuthType.TOKEN_VALIDATION, false)]
    [Route("Organisations/{orgId}/LastMinuteRiskAssessment/All")]
    [MimetoAuthorise(ModuleName = "Last Minute Risk Assessment", Read = 2)]
    [UserOrganisationAccess(ModuleName = ModuleNameEnum.LastMinuteRiskAssessment, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
    public async Task<BaseResponse> GetAllLastMinuteRiskAssessments(int orgId, [FromBody] LastMinuteRiskAssessmentFilterParamDto filter)
    {
        var bll = new LastMinuteRiskAssessmentBll(_connectionString, this.CurrentUserDetails);
        return await bll.GetAllLastMinuteRiskAssessments(orgId, filter);
    }

    /// <summary>
    /// Takes the same filter type as GetAllLastMinuteRiskAssessments, so one body can drive both
    /// listing and exporting.
    /// </summary>
    [HttpPost]
    [Authorise(AuthType.TOKEN_VALIDATION, false)]
    [Route("Organisations/{orgId}/LastMinuteRiskAssessment/Export")]
    [MimetoAuthorise(ModuleName = "Last Minute Risk Assessment", Read = 2)]
    [UserOrganisationAccess(ModuleName = ModuleNameEnum.LastMinuteRiskAssessment, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
    public async Task<BaseResponse> ExportLastMinuteRiskAssessmentsAsync(int orgId, [FromBody] LastMinuteRiskAssessmentFilterParamDto filter)
    {
        var bll = new LastMinuteRiskAssessmentBll(_connectionString, this.CurrentUserDetails);
        return await bll.ExportLastMinuteRiskAssessmentsAsync(orgId, filter);
    }

    /// <summary>
    /// This single-assessment export is a GET on the assessment route plus /Export. sectionId is
    /// not in the route template, so it binds from the query string and stays null when omitted;
    /// that null is passed through to the BLL unchanged.
    /// </summary>
    [HttpGet]
    [Authorise(AuthType.TOKEN_VALIDATION, false)]
    [Route("Organisations/{orgId}/LastMinuteRiskAssessment/{lastMinuteRiskAssessmentId}/Export")]
    [MimetoAuthorise(ModuleName = "Last Minute Risk Assessment", Read = 2)]
    [UserOrganisationAccess(ModuleName = ModuleNameEnum.LastMinuteRiskAssessment, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
    public async Task<BaseResponse> ExportLastMinuteRiskAssessmentPDFAsync(int orgId, int lastMinuteRiskAssessmentId, int? sectionId = null)
    {
        var bll = new LastMinuteRiskAssessmentBll(_connectionString, this.CurrentUserDetails);
        return await bll.ExportLastMinuteRiskAssessmentPDFAsync(orgId, lastMinuteRiskAssessmentId, sectionId);
    }

    /// <summary>
    /// Deleting is gated by the Update permission level, while the create and update actions above
    /// use Create.
    /// </summary>
    [HttpDelete]
    [Authorise(AuthType.TOKEN_VALIDATION, false)]
    [Route("Organisations/{orgId}/LastMinuteRiskAssessment/{lastMinuteRiskAssessmentId}")]
    [MimetoAuthorise(ModuleName = "Last Minute Risk Assessment", Update = 2)]
    [UserOrganisationAccess(ModuleName = ModuleNameEnum.LastMinuteRiskAssessment, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
    public async Task<BaseResponse> DeleteLastMinuteRiskAssessmentAsync(int orgId, int lastMinuteRiskAssessmentId)
    {
        var bll = new LastMinuteRiskAssessmentBll(_connectionString, this.CurrentUserDetails);
        return await bll.DeleteLastMinuteRiskAssessmentAsync(orgId, lastMinuteRiskAssessmentId);
    }
}
}
