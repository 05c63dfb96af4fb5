/*
 * Exposes HTTP endpoints for an organisation's skills: the skill catalogue, skill levels, a skill
 * matrix with its export and bulk edit, an audit-type matrix, and each user's skills and history.
 * Every action follows the same path: attributes check the caller's token, their "Skills" module
 * permission and their access to the `orgId` in the route. The action then creates a new
 * `SkillsBLL` from the connection string and `CurrentUserDetails`, and returns its `BaseResponse`
 * unchanged. No state is kept between requests, and no action needs another to be called first.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
/// <summary>
/// Inherits `CurrentUserDetails` from `BaseController` and passes it to every `SkillsBLL` it
/// creates. Every action in the class uses the same attribute pattern. Reads check `Read = 2`,
/// creation checks `Create = 2`, and both updates and deletes check `Update = 2`.
/// </summary>
public class SkillsController : BaseController
{
// ===================== Catalogue =====================

[HttpGet]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills")]
public async Task<Models.BaseResponse> GetSkills(int orgId, [FromUri] string searchText = null, [FromUri] List<int> siteIds = null)
{
// `searchText` and `siteIds` come from the query string and are passed on as null when they are
// missing. Web API binds repeated keys into the list, so `?siteIds=3&siteIds=7` gives `[3, 7]`.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.GetSkillsAsync(orgId, searchText, siteIds);
}

/// <summary>
/// Uses POST for a read so that the paging filter can travel in the request body. That is why the
/// permission check is `Read` and not `Create`. The `/All` suffix keeps it apart from the
/// `CreateSkill` POST on `Organisations/{orgId}/Skills`.
/// </summary>
[HttpPost]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/All")]
public async Task<Models.BaseResponse> GetSkillsPage(int orgId, [FromBody] SkillFilterParamDto filter)
{
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.GetSkillsPageAsync(orgId, filter);
}

/// <summary>
/// The literal `Categories` segment cannot match `{skillId:int}`, so this route does not collide
/// with `GetSkillById`.
/// </summary>
[HttpGet]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/Categories")]
public async Task<Models.BaseResponse> GetSkillCategories(int orgId)
{
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.GetSkillCategoriesAsync(orgId);
}

/// <summary>
/// `request` has no binding attribute, so Web API takes this complex type from the body by default.
/// The same applies to every other DTO or list parameter in the class.
/// </summary>
[HttpPost]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Create = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills")]
public async Task<Models.BaseResponse> CreateSkill(int orgId, SkillRequestDto request)
{
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.CreateSkillAsync(orgId, request);
}

/// <summary>
/// The `:int` constraint lets this route take only numeric ids. A request for `Skills/Levels` or
/// `Skills/Categories` goes to its own literal route, not here.
/// </summary>
[HttpGet]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/{skillId:int}")]
public async Task<Models.BaseResponse> GetSkillById(int orgId, int skillId)
{
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.GetSkillByIdAsync(orgId, skillId);
}

/// <summary>
/// Both the skill id and the organisation id are passed to the business layer. That lets it check
/// the skill against the organisation whose access was already checked.
/// </summary>
[HttpPut]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Update = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/{skillId:int}")]
public async Task<Models.BaseResponse> UpdateSkill(int orgId, int skillId, SkillRequestDto request)
{
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.UpdateSkillAsync(orgId, skillId, request);
}

/// <summary>
/// Deleting a skill needs the `Update` permission, not a separate delete permission. Changing that
/// attribute changes who can remove skills.
/// </summary>
[HttpDelete]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Update = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/{skillId:int}")]
public async Task<Models.BaseResponse> DeleteSkill(int orgId, int skillId)
{
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.DeleteSkillAsync(orgId, skillId);
}

// ===================== Levels =====================

[HttpGet]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/Levels")]
public async Task<Models.BaseResponse> GetSkillLevels(int orgId)
{
// Levels use the same prefix as skills. A GET on `Skills/Levels` reaches this action because
// `Levels` fails the `{skillId:int}` constraint on `GetSkillById`.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.GetLevelsAsync(orgId);
}

[HttpPost]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Create = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/Levels")]
public async Task<Models.BaseResponse> CreateSkillLevel(int orgId, SkillLevelRequestDto request)
{
// Creates a level for the organisation from the body DTO. The new level's position in the order is
// decided inside `SkillsBLL`, not here.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.CreateLevelAsync(orgId, request);
}

/// <summary>
/// `UpdateSkillLevel` is also a PUT, under `Skills/Levels/{levelId:int}`. Its int constraint stops
/// `Order` from being read as a level id, so a PUT on `Skills/Levels/Order` always reaches this
/// action.
/// </summary>
[HttpPut]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Update = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/Levels/Order")]
public async Task<Models.BaseResponse> ReorderSkillLevels(int orgId, ReorderSkillLevelsRequestDto request)
{
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.ReorderLevelsAsync(orgId, request);
}

[HttpPut]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Update = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/Levels/{levelId:int}")]
public async Task<Models.BaseResponse> UpdateSkillLevel(int orgId, int levelId, SkillLevelRequestDto request)
{
// The level id comes from the route and the new values from the body.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.UpdateLevelAsync(orgId, levelId, request);
}

/// <summary>
/// Like skill deletion, deleting a level checks `Update = 2`.
/// </summary>
[HttpDelete]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Update = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/Levels/{levelId:int}")]
public async Task<Models.BaseResponse> DeleteSkillLevel(int orgId, int levelId)
{
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.DeleteLevelAsync(orgId, levelId);
}

// ===================== Matrix =====================

[HttpPost]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/Matrix")]
public async Task<Models.BaseResponse> GetSkillMatrix(int orgId, SkillMatrixFilterDto filter)
{
// POST carries the matrix filter in the body. The route is the same as `UpdateSkillMatrix`, and
// only the HTTP verb decides which action runs.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.GetMatrixAsync(orgId, filter);
}

[HttpPost]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/Matrix/Export")]
public async Task<Models.BaseResponse> ExportSkillMatrix(int orgId, SkillMatrixFilterDto filter)
{
// Takes the same filter DTO as `GetSkillMatrix`, so a filter the client has built can be sent to
// either action. The export result is returned inside the usual `BaseResponse` wrapper, not as a
// raw file stream.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.ExportMatrixAsync(orgId, filter);
}

[HttpPut]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Update = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/Matrix")]
public async Task<Models.BaseResponse> UpdateSkillMatrix(int orgId, List<SkillMatrixUpdateItemDto> changes)
{
// `changes` is a list of individual matrix edits sent in one request. Whether they are applied
// together or one by one is up to `UpdateMatrixAsync`.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.UpdateMatrixAsync(orgId, changes);
}

[HttpGet]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Skills/AuditTypeMatrix")]
public async Task<Models.BaseResponse> GetAuditTypeMatrix(int orgId)
{
// Takes only the organisation id, with no filter, unlike the skill matrix endpoints.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.GetAuditTypeMatrixAsync(orgId);
}

// ===================== Users =====================

[HttpGet]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Users/{userId:int}/Skills")]
public async Task<Models.BaseResponse> GetUserSkills(int orgId, int userId)
{
// These user routes sit under `Organisations/{orgId}/Users`, not under `Skills`. The checks are
// still tied to the Skills module and to access to the route `orgId`. Nothing at this level checks
// that `userId` belongs to that organisation; that is left to the business layer.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.GetUserSkillsAsync(orgId, userId);
}

[HttpPut]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Update = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Users/{userId:int}/Skills")]
public async Task<Models.BaseResponse> UpdateUserSkills(int orgId, int userId, List<UserSkillUpdateItemDto> skills)
{
// Replaces or adjusts the user's skills with the list sent in the body, using the `Update`
// permission.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.UpdateUserSkillsAsync(orgId, userId, skills);
}

[HttpGet]
[Authorise(Models.AuthType.TOKEN_VALIDATION, true)]
[MimetoAuthorise(ModuleName = "Skills", Read = 2)]
[UserOrganisationAccess(ModuleName = Models.ModuleNameEnum.Skills, RequestPropertyName = "orgId", PropertyLocation = Models.PropertyLocationEnum.Route)]
[Route("Organisations/{orgId}/Users/{userId:int}/Skills/History")]
public async Task<Models.BaseResponse> GetUserSkillHistory(int orgId, int userId)
{
// The literal `History` segment comes after `{userId:int}`, so it does not clash with
// `GetUserSkills`. That route ends at `Skills` and is matched only when no further segment
// follows.
SkillsBLL skillsBll = new SkillsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
return await skillsBll.GetUserSkillHistoryAsync(orgId, userId);
}
}
}
