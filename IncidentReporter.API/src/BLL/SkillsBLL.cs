/*
 * Business logic for an organisation's skills, skill levels, the user-by-skill matrix with its
 * export, and the Skills checks found in audit checklists. Public methods start a BaseResponse as
 * Fail, run checks that return early with a 400, 403, 404 or 409 message, call SkillsRepo, and
 * turn caught exceptions into a logged Error response. The current user's id is passed to most
 * repository calls. Skills get their site ids in a separate batched step after each read. The grid
 * and the export share column loading and user paging, and deleting a skill or level first scans
 * audit configurations for Skills checks that reference it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each instance is bound to one connection string and one caller. The repository and the
    /// caller details are fixed at construction and shared by every method.
    /// </summary>
    public class SkillsBLL : BaseBLL
    {
        /// <summary>
        /// Caps the raw number of matrix changes per save. It is checked before repeats for the
        /// same user and skill are collapsed, so 5001 entries are refused even if they would
        /// collapse to fewer.
        /// </summary>
        private const int MaxMatrixChanges = 5000;
        private const int MaxNameLength = 200;
        private const int MaxLevelNameLength = 100;
        /// <summary>
        /// Limit used in ValidateChangesAsync; the error text there spells out the same number.
        /// </summary>
        private const int MaxNoteLength = 500;
        /// <summary>
        /// Serves both as the page size the export walks with and as the upper bound on the grid's
        /// page size. A grid request for 500 rows per page is therefore reported back as 200.
        /// </summary>
        private const int MatrixExportPageSize = 200;

        /// <summary>
        /// Accepts a '#' followed by exactly three or six hex digits of either case: '#abc' and
        /// '#DC2626' match, while 'dc2626' and '#abcd' do not.
        /// </summary>
        private static readonly Regex HexColorPattern =
            new Regex("^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$", RegexOptions.Compiled);

        /// <summary>
        /// Kept so that other repositories (organisation time zone, module lookup) and the export
        /// request can be created on the same connection.
        /// </summary>
        private readonly string _connectionString;
        private readonly SkillsRepo _repo;
        /// <summary>
        /// Its CurentUserId goes to most repository calls and is recorded as CreatedBy or
        /// ModifiedBy on writes.
        /// </summary>
        private readonly RequestParams _currentUserDetails;

        /// <summary>
        /// Creates a single SkillsRepo on the given connection string, and every method shares it.
        /// </summary>
        public SkillsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _repo = new SkillsRepo(connectionString);
            _currentUserDetails = currentUserDetails;
        }

        #region Skills

        /// <summary>
        /// Returns the skills visible to the current security group, optionally searched and
        /// optionally restricted to skills that cover every requested site.
        /// </summary>
        public async Task<BaseResponse> GetSkillsAsync(int orgId, string searchText, List<int> siteIds = null)
        {
            // The response only becomes Success once Data is set; the catch switches it to Error
            // instead.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Search text goes to the repository, but the site argument is null here, because
                // site coverage is tested in memory below.
                List<SkillDbo> skills =
                    await _repo.GetVisibleSkillsAsync(orgId, _currentUserDetails.CurentUserId, searchText, null);
                // Site ids must be attached before filtering, because the Covers test reads each
                // skill's SiteIds.
                await AttachSiteIdsAsync(orgId, skills);

                // A null or empty site list means no site filtering at all. Otherwise only skills
                // for which SkillSiteHelper.Covers returns true for their attached sites and the
                // requested ids are kept.
                if (siteIds != null && siteIds.Count > 0)
                {
                    skills = skills.Where(s => SkillSiteHelper.Covers(s.SiteIds, siteIds)).ToList();
                }

                response.Data = new { skills };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Returns one page of skills visible to the current security group, with a site filter.
        /// When the request carries no paging the whole list is returned together with its total
        /// count, so the caller is untouched.
        /// </summary>
        public async Task<BaseResponse> GetSkillsPageAsync(int orgId, SkillFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null filter becomes a default one, so nothing below checks for null. A
                // supplied filter object is changed in place.
                SkillFilterParamDto queryFilter = filter ?? new SkillFilterParamDto();

                // Paging is normalised only when a positive limit is sent; otherwise the filter
                // goes to the repository as is. Example: PageNumber null, 0 or -3 becomes 1, and a
                // limit above the configured maximum is cut by ClampPageLimit.
                if (queryFilter.PageLimit > 0)
                {
                    queryFilter.PageNumber = Math.Max(queryFilter.PageNumber ?? 1, 1);
                    queryFilter.PageLimit = SkillListQueryHelper.ClampPageLimit(queryFilter.PageLimit.Value, GetMaxPageLimit());
                }

                // The organisation's offset string travels with the filter for the repository's
                // date filters.
                SkillListResponseDto page =
                    await _repo.GetVisibleSkillsPageAsync(orgId, _currentUserDetails.CurentUserId, queryFilter, GetOrganisationOffset(orgId));
                // Site ids are attached only to the skills on the returned page.
                await AttachSiteIdsAsync(orgId, page.Skills);

                // totalRecords lets the caller build paging even though only one page of skills is
                // returned.
                response.Data = new
                {
                    skills = page.Skills,
                    totalRecords = page.TotalRecords
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Returns the categories in use by the current security group's skills, each appearing
        /// once; uncategorised skills are reported as a flag rather than an empty category.
        /// </summary>
        public async Task<BaseResponse> GetSkillCategoriesAsync(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The repository reports uncategorised skills as an empty string in this list.
                List<string> categories = await _repo.GetVisibleSkillCategoriesAsync(orgId, _currentUserDetails.CurentUserId);

                // Example: ["", "Medical", "Safety"] becomes Categories [Medical, Safety] with
                // HasUncategorised true.
                response.Data = new SkillCategoriesResponseDto
                {
                    Categories = categories.Where(c => c != string.Empty).ToList(),
                    HasUncategorised = categories.Contains(string.Empty)
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Returns one skill visible to the current security group.
        /// </summary>
        public async Task<BaseResponse> GetSkillByIdAsync(int orgId, int skillId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null result covers both a missing skill and one this caller cannot see, so
                // both give 404.
                SkillDbo skill = await GetVisibleSkillAsync(orgId, skillId);

                if (skill == null)
                {
                    return NotFound(response, "Skill not found.");
                }

                response.Data = new { skill };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Creates a skill and returns it with its attached sites.
        /// </summary>
        public async Task<BaseResponse> CreateSkillAsync(int orgId, SkillRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Cheap input checks run first, then the name clash, then site access. Nothing is
                // written unless all three pass.
                string validationMessage = ValidateSkillRequest(request);
                if (validationMessage != null)
                {
                    return BadRequest(response, validationMessage);
                }

                // The trimmed name is both checked and stored. Passing 0 as the excluded id means
                // no existing skill is exempt from the duplicate check.
                string name = request.Name.Trim();
                if (await _repo.IsSkillNameDuplicateAsync(orgId, name, 0))
                {
                    return Conflict(response, "A skill with this name already exists.");
                }

                // Site ids are normalised by SkillSiteHelper once, so the access check and the
                // insert see the same list.
                List<int> siteIds = SkillSiteHelper.Normalise(request.SiteIds);
                if (!await AreSitesAccessibleAsync(orgId, siteIds))
                {
                    return Forbidden(response, "One or more sites are not available to you in this organisation.");
                }

                SkillDbo skill = new SkillDbo
                {
                    OrganisationId = orgId,
                    Name = name,
                    ShortCode = NullIfBlank(request.ShortCode),
                    Category = NullIfBlank(request.Category),
                    Description = NullIfBlank(request.Description),
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = (int)RecordStatus.Active
                };

                // The new id is written back so the skill can be read again below.
                skill.Id = await _repo.InsertSkillAsync(skill, siteIds);

                // Reads the skill back through the same lookup used for GET, with site ids
                // attached, so the response shows what was stored rather than echoing the request.
                response.Data = new { skill = await GetVisibleSkillAsync(orgId, skill.Id) };
                response.Message = "Skill created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Updates a skill and returns it with its attached sites.
        /// </summary>
        public async Task<BaseResponse> UpdateSkillAsync(int orgId, int skillId, SkillRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                string validationMessage = ValidateSkillRequest(request);
                if (validationMessage != null)
                {
                    return BadRequest(response, validationMessage);
                }

                // The existing skill is loaded with its current site ids, which are reused when
                // the request leaves SiteIds out.
                SkillDbo skill = await GetVisibleSkillAsync(orgId, skillId);
                if (skill == null)
                {
                    return NotFound(response, "Skill not found.");
                }

                string name = request.Name.Trim();
                // Passing skillId exempts the skill itself, so saving a skill under its own name
                // is not a clash.
                if (await _repo.IsSkillNameDuplicateAsync(orgId, name, skillId))
                {
                    return Conflict(response, "A skill with this name already exists.");
                }

                // Null SiteIds keeps the stored links. Any non-null list, including an empty one,
                // replaces them after normalising.
                List<int> siteIds = request.SiteIds == null
                    ? skill.SiteIds
                    : SkillSiteHelper.Normalise(request.SiteIds);

                // Access is checked only for a newly sent list. A skill can therefore still be
                // edited with its sites left out, whatever those stored sites are.
                if (request.SiteIds != null && !await AreSitesAccessibleAsync(orgId, siteIds))
                {
                    return Forbidden(response, "One or more sites are not available to you in this organisation.");
                }

                // Every text field is overwritten, so a blank ShortCode, Category or Description
                // in the request clears the stored value.
                skill.Name = name;
                skill.ShortCode = NullIfBlank(request.ShortCode);
                skill.Category = NullIfBlank(request.Category);
                skill.Description = NullIfBlank(request.Description);
                skill.ModifiedBy = _currentUserDetails.CurentUserId;

                await _repo.UpdateSkillAsync(skill, siteIds);

                response.Data = new { skill = await GetVisibleSkillAsync(orgId, skillId) };
                response.Message = "Skill updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes a skill that nothing references any more: neither an audit category's
        /// Skills check nor a user's assignment.
        /// </summary>
        public async Task<BaseResponse> DeleteSkillAsync(int orgId, int skillId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Looked up without attaching sites, because only existence matters here.
                SkillDbo skill = await _repo.GetVisibleSkillByIdAsync(orgId, skillId, _currentUserDetails.CurentUserId);
                if (skill == null)
                {
                    return NotFound(response, "Skill not found.");
                }

                // Skills check references are tested before user assignments. A skill that has
                // both reports the check conflict.
                List<SkillRequirementDto> referencedRequirements = await GetReferencedRequirementsAsync(orgId);
                bool isReferencedByCheck = referencedRequirements.Any(r => r.SkillId == skillId);
                if (isReferencedByCheck)
                {
                    return Conflict(response, "This skill is used in an audit category's Skills check and cannot be deleted.");
                }

                // Both checks must pass before anything is written, so a refused delete leaves the
                // skill untouched.
                bool isAssignedToUsers = await _repo.IsSkillAssignedToUsersAsync(orgId, skillId);
                if (isAssignedToUsers)
                {
                    return Conflict(response, "This skill is assigned to users and cannot be deleted. Remove it from the users first.");
                }

                // The soft delete records the current user id alongside the organisation and
                // skill.
                await _repo.SoftDeleteSkillAsync(orgId, skillId, _currentUserDetails.CurentUserId);

                response.Message = "Skill deleted successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        #endregion

        #region Levels

        /// <summary>
        /// Returns the levels of the organisation, seeding the default set if the organisation
        /// has none yet.
        /// </summary>
        public async Task<BaseResponse> GetLevelsAsync(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Seeding runs before the read, so an organisation's first request returns the
                // default levels rather than an empty list.
                await _repo.EnsureDefaultLevelsAsync(orgId, _currentUserDetails.CurentUserId);
                response.Data = new { levels = await _repo.GetLevelsAsync(orgId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Creates a skill level and returns it.
        /// </summary>
        public async Task<BaseResponse> CreateLevelAsync(int orgId, SkillLevelRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Name, length, positive rank and color format are all checked before any database
                // call.
                string validationMessage = ValidateLevelRequest(request);
                if (validationMessage != null)
                {
                    return BadRequest(response, validationMessage);
                }

                string name = request.Name.Trim();
                // Name and rank must each be unique within the organisation. 0 exempts no level
                // because this one is new.
                if (await _repo.IsLevelNameDuplicateAsync(orgId, name, 0))
                {
                    return Conflict(response, "A skill level with this name already exists.");
                }

                if (await _repo.IsLevelRankDuplicateAsync(orgId, request.Rank, 0))
                {
                    return Conflict(response, "A skill level with this rank already exists.");
                }

                // Description and Color are stored trimmed, or null when blank. The color has
                // already passed the hex pattern in trimmed form.
                SkillLevelDbo level = new SkillLevelDbo
                {
                    OrganisationId = orgId,
                    Name = name,
                    Rank = request.Rank,
                    Description = NullIfBlank(request.Description),
                    Color = NullIfBlank(request.Color),
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = (int)RecordStatus.Active
                };

                // The inserted id is kept so the level can be read back by id.
                level.Id = await _repo.InsertLevelAsync(level);

                // Read back so the response carries the level as stored.
                response.Data = new { level = await _repo.GetLevelByIdAsync(orgId, level.Id) };
                response.Message = "Skill level created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Updates a skill level and returns it.
        /// </summary>
        public async Task<BaseResponse> UpdateLevelAsync(int orgId, int levelId, SkillLevelRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                string validationMessage = ValidateLevelRequest(request);
                if (validationMessage != null)
                {
                    return BadRequest(response, validationMessage);
                }

                // A level id outside this organisation is reported as not found.
                SkillLevelDbo level = await _repo.GetLevelByIdAsync(orgId, levelId);
                if (level == null)
                {
                    return NotFound(response, "Skill level not found.");
                }

                string name = request.Name.Trim();
                if (await _repo.IsLevelNameDuplicateAsync(orgId, name, levelId))
                {
                    return Conflict(response, "A skill level with this name already exists.");
                }

                // Passing levelId lets a level keep its own rank. If another level already holds
                // the requested rank, it is a conflict, so two levels cannot trade ranks through
                // this method.
                if (await _repo.IsLevelRankDuplicateAsync(orgId, request.Rank, levelId))
                {
                    return Conflict(response, "A skill level with this rank already exists.");
                }

                level.Name = name;
                level.Rank = request.Rank;
                level.Description = NullIfBlank(request.Description);
                level.Color = NullIfBlank(request.Color);
                level.ModifiedBy = _currentUserDetails.CurentUserId;

                await _repo.UpdateLevelAsync(level);

                response.Data = new { level = await _repo.GetLevelByIdAsync(orgId, levelId) };
                response.Message = "Skill level updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Deletes a skill level that nothing references, on the same rule as skills.
        /// </summary>
        public async Task<BaseResponse> DeleteLevelAsync(int orgId, int levelId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                SkillLevelDbo level = await _repo.GetLevelByIdAsync(orgId, levelId);
                if (level == null)
                {
                    return NotFound(response, "Skill level not found.");
                }

                // User assignments are checked before Skills check references, and both give the
                // same message.
                bool isAssignedToUsers = await _repo.IsLevelAssignedToUsersAsync(orgId, levelId);
                if (isAssignedToUsers)
                {
                    return Conflict(response, "This skill level is in use and cannot be deleted.");
                }

                // Both the editor and published copies of every audit configuration are scanned
                // via GetReferencedRequirementsAsync.
                List<SkillRequirementDto> referencedRequirements = await GetReferencedRequirementsAsync(orgId);
                bool isReferencedByCheck = referencedRequirements.Any(r => r.LevelId == levelId);
                if (isReferencedByCheck)
                {
                    return Conflict(response, "This skill level is in use and cannot be deleted.");
                }

                await _repo.DeleteLevelAsync(orgId, levelId);

                response.Message = "Skill level deleted successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Reorders the organisation's skill levels to match the supplied order.
        /// The order must name every existing level exactly once.
        /// </summary>
        public async Task<BaseResponse> ReorderLevelsAsync(int orgId, ReorderSkillLevelsRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                List<SkillLevelDbo> levels = await _repo.GetLevelsAsync(orgId);
                // A null request or null list is treated as an empty order.
                List<int> levelIds = request?.LevelIds ?? new List<int>();

                // Example with levels 1, 2 and 3: [3, 1, 2] passes; [3, 3, 1] fails the distinct
                // test, [1, 2] fails the count and [1, 2, 4] fails membership. For an organisation
                // with no levels, a missing or empty order passes.
                bool isComplete = levelIds.Count == levels.Count
                    && levelIds.Distinct().Count() == levelIds.Count
                    && levelIds.All(id => levels.Any(l => l.Id == id));

                if (!isComplete)
                {
                    return BadRequest(response, "The level order must list every level of the organisation exactly once.");
                }

                // The ids are handed to the repository in the order given.
                await _repo.ReorderLevelsAsync(orgId, levelIds, _currentUserDetails.CurentUserId);

                // The levels are read again so the caller receives the stored order.
                response.Data = new { levels = await _repo.GetLevelsAsync(orgId) };
                response.Message = "Skill levels reordered successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        #endregion

        #region Matrix

        /// <summary>
        /// Returns the matrix: the levels and skills as full columns plus one page of user rows
        /// with their level per skill already joined in. Viewable by any security group.
        /// </summary>
        public async Task<BaseResponse> GetMatrixAsync(int orgId, SkillMatrixFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null filter means the defaults: no site or category restriction and default
                // paging.
                filter = filter ?? new SkillMatrixFilterDto();

                SkillMatrixResponseDto matrix = await LoadMatrixColumnsAsync(orgId, filter);
                if (matrix == null)
                {
                    // An inaccessible site filter yields an empty matrix that still lists the
                    // levels, with Success status rather than an error.
                    response.Data = await EmptyMatrixAsync(orgId, filter);
                }
                else
                {
                    await LoadMatrixUsersAsync(orgId, filter, matrix);
                    response.Data = matrix;
                }

                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Fills in the levels and columns of the matrix, shared by the grid and the export - the
        /// two differ only in how many user rows they carry. Null means the filtered site is not
        /// available, which both callers turn into an empty result.
        /// </summary>
        private async Task<SkillMatrixResponseDto> LoadMatrixColumnsAsync(int orgId, SkillMatrixFilterDto filter)
        {
            // Levels are seeded before the site check, so both the full matrix and
            // EmptyMatrixAsync find levels to return.
            await _repo.EnsureDefaultLevelsAsync(orgId, _currentUserDetails.CurentUserId);

            // RestrictToAccessibleSitesAsync narrows filter.SiteIds in place. The narrowed list is
            // then used both for the skills query here and for the user query in
            // LoadMatrixUsersAsync.
            if (await RestrictToAccessibleSitesAsync(orgId, filter))
            {
                return null;
            }

            // No search text is passed; the (narrowed) site filter is handed to the repository.
            List<SkillDbo> skills =
                await _repo.GetVisibleSkillsAsync(orgId, _currentUserDetails.CurentUserId, null, filter.SiteIds);
            // Site ids are attached before the category filter, so every remaining column carries
            // its sites.
            await AttachSiteIdsAsync(orgId, skills);

            // Category matching is exact and case-sensitive. Uncategorised skills drop out
            // whenever a category filter is present.
            if (filter.SkillCategories != null && filter.SkillCategories.Count > 0)
            {
                skills = skills
                    .Where(s => s.Category != null && filter.SkillCategories.Contains(s.Category))
                    .ToList();
            }

            // Users starts empty and is filled afterwards by LoadMatrixUsersAsync.
            return new SkillMatrixResponseDto
            {
                Levels = await _repo.GetLevelsAsync(orgId),
                Skills = skills,
                Users = new List<SkillMatrixUserDto>()
            };
        }

        /// <summary>
        /// Fills in one page of user rows and the total that makes paging them possible. The grid
        /// uses this page only; the export keeps calling the repo until it has all of them.
        /// </summary>
        private async Task LoadMatrixUsersAsync(int orgId, SkillMatrixFilterDto filter, SkillMatrixResponseDto matrix)
        {
            // The repository receives the whole filter, including sites, page number and page
            // size.
            MatrixUserPage pageResult = await _repo.GetMatrixUsersAsync(orgId, _currentUserDetails.CurentUserId, filter);
            MatrixUserPage page = pageResult;

            // Each call replaces matrix.Users with the new page instead of appending to it, which
            // is why the export gathers pages into its own list.
            matrix.Users = await BuildMatrixUsersAsync(orgId, page);
            matrix.TotalCount = page.TotalCount;
            // Page number and size echo the request with defaults: 0 or less becomes page 1 and
            // size 25, and a larger size is cut to MatrixExportPageSize (500 becomes 200).
            matrix.PageNumber = filter.PageNumber <= 0 ? 1 : filter.PageNumber;
            matrix.PageSize = filter.PageSize <= 0 ? 25 : Math.Min(filter.PageSize, MatrixExportPageSize);
        }

        /// <summary>
        /// Writes the same matrix (and the same filter) the page is showing to .xlsx.
        /// </summary>
        public async Task<BaseResponse> ExportMatrixAsync(int orgId, SkillMatrixFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                filter = filter ?? new SkillMatrixFilterDto();

                // The grid pages; an export is the whole report, so walk every page.
                filter.PageNumber = 1;
                // Paging starts at page 1 with the largest page size, whatever the grid sent; the
                // site and category filters are kept.
                filter.PageSize = MatrixExportPageSize;

                // Null means the site filter left nothing visible. The response stays Fail with a
                // 'No records found.' message and no HTTP code.
                SkillMatrixResponseDto matrix = await LoadMatrixColumnsAsync(orgId, filter);
                if (matrix == null)
                {
                    response.Message = "No records found.";
                    return response;
                }

                await LoadMatrixUsersAsync(orgId, filter, matrix);
                // Copied into a separate list, because each later LoadMatrixUsersAsync call
                // replaces matrix.Users.
                List<SkillMatrixUserDto> users = new List<SkillMatrixUserDto>(matrix.Users);

                // Example: a TotalCount of 450 with pages of 200 loads pages 1, 2 and 3 (200 + 200
                // + 50) and stops at 450. An empty page ends the loop early if fewer rows come
                // back than TotalCount reported.
                while (users.Count < matrix.TotalCount)
                {
                    filter.PageNumber++;
                    await LoadMatrixUsersAsync(orgId, filter, matrix);

                    if (matrix.Users.Count == 0)
                    {
                        break;
                    }

                    users.AddRange(matrix.Users);
                }

                // A matrix with columns but no user rows is reported the same way as a
                // filtered-out site.
                if (users.Count == 0)
                {
                    response.Message = "No records found.";
                    return response;
                }

                // Maps level id to name for the cells. ToDictionary throws on a repeated level id,
                // and the catch turns that into an Error response.
                Dictionary<int, string> levelNames = matrix.Levels.ToDictionary(l => l.Id, l => l.Name);

                OrganisationRepo orgRepo = new OrganisationRepo(_connectionString);
                // The organisation's time zone gives the local date-time used in the file name and
                // passed to the exporter.
                string orgTimeZoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                DateTime orgDateTime = TimeConverter.LocalTime(DateTime.UtcNow, orgTimeZoneId);

                // Both values come from app settings; the date format shapes the timestamp in the
                // file name.
                string exportsFolder = ConfigurationManager.AppSettings["SKILLS_EXPORTS_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                string fileName = $"TELMEVO_SkillMatrix_{orgDateTime.ToString(dateFormat)}";
                // The module id is looked up by name for the exporter request.
                int mimetoModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Skills");

                // HttpContext.Current is captured before the await. After ConfigureAwait(false),
                // the continuation can run without the request context, and MapPath below still
                // needs the context.
                HttpContext httpContext = HttpContext.Current;
                // BuildRecords and ExtraPayload carry, as JSON, the same gathered user rows and
                // the same skill and level columns that the xlsx path writes.
                BaseResponse checkResponse = await JsReportListExporter.TryExportAsync(new JsReportListExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = mimetoModuleId,
                    ModuleKey = "Skills",
                    TimeZoneId = orgTimeZoneId,
                    OrgDateTime = orgDateTime,
                    ExportsFolder = exportsFolder,
                    FileName = fileName,
                    BuildRecords = _ => BuildMatrixExportRecords(users, levelNames),
                    ExtraPayload = BuildMatrixExportLookups(matrix),
                    LogError = exception => LogError(exception, null, nameof(ExportMatrixAsync))
                }).ConfigureAwait(false);

                // A non-null response from the exporter is returned as is. When it returns null,
                // the workbook is written here instead.
                if (checkResponse != null)
                {
                    return checkResponse;
                }

                // The relative path is used to map the file under the site root, is the second
                // argument of the upload, and is what the client receives.
                string relativeExportPath = Path.Combine(exportsFolder, fileName + ".xlsx");
                string exportPath = httpContext.Server.MapPath("~/" + relativeExportPath);

                ExcelHelper.WriteMultipleSheetsDataToXlsx(
                    new Dictionary<string, System.Data.DataTable>
                    {
                        { "Skill Matrix", BuildMatrixExportTable(matrix.Skills, users, levelNames) }
                    },
                    exportPath);

                // The local file is written first, then passed to AttachmentsHelper.UploadFileToS3
                // together with the relative path.
                AttachmentsHelper.UploadFileToS3(exportPath, relativeExportPath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = relativeExportPath }
                };
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Turns each user row into a JSON object whose Cells map skill id, as a string, to a level
        /// name. Example: Cells {12: 4} with levelNames {4: "Expert"} gives {"12": "Expert"}. A
        /// level id missing from levelNames gives an empty string rather than dropping the cell.
        /// </summary>
        private static JArray BuildMatrixExportRecords(List<SkillMatrixUserDto> users, Dictionary<int, string> levelNames)
        {
            JArray records = new JArray();
            foreach (SkillMatrixUserDto user in users)
            {
                JObject cells = new JObject();
                foreach (KeyValuePair<int, int> cell in user.Cells)
                {
                    levelNames.TryGetValue(cell.Value, out string levelName);
                    cells[cell.Key.ToString()] = levelName ?? string.Empty;
                }

                records.Add(new JObject
                {
                    ["UserId"] = user.UserId,
                    ["DisplayName"] = user.DisplayName ?? string.Empty,
                    ["Cells"] = cells
                });
            }

            return records;
        }

        /// <summary>
        /// Lists the matrix's skills (id, name, category) and levels (id, name, rank) as JSON, with
        /// null strings replaced by empty ones. These travel alongside the records built from the
        /// same matrix.
        /// </summary>
        private static JObject BuildMatrixExportLookups(SkillMatrixResponseDto matrix)
        {
            return new JObject
            {
                ["Skills"] = new JArray(matrix.Skills.Select(s => new JObject
                {
                    ["Id"] = s.Id,
                    ["Name"] = s.Name ?? string.Empty,
                    ["Category"] = s.Category ?? string.Empty
                })),
                ["Levels"] = new JArray(matrix.Levels.Select(l => new JObject
                {
                    ["Id"] = l.Id,
                    ["Name"] = l.Name ?? string.Empty,
                    ["Rank"] = l.Rank
                }))
            };
        }

        /// <summary>
        /// Builds one row per user, with a leading Name column and then one column per skill in the
        /// order of the skills list. A cell is filled only when the user has a level for that skill
        /// and the level id is known; otherwise it stays empty. Levels a user holds for skills
        /// outside the list are ignored.
        /// </summary>
        private static System.Data.DataTable BuildMatrixExportTable(
            List<SkillDbo> skills, List<SkillMatrixUserDto> users, Dictionary<int, string> levelNames)
        {
            System.Data.DataTable table = new System.Data.DataTable();
            table.Columns.Add("Name");

            Dictionary<int, string> columnNamesBySkillId = new Dictionary<int, string>();
            foreach (SkillDbo skill in skills)
            {
                // Two skills can share a column name; suffix repeats instead of throwing.
                string columnName = skill.Name ?? skill.Id.ToString();
                // Example: a second 'First Aid' in category 'Safety' becomes 'First Aid (Safety)'.
                // A third with the same category becomes 'First Aid (Safety) ' with a trailing
                // space, and each further repeat adds one more space. A null name falls back to
                // the skill id.
                if (table.Columns.Contains(columnName))
                {
                    columnName = $"{columnName} ({skill.Category ?? skill.Id.ToString()})";
                    while (table.Columns.Contains(columnName))
                    {
                        columnName += " ";
                    }
                }

                table.Columns.Add(columnName);
                // Stores the final, possibly suffixed, column name per skill id so that row
                // filling writes to the right column.
                columnNamesBySkillId[skill.Id] = columnName;
            }

            foreach (SkillMatrixUserDto user in users)
            {
                System.Data.DataRow row = table.NewRow();
                // The display name is written as is; a null leaves the Name cell empty.
                row["Name"] = user.DisplayName;

                foreach (SkillDbo skill in skills)
                {
                    // Both lookups must succeed: the user holds a level for this skill, and that
                    // level id is among the organisation's levels.
                    if (user.Cells.TryGetValue(skill.Id, out int levelId) && levelNames.TryGetValue(levelId, out string levelName))
                    {
                        row[columnNamesBySkillId[skill.Id]] = levelName;
                    }
                }

                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Saves skill changes. Only the group flagged as the administrator of this organisation
        /// may edit the matrix.
        /// </summary>
        public async Task<BaseResponse> UpdateMatrixAsync(int orgId, List<SkillMatrixUpdateItemDto> changes)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The admin check comes before the input checks, so a non-admin gets 403 even for
                // an empty list.
                bool callerIsAdmin = await _repo.IsOrgAdminAsync(_currentUserDetails.CurentUserId, orgId);
                if (!callerIsAdmin)
                {
                    return Forbidden(response, "Only organisation admins can edit the skill matrix.");
                }

                if (changes == null || changes.Count == 0)
                {
                    return BadRequest(response, "No skill changes were provided.");
                }

                // Counted on the raw list, before repeats are collapsed.
                if (changes.Count > MaxMatrixChanges)
                {
                    return BadRequest(response, $"At most {MaxMatrixChanges} skill changes can be saved at once.");
                }

                // A later change wins over an earlier one for the same user and skill.
                List<SkillMatrixUpdateItemDto> distinct = changes
                    .GroupBy(c => $"{c.UserId}:{c.SkillId}")
                    .Select(g => g.Last())
                    .ToList();

                // Validation runs on the collapsed list. Example of the collapse above: (user 5,
                // skill 7, level 2) followed by (5, 7, level 3) keeps only level 3, and groups
                // keep the order in which each pair first appeared.
                string invalidMessage = await ValidateChangesAsync(orgId, distinct);
                if (invalidMessage != null)
                {
                    return BadRequest(response, invalidMessage);
                }

                // The organisation's levels are passed to the repository keyed by id for use
                // during the write.
                List<SkillLevelDbo> levels = await _repo.GetLevelsAsync(orgId);
                Dictionary<int, SkillLevelDbo> levelsById = levels.ToDictionary(l => l.Id);

                // The repository's affected-row count is returned to the caller unchanged.
                int affectedRows = await _repo.ApplySkillChangesAsync(orgId, distinct, levelsById, _currentUserDetails.CurentUserId);

                response.Data = new { affectedRows };
                response.Message = "Skill matrix updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        #endregion

        #region User skills

        /// <summary>
        /// Returns a user's skills for the per-user drill-down. Viewable by any security group.
        /// </summary>
        public async Task<BaseResponse> GetUserSkillsAsync(int orgId, int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A user outside the organisation gives 404, with the same wording the matrix save
                // uses for a 400.
                if (!await UserBelongsToOrgAsync(orgId, userId))
                {
                    return NotFound(response, "One or more users do not belong to this organisation.");
                }

                response.Data = new { skills = await _repo.GetUserSkillsAsync(orgId, userId, _currentUserDetails.CurentUserId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// Saves a user's skills through the same write as the matrix, so both validate and
        /// save alike. Admin-gated like the matrix.
        /// </summary>
        public async Task<BaseResponse> UpdateUserSkillsAsync(int orgId, int userId,
            List<UserSkillUpdateItemDto> items)
        {
            // Checked here, before UpdateMatrixAsync, so an empty list gets 400 even for a
            // non-admin.
            if (items == null || items.Count == 0)
            {
                return BadRequest(new BaseResponse(ResponseStatus.Fail), "No skill changes were provided.");
            }

            // Every item is pinned to the given userId, so the matrix rules for users, skills,
            // levels and notes apply unchanged. Repeated skill ids collapse there to the last
            // item.
            List<SkillMatrixUpdateItemDto> changes = items.Select(i => new SkillMatrixUpdateItemDto
            {
                UserId = userId,
                SkillId = i.SkillId,
                SkillLevelId = i.SkillLevelId,
                Notes = i.Notes
            }).ToList();

            // Admin gating, the change limit and all validation happen inside UpdateMatrixAsync;
            // its failure response is returned unchanged.
            BaseResponse result = await UpdateMatrixAsync(orgId, changes);

            BaseResponse response = result;
            // On success, the affectedRows data is replaced by the user's refreshed skill list and
            // the message is changed.
            if (response.Status == ResponseStatus.Success)
            {
                response.Message = "User skills updated successfully.";
                response.Data = new { skills = await _repo.GetUserSkillsAsync(orgId, userId, _currentUserDetails.CurentUserId) };
            }

            return response;
        }

        /// <summary>
        /// Returns one user's skill history grouped by save. Viewable by any group - this is the
        /// user's drill-down.
        /// </summary>
        public async Task<BaseResponse> GetUserSkillHistoryAsync(int orgId, int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Membership is checked first, so history for a user outside the organisation is
                // never read.
                if (!await UserBelongsToOrgAsync(orgId, userId))
                {
                    return NotFound(response, "One or more users do not belong to this organisation.");
                }

                // Raw history rows are grouped per save by SkillHistoryCommentHelper before being
                // returned.
                List<UserSkillHistoryResponseDto> history = await _repo.GetUserSkillHistoryAsync(orgId, userId);
                response.Data = new { history = SkillHistoryCommentHelper.GroupBySave(history) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        #endregion

        #region Audit Type Matrix

        /// <summary>
        /// Returns every Audit V2 checklist in the organisation with an indicator for whether it
        /// carries a Skills check (and which), so administrators can see which Audit Types contain
        /// skills.
        /// </summary>
        public async Task<BaseResponse> GetAuditTypeMatrixAsync(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Rows come back for every checklist, including those without a Skills check.
                response.Data = new { auditTypes = await GetAuditTypeSkillsAsync(orgId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetUnexpectedError(response, ex);
            }

            return response;
        }

        /// <summary>
        /// The checklists of an organisation with their Skills checks resolved, one row per
        /// checklist whether or not it carries a check (HasSkillsCheck tells them apart). If the
        /// Skills or Audit V2 module cannot be found, the result is empty.
        /// </summary>
        private async Task<List<AuditTypeSkillsDto>> GetAuditTypeSkillsAsync(int orgId)
        {
            List<AuditTypeSkillsDto> result = new List<AuditTypeSkillsDto>();

            // Both module ids are looked up by name. If either is missing, no checklist is
            // reported at all.
            int? skillsModuleId = await _repo.GetMimetoModuleIdByNameAsync("Skills");
            int? auditModuleId = await _repo.GetMimetoModuleIdByNameAsync("Audit V2");
            if (skillsModuleId == null || auditModuleId == null)
            {
                return result;
            }

            List<AuditCategoryConfigRow> configRows = await _repo.GetAuditCategoryConfigsAsync(orgId, auditModuleId.Value);
            foreach (AuditCategoryConfigRow row in configRows)
            {
                // Only the editor copy (Configuration) is scanned here, whereas
                // GetReferencedRequirementsAsync also scans LiveConfiguration.
                List<SkillsCheckDto> skillsChecks = SkillsCheckHelper.FindSkillsChecks(row.Configuration, skillsModuleId.Value);
                // IsUnpublished is taken directly from the row's HasPending flag.
                result.Add(new AuditTypeSkillsDto
                                {
                                    CategoryId = row.Id,
                                    CategoryName = row.Name,
                                    HasSkillsCheck = skillsChecks.Count > 0,
                                    IsUnpublished = row.HasPending,
                                    ModifiedOn = row.ModifiedOn,
                                    SkillsChecks = skillsChecks
                                });
            }

            return result;
        }

        /// <summary>
        /// Every requirement named by a Skills check in the organisation, in either the editor
        /// copy or its published copy, so a skill cannot be deleted out from under the check.
        /// </summary>
        private async Task<List<SkillRequirementDto>> GetReferencedRequirementsAsync(int orgId)
        {
            List<SkillRequirementDto> requirements = new List<SkillRequirementDto>();

            // The same module lookups as GetAuditTypeSkillsAsync apply. A missing module yields no
            // requirements, so no delete is blocked by checks.
            int? skillsModuleId = await _repo.GetMimetoModuleIdByNameAsync("Skills");
            int? auditModuleId = await _repo.GetMimetoModuleIdByNameAsync("Audit V2");
            if (skillsModuleId == null || auditModuleId == null)
            {
                return requirements;
            }

            // Requirements are appended without removing repeats; callers only ask whether any of
            // them matches an id.
            foreach (AuditCategoryConfigRow row in await _repo.GetAuditCategoryConfigsAsync(orgId, auditModuleId.Value))
            {
                // Both copies are scanned, so an id named only in the published copy, or only in
                // unpublished edits, still blocks deletion.
                foreach (string configuration in new[] { row.Configuration, row.LiveConfiguration })
                {
                    SkillsCheckHelper.FindSkillsChecks(configuration, skillsModuleId.Value)
                                     .ForEach(check => requirements.AddRange(check.Requirements));
                }
            }

            return requirements;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Combines the lookup with site attachment; null passes through unchanged when the skill
        /// is missing or hidden.
        /// </summary>
        private async Task<SkillDbo> GetVisibleSkillAsync(int orgId, int skillId)
        {
            SkillDbo skill = await _repo.GetVisibleSkillByIdAsync(orgId, skillId, _currentUserDetails.CurentUserId);
            if (skill != null)
            {
                await AttachSiteIdsAsync(orgId, new List<SkillDbo> { skill });
            }

            return skill;
        }

        /// <summary>
        /// Loads the site links for all given skills in one query and writes each skill's SiteIds
        /// in place. Example: links (7, 3), (7, null) and (7, 1) give skill 7 the SiteIds [1, 3]. A
        /// skill with no links gets an empty list, because the lookup yields an empty group for a
        /// missing key.
        /// </summary>
        private async Task AttachSiteIdsAsync(int orgId, List<SkillDbo> skills)
        {
            // An empty list skips the query entirely.
            if (skills.Count == 0)
            {
                return;
            }

            List<SkillSiteLinkRow> links =
                await _repo.GetSkillSiteLinksAsync(orgId, skills.Select(s => s.Id).ToList());

            ILookup<int, SkillSiteLinkRow> byId = links.ToLookup(l => l.SkillId);
            foreach (SkillDbo skill in skills)
            {
                skill.SiteIds = byId[skill.Id]
                    .Where(l => l.SiteId != null)
                    .Select(l => l.SiteId.Value)
                    .OrderBy(id => id)
                    .ToList();
            }
        }

        private async Task<bool> AreSitesAccessibleAsync(int orgId, List<int> siteIds)
        {
            // When the list contains -1, the access query is skipped and the list is accepted.
            if (siteIds.Contains(-1))
            {
                return true;
            }

            List<int> accessibleSiteIds = await _repo.GetAccessibleSiteIdsAsync(orgId, _currentUserDetails.CurentUserId);
            // Otherwise the list passes only when SkillSiteHelper.NotAccessible finds nothing
            // outside the caller's accessible site ids.
            return SkillSiteHelper.NotAccessible(siteIds, accessibleSiteIds).Count == 0;
        }

        /// <summary>
        /// Drops the site ids the group cannot see from `filter`. Returns true when that leaves
        /// nothing to show; an empty filter shows everything.
        /// </summary>
        private async Task<bool> RestrictToAccessibleSitesAsync(int orgId, SkillMatrixFilterDto filter)
        {
            if (filter.SiteIds == null || filter.SiteIds.Count == 0)
            {
                return false;
            }

            List<int> accessibleSiteIds = await _repo.GetAccessibleSiteIdsAsync(orgId, _currentUserDetails.CurentUserId);
            // Example: a request for [3, 4, 9, 3] with accessible sites [3, 9] becomes [3, 9]. A
            // request for [4] becomes empty, and true is returned. The filter is changed in place,
            // and the later matrix queries rely on that.
            filter.SiteIds = filter.SiteIds.Where(accessibleSiteIds.Contains).Distinct().ToList();

            return filter.SiteIds.Count == 0;
        }

        /// <summary>
        /// Attaches each of the rows' skills, as a flat map of skill id to level id.
        /// </summary>
        private async Task<List<SkillMatrixUserDto>> BuildMatrixUsersAsync(int orgId, MatrixUserPage page)
        {
            // A row is created for every user on the page; cells are filled only where the
            // repository returns a level.
            List<SkillMatrixUserDto> users = page.Users.Select(u => new SkillMatrixUserDto
            {
                UserId = u.UserId,
                DisplayName = u.DisplayName,
                Email = u.Email
            }).ToList();

            if (users.Count > 0)
            {
                // One query fetches the cells for the whole page, rather than one query per user.
                List<UserSkillCellRow> cells =
                    await _repo.GetUserSkillCellsAsync(orgId, users.Select(u => u.UserId).ToList());

                Dictionary<int, SkillMatrixUserDto> userById = users.ToDictionary(u => u.UserId);
                foreach (UserSkillCellRow cell in cells)
                {
                    // A later row for the same user and skill overwrites an earlier one.
                    userById[cell.UserId].Cells[cell.SkillId] = cell.SkillLevelId;
                }
            }

            return users;
        }

        /// <summary>
        /// Uses the same paging defaults as LoadMatrixUsersAsync, so an empty result looks like any
        /// other page, with TotalCount 0.
        /// </summary>
        private async Task<SkillMatrixResponseDto> EmptyMatrixAsync(int orgId, SkillMatrixFilterDto filter)
        {
            List<SkillLevelDbo> levels = await _repo.GetLevelsAsync(orgId);

            return new SkillMatrixResponseDto
            {
                Levels = levels,
                Skills = new List<SkillDbo>(),
                Users = new List<SkillMatrixUserDto>(),
                TotalCount = 0,
                PageNumber = filter.PageNumber <= 0 ? 1 : filter.PageNumber,
                PageSize = filter.PageSize <= 0 ? 25 : Math.Min(filter.PageSize, MatrixExportPageSize)
            };
        }

        /// <summary>
        /// Reuses the batch membership query with a single id; any returned id counts as
        /// membership.
        /// </summary>
        private async Task<bool> UserBelongsToOrgAsync(int orgId, int userId)
        {
            List<int> orgUserIds = await _repo.GetOrgUserIdsAsync(orgId, new List<int> { userId });
            return orgUserIds.Count > 0;
        }

        /// <summary>
        /// Returns the first failing rule's message, or null when every rule passes. The note check
        /// runs first because it needs no query.
        /// </summary>
        private async Task<string> ValidateChangesAsync(int orgId, List<SkillMatrixUpdateItemDto> changes)
        {
            if (changes.Any(c => c.Notes != null && c.Notes.Length > MaxNoteLength))
            {
                return "A skill note can be at most 500 characters.";
            }

            List<int> userIds = changes.Select(c => c.UserId).Distinct().ToList();
            List<int> orgUserIds = await _repo.GetOrgUserIdsAsync(orgId, userIds);
            // Compares counts of distinct ids against what the repository returns. Example: for
            // users [5, 8] where only 5 is in the organisation, one id comes back and the check
            // fails.
            if (orgUserIds.Count != userIds.Count)
            {
                return "One or more users do not belong to this organisation.";
            }

            List<int> skillIds = changes.Select(c => c.SkillId).Distinct().ToList();
            List<int> visibleSkillIds =
                await _repo.GetVisibleSkillIdsAsync(orgId, _currentUserDetails.CurentUserId, skillIds);
            // Skills go through the repository's visible-skill query for the current user, not a
            // plain existence check.
            if (visibleSkillIds.Count != skillIds.Count)
            {
                return "One or more skills do not exist in this organisation.";
            }

            List<SkillLevelDbo> levels = await _repo.GetLevelsAsync(orgId);
            // Changes with no level id are not checked against the level list. Every other level
            // id must be one of the organisation's levels.
            bool allLevelsKnown = changes
                .Where(c => c.SkillLevelId != null)
                .All(c => levels.Any(l => l.Id == c.SkillLevelId.Value));

            return allLevelsKnown ? null : "One or more skill levels do not exist in this organisation.";
        }

        private static string ValidateSkillRequest(SkillRequestDto request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return "Skill name is required.";
            }

            // Length is measured after trimming: a 205-character name made of 195 characters plus
            // 10 spaces passes.
            if (request.Name.Trim().Length > MaxNameLength)
            {
                return $"Skill name must be at most {MaxNameLength} characters.";
            }

            return null;
        }

        private static string ValidateLevelRequest(SkillLevelRequestDto request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return "Skill level name is required.";
            }

            if (request.Name.Trim().Length > MaxLevelNameLength)
            {
                return $"Skill level name must be at most {MaxLevelNameLength} characters.";
            }

            // Zero and negative ranks are refused here; rank uniqueness is checked later against
            // the database.
            if (request.Rank <= 0)
            {
                return "Skill level rank must be a positive number.";
            }

            // The color is trimmed before matching, so ' #abc ' passes and is later stored as
            // '#abc' by NullIfBlank.
            string color = request.Color?.Trim();
            if (!string.IsNullOrEmpty(color) && !HexColorPattern.IsMatch(color))
            {
                return "Skill level color must be a hex color like #dc2626.";
            }

            return null;
        }

        private static string NullIfBlank(string value)
        {
            // Example: null and '  ' become null; ' First Aid ' becomes 'First Aid'.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static BaseResponse BadRequest(BaseResponse response, string message)
        {
            return Fail(response, message, 400);
        }

        private static BaseResponse NotFound(BaseResponse response, string message)
        {
            return Fail(response, message, 404);
        }

        private static BaseResponse Conflict(BaseResponse response, string message)
        {
            return Fail(response, message, 409);
        }

        private static BaseResponse Forbidden(BaseResponse response, string message)
        {
            return Fail(response, message, 403);
        }

        private static BaseResponse Fail(BaseResponse response, string message, int httpStatusCode)
        {
            // All four wrappers above go through here. They set Fail, the message and the HTTP
            // code on the same response object and return it.
            response.Status = ResponseStatus.Fail;
            response.Message = message;
            response.HttpStatusCode = httpStatusCode;
            return response;
        }

        private static int GetMaxPageLimit()
        {
            // Example: a missing or non-numeric MAX_PAGE_LIMIT such as 'abc' falls back to
            // SkillListQueryHelper.DefaultMaxPageLimit.
            return int.TryParse(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"], out int maxPageLimit)
                ? maxPageLimit
                : SkillListQueryHelper.DefaultMaxPageLimit;
        }

        /// <summary>
        /// The skills date filters are stored as offsetless UTC datetimes, so the organisation's
        /// current offset is passed with them rather than changing the column contract.
        /// </summary>
        private string GetOrganisationOffset(int orgId)
        {
            try
            {
                // Any failure here, such as an unknown time zone id, is logged and the zero offset
                // is used, so a page request does not fail because of the offset.
                string timeZoneId = new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId);
                TimeZoneInfo organisationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                // The zone's base UTC offset is read at request time and formatted by
                // SkillListQueryHelper.
                return SkillListQueryHelper.FormatOffset(organisationTimeZone.BaseUtcOffset);
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetOrganisationOffset));
                return SkillListQueryHelper.FormatOffset(TimeSpan.Zero);
            }
        }

        private void SetUnexpectedError(BaseResponse response, Exception ex)
        {
            // Unlike Fail, this sets Error with a generic message and leaves HttpStatusCode
            // untouched, so exception details go to the log rather than into the response.
            response.Status = ResponseStatus.Error;
            response.Message = "An unexpected error occurred.";
            LogError(ex, null, nameof(SetUnexpectedError));
        }

        #endregion
    }
}
