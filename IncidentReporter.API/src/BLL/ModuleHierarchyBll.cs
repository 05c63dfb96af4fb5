/*
 * Manages one module's hierarchy of levels and values (nodes) for an organisation, and how
 * categories map onto those nodes. Each public write first checks that the organisation and module
 * exist, then loads a HierarchyContext through LoadContextAsync. It applies and validates the
 * change in memory and saves it through ModuleHierarchyRepo inside RunInTransactionAsync. Reads
 * build either an admin tree with used and availability flags, or a site tree cut down to nodes
 * usable on that site. Deactivating a level or value first reports categories that would lose
 * every published value, unless the request sets Confirm.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ModuleHierarchy;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each instance is bound to one connection string and one current user, whose id is stamped on
    /// CreatedBy and ModifiedBy of every level and node it writes.
    /// </summary>
    public class ModuleHierarchyBll : BaseBLL
    {
        /// <summary>
        /// ValidateLevelOnPath counts the path ids of the node below plus one for the new position.
        /// A node whose path holds 10 ids therefore cannot take another level under it, since 10 +
        /// 1 &gt; 10.
        /// </summary>
        public const int MaxDepth = 10;
        /// <summary>
        /// Checked against the de-duplicated node ids in ValidateCategoryNodeIdsAsync, so repeated
        /// ids in a request count once.
        /// </summary>
        public const int MaxValuesPerCategory = 50;

        /// <summary>
        /// Matched against MySqlException.Number in the exception filters of the level and node
        /// updates and of level creation. A unique-key clash there ends as a Fail message with the
        /// same wording as the in-memory check, not as a logged Error.
        /// </summary>
        private const int DuplicateKeyErrorNumber = 1062;

        /// <summary>
        /// Kept so that OrganisationRepo instances and the transactional connections in
        /// RunInTransactionAsync open against the same database as the two repositories.
        /// </summary>
        private readonly string _connectionString;
        private readonly RequestParams _currentUserDetails;
        private readonly ModuleHierarchyRepo _hierarchyRepo;
        private readonly HierarchySourceRepo _sourceRepo;

        /// <summary>
        /// Both repositories are created once here and shared by every method of this instance.
        /// </summary>
        public ModuleHierarchyBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _hierarchyRepo = new ModuleHierarchyRepo(connectionString);
            _sourceRepo = new HierarchySourceRepo(connectionString);
        }

        #region Reads

        /// <summary>siteId absent - admin tree (used + available menu). siteId = a belonging
        /// site - that site's usable subtree under the module root.</summary>
        public async Task<BaseResponse> GetHierarchyAsync(int orgId, int moduleId, int? siteId)
        {
            // Starting as Fail means every early validation return carries Fail status with only a
            // message set.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Scope is checked before any hierarchy data is read, so an unknown organisation
                // or inactive module never reaches the tree builders.
                var scopeError = await ValidateScopeAsync(orgId, moduleId).ConfigureAwait(false);
                if (scopeError != null)
                {
                    response.Message = scopeError;
                    return response;
                }

                // With a site id the caller gets the site tree, and the site must be one of the
                // organisation's sites; without one the caller gets the full admin tree.
                if (siteId.HasValue)
                {
                    var orgRepo = new OrganisationRepo(_connectionString);
                    var siteIds = orgRepo.GetSiteIdsByOrgId(orgId);
                    if (!siteIds.Contains(siteId.Value))
                    {
                        response.Message = "The site does not belong to this organisation.";
                        return response;
                    }

                    response.Data = await BuildSiteTreeAsync(orgId, moduleId, siteId.Value).ConfigureAwait(false);
                }
                else
                {
                    response.Data = await BuildAdminTreeAsync(orgId, moduleId).ConfigureAwait(false);
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Hierarchy fetched successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetHierarchyAsync));
            }
            return response;
        }

        /// <summary>
        /// Returns every level and node, inactive ones included. Each node carries IsUsed from the
        /// repository's used-node ids, and IsSourceAvailable unless the context lists it as
        /// unavailable.
        /// </summary>
        private async Task<HierarchyTreeResponseDto> BuildAdminTreeAsync(int orgId, int moduleId)
        {
            var context = await LoadContextAsync(orgId, moduleId).ConfigureAwait(false);
            // A HashSet keeps the per-node IsUsed lookup constant-time while projecting all nodes.
            var usedIds = new HashSet<int>(await _hierarchyRepo.GetUsedNodeIdsAsync(orgId, moduleId).ConfigureAwait(false));
            return new HierarchyTreeResponseDto
            {
                RootLevelId = context.RootLevel?.Id,
                Levels = context.Levels.Select(l => new HierarchyLevelResponseDto
                {
                    LevelId = l.Id, Name = l.Name, SourceType = l.SourceType, SourceKey = l.SourceKey,
                    SourceModuleId = l.SourceModuleId, IsRoot = l.IsRoot, IsActive = l.Status == RecordStatus.Active
                }).ToList(),
                Nodes = context.Nodes.Select(n => new HierarchyNodeResponseDto
                {
                    NodeId = n.Id, Name = n.Name, ParentNodeId = n.ParentNodeId, LevelId = n.LevelId,
                    ChildLevelId = n.ChildLevelId, SourceRecordId = n.SourceRecordId, Path = n.Path,
                    IsActive = n.Status == RecordStatus.Active, IsUsed = usedIds.Contains(n.Id),
                    IsSourceAvailable = !context.UnavailableNodeIds.Contains(n.Id)
                }).ToList()
            };
        }

        /// <summary>
        /// Builds the tree a site sees. The category list comes from the site's mapping rows, and
        /// the node list holds only usable nodes that carry categories plus their ancestors.
        /// Categories that reach no usable node are reported as unmapped.
        /// </summary>
        private async Task<SiteHierarchyResponseDto> BuildSiteTreeAsync(int orgId, int moduleId, int siteId)
        {
            var rows = await _hierarchyRepo.GetSiteCategoryMappingsAsync(orgId, moduleId, siteId).ConfigureAwait(false);
            // Rows are grouped by category id and the first row's Name names the category, so a
            // category mapped to several nodes still appears once.
            var result = new SiteHierarchyResponseDto
            {
                Categories = rows.GroupBy(r => r.CategoryId)
                    .Select(g => new HierarchyCategoryDto { CategoryId = g.Key, Name = g.First().Name }).ToList()
            };

            // The context is loaded after the mapping rows, because the category list is returned
            // even when no tree can be shown.
            var context = await LoadContextAsync(orgId, moduleId).ConfigureAwait(false);
            // Without an active root level there is no tree: every category is reported as
            // unmapped and RootLevel and Nodes are left unset.
            if (context.RootLevel == null || context.RootLevel.Status != RecordStatus.Active)
            {
                result.UnmappedCategoryIds = result.Categories.Select(c => c.CategoryId).ToList();
                return result;
            }

            var usable = await GetUsableNodeIdsAsync(context, orgId, siteId).ConfigureAwait(false);
            // Only rows whose node survived GetUsableNodeIdsAsync are kept. Per node the category
            // ids are made distinct, so two rows mapping category 4 to node 7 give node 7 the list
            // [4].
            var categoriesByNode = rows.Where(r => r.NodeId.HasValue && usable.Contains(r.NodeId.Value))
                .GroupBy(r => r.NodeId.Value)
                .ToDictionary(g => g.Key, g => g.Select(r => r.CategoryId).Distinct().ToList());

            // a node stays in the tree when it is usable, or when a usable node lies below it
            var kept = new HashSet<int>(categoriesByNode.Keys.SelectMany(id => HierarchyContext.PathIds(context.NodesById[id].Path)));
            // The root level reference is set only on this path; the early return above leaves it
            // null.
            result.RootLevel = ToLevelRef(context.RootLevel);
            // Sorting is by name, case-insensitive, across the whole flat list. Callers rebuild
            // the nesting from ParentNodeId.
            result.Nodes = context.Nodes.Where(n => kept.Contains(n.Id)).OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
                .Select(n => ToSiteNode(context, n, kept, categoriesByNode)).ToList();

            // A category counts as mapped as soon as any one usable node holds it.
            var mapped = new HashSet<int>(categoriesByNode.Values.SelectMany(c => c));
            result.UnmappedCategoryIds = result.Categories.Select(c => c.CategoryId).Where(id => !mapped.Contains(id)).ToList();
            return result;
        }

        /// <summary>
        /// NextLevel is filled only when at least one child of the node is also kept and the node's
        /// ChildLevelId resolves to a loaded level. A leaf of the site tree therefore shows no next
        /// level even if one is configured.
        /// </summary>
        private SiteHierarchyNodeDto ToSiteNode(HierarchyContext context, ModuleHierarchyNodeDbo node,
            HashSet<int> kept, Dictionary<int, List<int>> categoriesByNode)
        {
            // Scans every context node for each kept node, so the cost grows with kept nodes times
            // all nodes.
            var descends = context.Nodes.Any(c => c.ParentNodeId == node.Id && kept.Contains(c.Id));
            ModuleHierarchyLevelDbo nextLevel = null;
            if (descends && node.ChildLevelId.HasValue)
            {
                context.LevelsById.TryGetValue(node.ChildLevelId.Value, out nextLevel);
            }
            return new SiteHierarchyNodeDto
            {
                NodeId = node.Id, Name = node.Name, ParentNodeId = node.ParentNodeId,
                NextLevel = nextLevel == null ? null : ToLevelRef(nextLevel),
                CategoryIds = categoriesByNode.TryGetValue(node.Id, out var ids) ? ids : new List<int>()
            };
        }

        /// <summary>An available node with a site-gated source (department, ...) must also be
        /// actually available on the site; nodes without a gate are always usable.</summary>
        private async Task<HashSet<int>> GetUsableNodeIdsAsync(HierarchyContext context, int orgId, int siteId)
        {
            // Candidates start as active nodes on active levels that the context does not mark as
            // source-unavailable.
            var candidates = new HashSet<int>(context.Nodes
                .Where(n => n.Status == RecordStatus.Active && context.IsActiveLevel(n.LevelId)
                    && !context.UnavailableNodeIds.Contains(n.Id)).Select(n => n.Id));

            // Each non-custom level asks the source repository which of its candidates' source
            // record ids are available on this site. One call is made per sourced level.
            foreach (var level in context.Levels.Where(l => l.SourceType != HierarchySourceType.Custom))
            {
                // Nodes of a sourced level without a SourceRecordId are not sent and so stay
                // candidates.
                var sourced = context.Nodes.Where(n => n.LevelId == level.Id && candidates.Contains(n.Id) && n.SourceRecordId.HasValue).ToList();
                var onSite = new HashSet<int>(await _sourceRepo.GetIdsAvailableOnSiteAsync(level, orgId,
                    sourced.Select(n => n.SourceRecordId.Value).ToList(), siteId).ConfigureAwait(false));
                // A candidate whose source record was not returned for the site is dropped, for
                // example a department value whose department is not on the site.
                candidates.ExceptWith(sourced.Where(n => !onSite.Contains(n.SourceRecordId.Value)).Select(n => n.Id));
            }

            // A candidate survives only if every id on its path is still a candidate. With path
            // /3/5/7/, dropping node 5 also removes node 7 and everything else under 5.
            return new HashSet<int>(candidates.Where(id =>
                HierarchyContext.PathIds(context.NodesById[id].Path).All(candidates.Contains)));
        }

        /// <summary>
        /// Reduces a level to the id and name that site trees expose.
        /// </summary>
        private static HierarchyLevelRefDto ToLevelRef(ModuleHierarchyLevelDbo level)
        {
            return new HierarchyLevelRefDto { LevelId = level.Id, Name = level.Name };
        }

        #endregion

        #region Level writes

        /// <summary>
        /// Validates the new level against the loaded context, then inserts it in its own
        /// transaction and returns the new id as levelId.
        /// </summary>
        public async Task<BaseResponse> CreateLevelAsync(int orgId, int moduleId, CreateHierarchyLevelRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var scopeError = await ValidateScopeAsync(orgId, moduleId).ConfigureAwait(false);
                if (scopeError != null)
                {
                    response.Message = scopeError;
                    return response;
                }

                // The context supplies the existing level names and the current root that
                // ValidateNewLevelAsync checks against.
                var context = await LoadContextAsync(orgId, moduleId).ConfigureAwait(false);
                var level = NewLevel(orgId, moduleId, request);
                var error = await ValidateNewLevelAsync(context, level).ConfigureAwait(false);
                if (error != null)
                {
                    response.Message = error;
                    return response;
                }

                // The insert's return value flows through RunInTransactionAsync unchanged and
                // becomes levelId.
                var id = await RunInTransactionAsync((connection, transaction) =>
                    ModuleHierarchyRepo.InsertLevelAsync(level, connection, transaction)).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Hierarchy level created successfully.";
                response.Data = new { levelId = id };
            }
            catch (MySql.Data.MySqlClient.MySqlException ex) when (ex.Number == DuplicateKeyErrorNumber)
            {
                response.Message = "A level with this name already exists in this module.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateLevelAsync));
            }
            return response;
        }

        /// <summary>
        /// A null request becomes an empty DTO, so validation reports a missing name instead of
        /// throwing. SourceType defaults to Custom. SourceKey is trimmed and lower-cased, and blank
        /// input becomes null, so " Departments " is stored as "departments".
        /// </summary>
        private ModuleHierarchyLevelDbo NewLevel(int orgId, int moduleId, CreateHierarchyLevelRequestDto request)
        {
            request = request ?? new CreateHierarchyLevelRequestDto();
            return new ModuleHierarchyLevelDbo
            {
                OrganisationId = orgId,
                ModuleId = moduleId,
                Name = request.Name?.Trim(),
                SourceType = request.SourceType ?? HierarchySourceType.Custom,
                SourceKey = string.IsNullOrWhiteSpace(request.SourceKey) ? null : request.SourceKey.Trim().ToLowerInvariant(),
                SourceModuleId = request.SourceModuleId,
                IsRoot = request.IsRoot,
                Status = RecordStatus.Active,
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId
            };
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: name present, name unique in the
        /// module, no second root, then the source fields.
        /// </summary>
        private async Task<string> ValidateNewLevelAsync(HierarchyContext context, ModuleHierarchyLevelDbo level)
        {
            if (string.IsNullOrWhiteSpace(level.Name))
            {
                return "Level name is required.";
            }
            if (context.HasLevelNamed(level.Name, level.Id))
            {
                return "A level with this name already exists in this module.";
            }
            if (level.IsRoot && context.RootLevel != null)
            {
                return "The module already has a root level. Remove its values or unset it first.";
            }
            return await ValidateLevelSourceAsync(level).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies the optional name, status and root changes to the loaded level, asks for
        /// confirmation when a deactivation would strip categories, then saves the level, and any
        /// demoted root, in one transaction.
        /// </summary>
        public async Task<BaseResponse> UpdateLevelAsync(int orgId, int moduleId, int levelId, UpdateHierarchyLevelRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var scopeError = await ValidateScopeAsync(orgId, moduleId).ConfigureAwait(false);
                if (scopeError != null)
                {
                    response.Message = scopeError;
                    return response;
                }

                // With a null request every field is null, so nothing changes but the level is
                // still saved with a new ModifiedBy.
                request = request ?? new UpdateHierarchyLevelRequestDto();
                var context = await LoadContextAsync(orgId, moduleId).ConfigureAwait(false);
                if (!context.LevelsById.TryGetValue(levelId, out var level))
                {
                    response.Message = "Hierarchy level not found.";
                    return response;
                }

                // Computed before PrepareLevelUpdate, because ApplyLevelStatus sets the status to
                // Inactive and the comparison would then always be false.
                var isDeactivating = request.IsActive == false && level.Status == RecordStatus.Active;
                var error = PrepareLevelUpdate(context, level, request, out var previousRoot);
                if (error != null)
                {
                    response.Message = error;
                    return response;
                }

                // The affected nodes are the level's active nodes plus their descendants. Nothing
                // is written when the impact response is returned.
                var impactResponse = isDeactivating && !request.Confirm
                    ? await GetImpactResponseAsync(orgId, moduleId, context.ActiveNodesAtLevelWithDescendants(levelId)).ConfigureAwait(false)
                    : null;
                if (impactResponse != null)
                {
                    return impactResponse;
                }

                level.ModifiedBy = _currentUserDetails.CurentUserId;
                // The previous root is saved before the new one in the same transaction, so both
                // root flags commit or fail together.
                await RunInTransactionAsync(async (connection, transaction) =>
                {
                    if (previousRoot != null)
                    {
                        previousRoot.ModifiedBy = level.ModifiedBy;
                        await ModuleHierarchyRepo.UpdateLevelAsync(previousRoot, connection, transaction).ConfigureAwait(false);
                    }
                    return await ModuleHierarchyRepo.UpdateLevelAsync(level, connection, transaction).ConfigureAwait(false);
                }).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Hierarchy level updated successfully.";
                response.Data = new { levelId };
            }
            catch (MySql.Data.MySqlClient.MySqlException ex) when (ex.Number == DuplicateKeyErrorNumber)
            {
                response.Message = "A level with this name already exists in this module.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateLevelAsync));
            }
            return response;
        }

        /// <summary>
        /// Name, then status, then root change; the ?? chain stops at the first error. Status is
        /// applied before the root change, so IsActive=true with IsRoot=true on an inactive level
        /// first activates it and then passes the root change's active check.
        /// </summary>
        private static string PrepareLevelUpdate(HierarchyContext context, ModuleHierarchyLevelDbo level,
            UpdateHierarchyLevelRequestDto request, out ModuleHierarchyLevelDbo previousRoot)
        {
            previousRoot = null;
            var error = ApplyLevelName(context, level, request.Name) ?? ApplyLevelStatus(context, level, request.IsActive);
            if (error == null && request.IsRoot.HasValue)
            {
                error = ApplyRootChange(context, level, request.IsRoot.Value, out previousRoot);
            }
            return error;
        }

        /// <summary>
        /// A null name leaves the level unchanged, while a blank one is an error. The trimmed name
        /// is assigned before the uniqueness check, which only mutates the context copy that the
        /// caller discards on error.
        /// </summary>
        private static string ApplyLevelName(HierarchyContext context, ModuleHierarchyLevelDbo level, string name)
        {
            if (name == null)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Level name is required.";
            }
            level.Name = name.Trim();
            return context.HasLevelNamed(level.Name, level.Id) ? "A level with this name already exists in this module." : null;
        }

        /// <summary>
        /// A null isActive means no change. A root level with active values cannot be deactivated,
        /// and a root level cannot be activated while another level is the module's root.
        /// </summary>
        private static string ApplyLevelStatus(HierarchyContext context, ModuleHierarchyLevelDbo level, bool? isActive)
        {
            if (!isActive.HasValue)
            {
                return null;
            }
            if (!isActive.Value && level.IsRoot && context.HasActiveValues(level.Id))
            {
                return "The root level has active values. Deactivate them first.";
            }
            if (isActive.Value && level.IsRoot && context.RootLevel != null && context.RootLevel.Id != level.Id)
            {
                return "The module already has a root level. Remove its values or unset it first.";
            }
            level.Status = isActive.Value ? RecordStatus.Active : RecordStatus.Inactive;
            return null;
        }

        /// <summary>Setting the root keeps the module single-rooted: the previous root
        /// is returned so the caller saves it within the same transaction.</summary>
        private static string ApplyRootChange(HierarchyContext context, ModuleHierarchyLevelDbo level, bool isRoot,
            out ModuleHierarchyLevelDbo previousRoot)
        {
            // Nothing happens when the flag already has the requested value, so previousRoot stays
            // null and the caller saves only this level.
            previousRoot = null;
            if (level.IsRoot == isRoot)
            {
                return null;
            }

            // Unsetting clears the flag first and then refuses if the level still has active
            // values. The caller drops the mutated level on that error.
            if (!isRoot)
            {
                level.IsRoot = false;
                return context.HasActiveValues(level.Id) ? "The root level has active values. Deactivate them first." : null;
            }

            if (level.Status != RecordStatus.Active)
            {
                return "The level of this value is not active.";
            }
            // A level that already holds active values, or is the active next level of some value,
            // cannot become the root.
            if (context.HasActiveValues(level.Id) || context.IsActiveNextLevel(level.Id))
            {
                return "A level that already has values or is a next level cannot become the root level.";
            }
            var currentRoot = context.RootLevel;
            // An existing root is demoted only when it has no active values, and it is handed back
            // so UpdateLevelAsync saves it with this level.
            if (currentRoot != null && currentRoot.Id != level.Id)
            {
                if (context.HasActiveValues(currentRoot.Id))
                {
                    return "The module already has a root level. Remove its values or unset it first.";
                }
                currentRoot.IsRoot = false;
                previousRoot = currentRoot;
            }
            level.IsRoot = true;
            return null;
        }

        /// <summary>
        /// Enum.IsDefined rejects numeric values outside HierarchySourceType. After that each
        /// source type admits one combination of SourceKey and SourceModuleId.
        /// </summary>
        private async Task<string> ValidateLevelSourceAsync(ModuleHierarchyLevelDbo level)
        {
            if (!Enum.IsDefined(typeof(HierarchySourceType), level.SourceType))
            {
                return "SourceType must be Custom, OrgMaster or ModuleType.";
            }
            switch (level.SourceType)
            {
                case HierarchySourceType.OrgMaster:
                    // An OrgMaster level takes a supported SourceKey and no SourceModuleId.
                    return level.SourceModuleId == null && HierarchySourceRepo.IsSupportedSourceKey(level.SourceKey)
                        ? null : "SourceKey must be departments, sections, zones or processes.";
                case HierarchySourceType.ModuleType:
                    // A ModuleType level takes no SourceKey and needs a SourceModuleId naming an
                    // active module.
                    if (level.SourceKey != null || !level.SourceModuleId.HasValue)
                    {
                        return "SourceModuleId is not a valid module.";
                    }
                    var moduleExists = await _hierarchyRepo.IsActiveModuleAsync(level.SourceModuleId.Value).ConfigureAwait(false);
                    return moduleExists ? null : "SourceModuleId is not a valid module.";
                default:
                    // A Custom level takes neither SourceKey nor SourceModuleId.
                    return level.SourceKey == null && level.SourceModuleId == null ? null
                        : "SourceKey must be departments, sections, zones or processes.";
            }
        }

        #endregion

        #region Node writes

        /// <summary>parentNodeId absent - creates the root node of the module (the root level).
        /// Source types:<br/>
        /// - Custom: request Name; SourceRecordId must be absent.<br/>
        /// - OrgMaster / ModuleType: request SourceRecordId; Name must be empty, it comes live from
        /// the source.<br/>
        /// An existing active source value returns Success with the same nodeId; an existing
        /// inactive one returns Fail.</summary>
        public async Task<BaseResponse> CreateNodeAsync(int orgId, int moduleId, CreateHierarchyNodeRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var scopeError = await ValidateScopeAsync(orgId, moduleId).ConfigureAwait(false);
                if (scopeError != null)
                {
                    response.Message = scopeError;
                    return response;
                }

                // A null request becomes an empty DTO, so the placement and name checks report
                // missing fields instead of throwing.
                request = request ?? new CreateHierarchyNodeRequestDto();
                var context = await LoadContextAsync(orgId, moduleId).ConfigureAwait(false);

                // Placement is resolved first because the level it yields decides whether the
                // request must carry Name or SourceRecordId.
                var error = ResolveNewNodePlacement(context, request.ParentNodeId, out var parent, out var level);
                if (error != null)
                {
                    response.Message = error;
                    return response;
                }

                var valueName = await ResolveValueNameAsync(orgId, level, request).ConfigureAwait(false);
                if (valueName.Error != null)
                {
                    response.Message = valueName.Error;
                    return response;
                }

                // A sibling at the same level and parent that matches by name or source record
                // short-circuits the insert, which makes repeating the same request return the
                // same nodeId.
                var existing = context.FindSibling(level.Id, parent?.Id, valueName.Name, valueName.SourceRecordId);
                if (existing != null)
                {
                    return ExistingValueResponse(existing);
                }

                // Unlike the update methods, this path has no duplicate-key filter; a database
                // error here falls to the general catch.
                return await InsertNodeAsync(orgId, moduleId, parent, level, valueName).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateNodeAsync));
            }
            return response;
        }

        /// <summary>parentNodeId absent - the new node opens the module; the root level accepts one
        /// only. Returns the level the new node belongs to.</summary>
        private static string ResolveNewNodePlacement(HierarchyContext context, int? parentNodeId,
            out ModuleHierarchyNodeDbo parent, out ModuleHierarchyLevelDbo level)
        {
            // Without a parent the new node goes on the root level, and only the root level's
            // existence is checked. With a parent, the parent must exist and be active, and its
            // ChildLevelId must resolve to a loaded level. That level is then checked against the
            // parent's path.
            parent = null;
            level = null;
            if (parentNodeId == null)
            {
                level = context.RootLevel;
                return level == null ? "Create the root level of this module first." : null;
            }
            if (!context.NodesById.TryGetValue(parentNodeId.Value, out parent))
            {
                return "Hierarchy value not found.";
            }
            if (parent.Status != RecordStatus.Active)
            {
                return "The parent value is not active.";
            }
            if (!parent.ChildLevelId.HasValue || !context.LevelsById.TryGetValue(parent.ChildLevelId.Value, out level))
            {
                return "Set the next level of the parent value first.";
            }
            return ValidateLevelOnPath(context, parent, level.Id);
        }

        /// <summary>
        /// Three rules for placing a level beneath a node: the level is active, the path stays
        /// within MaxDepth, and the level does not already appear on the path. For a parent with
        /// path /3/5/, the ids 3 and 5 give 2 + 1 = 3, and the level must differ from the levels of
        /// nodes 3 and 5.
        /// </summary>
        private static string ValidateLevelOnPath(HierarchyContext context, ModuleHierarchyNodeDbo below, int levelId)
        {
            if (!context.IsActiveLevel(levelId))
            {
                return "The level of this value is not active.";
            }
            var ancestorIds = HierarchyContext.PathIds(below.Path);
            if (ancestorIds.Count + 1 > MaxDepth)
            {
                return $"A path can have at most {MaxDepth} levels.";
            }
            return ancestorIds.Select(id => context.NodesById[id].LevelId).Contains(levelId)
                ? "A level can appear only once on a path." : null;
        }

        /// <summary>
        /// A custom level needs a non-blank Name and no SourceRecordId. A sourced level needs a
        /// SourceRecordId and no Name, and takes its name from the active source record it reads.
        /// </summary>
        private async Task<ValueName> ResolveValueNameAsync(int orgId, ModuleHierarchyLevelDbo level,
            CreateHierarchyNodeRequestDto request)
        {
            if (level.SourceType == HierarchySourceType.Custom)
            {
                return request.SourceRecordId != null
                    ? ValueName.Fail("A custom level takes Name, not SourceRecordId.")
                    : !string.IsNullOrWhiteSpace(request.Name)
                        ? new ValueName { Name = request.Name.Trim() }
                        : ValueName.Fail("Value name is required.");
            }

            if (!string.IsNullOrWhiteSpace(request.Name))
            {
                return ValueName.Fail("A sourced level takes SourceRecordId, not Name.");
            }
            if (request.SourceRecordId == null)
            {
                return ValueName.Fail("SourceRecordId is required for a value of a sourced level.");
            }

            // Only this one record id is looked up; an empty result means the record is missing or
            // not active.
            var records = await _sourceRepo.GetActiveRecordsAsync(level, orgId,
                new List<int> { request.SourceRecordId.Value }).ConfigureAwait(false);
            var record = records.FirstOrDefault();
            return record != null
                ? new ValueName { Name = record.Name, SourceRecordId = record.Id }
                : ValueName.Fail("The source record does not exist or is not active.");
        }

        /// <summary>
        /// Carries either a resolved name and optional source record id, or an error. Error has a
        /// private setter, so only Fail can set it and successful results have Error null.
        /// </summary>
        private sealed class ValueName
        {
            public string Name { get; set; }
            public int? SourceRecordId { get; set; }
            public string Error { get; private set; }

            public static ValueName Fail(string error)
            {
                return new ValueName { Error = error };
            }
        }

        /// <summary>
        /// An active existing value counts as Success with isNew false. An inactive one is Fail and
        /// returns its nodeId so the caller can reactivate it.
        /// </summary>
        private static BaseResponse ExistingValueResponse(ModuleHierarchyNodeDbo existing)
        {
            return existing.Status == RecordStatus.Active
                ? new BaseResponse(ResponseStatus.Success)
                {
                    Message = "Hierarchy value already exists.",
                    Data = new { nodeId = existing.Id, isNew = false }
                }
                : new BaseResponse(ResponseStatus.Fail)
                {
                    Message = "This value exists but is inactive. Reactivate it instead.",
                    Data = new { nodeId = existing.Id }
                };
        }

        /// <summary>
        /// Inserts or fetches the node and, for a new row, writes its path in the same transaction,
        /// so no committed node is left without a path.
        /// </summary>
        private async Task<BaseResponse> InsertNodeAsync(int orgId, int moduleId,
            ModuleHierarchyNodeDbo parent, ModuleHierarchyLevelDbo level, ValueName valueName)
        {
            var node = new ModuleHierarchyNodeDbo
            {
                OrganisationId = orgId,
                ModuleId = moduleId,
                LevelId = level.Id,
                ParentNodeId = parent?.Id,
                Name = valueName.Name,
                SourceRecordId = valueName.SourceRecordId,
                Status = RecordStatus.Active,
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId
            };

            // The transaction returns only the id, so the saved row and the created flag are
            // captured by the lambda.
            ModuleHierarchyNodeDbo saved = null;
            var created = false;
            await RunInTransactionAsync(async (connection, transaction) =>
            {
                saved = await _hierarchyRepo.InsertOrGetNodeAsync(node, connection, transaction).ConfigureAwait(false);
                // The code treats an empty Path on the returned row as a row inserted now, and a
                // filled Path as an existing row.
                created = string.IsNullOrEmpty(saved.Path);
                if (created)
                {
                    // The path needs the new id, so it is built after the insert. A root node with
                    // id 12 gets /12/, and a child with id 15 under it gets /12/15/.
                    saved.Path = (parent?.Path ?? "/") + saved.Id + "/";
                    await _hierarchyRepo.SetNodePathAsync(saved.Id, saved.Path, connection, transaction).ConfigureAwait(false);
                }
                return saved.Id;
            }).ConfigureAwait(false);

            return created
                ? new BaseResponse(ResponseStatus.Success)
                {
                    Message = "Hierarchy value created successfully.",
                    Data = new { nodeId = saved.Id, isNew = true }
                }
                : ExistingValueResponse(saved);
        }

        /// <summary>
        /// Applies the optional name and next-level changes, checks the impact of a deactivation,
        /// then sets the status and saves the node in one transaction.
        /// </summary>
        public async Task<BaseResponse> UpdateNodeAsync(int orgId, int moduleId, int nodeId, UpdateHierarchyNodeRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var scopeError = await ValidateScopeAsync(orgId, moduleId).ConfigureAwait(false);
                if (scopeError != null)
                {
                    response.Message = scopeError;
                    return response;
                }

                request = request ?? new UpdateHierarchyNodeRequestDto();
                var context = await LoadContextAsync(orgId, moduleId).ConfigureAwait(false);
                if (!context.NodesById.TryGetValue(nodeId, out var node))
                {
                    response.Message = "Hierarchy value not found.";
                    return response;
                }

                // The ?? chain skips the next-level change when the rename fails.
                var error = ApplyNodeName(context, node, request.Name) ?? ApplyNextLevel(context, node, request.ChildLevelId);
                if (error != null)
                {
                    response.Message = error;
                    return response;
                }

                // The affected nodes are this node and its active descendants. The check runs only
                // when an active node is being deactivated without Confirm.
                var impactResponse = request.IsActive == false && node.Status == RecordStatus.Active && !request.Confirm
                    ? await GetImpactResponseAsync(orgId, moduleId, context.ActiveNodeWithDescendants(node)).ConfigureAwait(false)
                    : null;
                if (impactResponse != null)
                {
                    return impactResponse;
                }

                // Status is set only after the impact check, so an unconfirmed deactivation leaves
                // the node untouched.
                if (request.IsActive.HasValue)
                {
                    node.Status = request.IsActive.Value ? RecordStatus.Active : RecordStatus.Inactive;
                }
                node.ModifiedBy = _currentUserDetails.CurentUserId;
                await RunInTransactionAsync((connection, transaction) =>
                    ModuleHierarchyRepo.UpdateNodeAsync(node, connection, transaction)).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Hierarchy value updated successfully.";
                response.Data = new { nodeId };
            }
            catch (MySql.Data.MySqlClient.MySqlException ex) when (ex.Number == DuplicateKeyErrorNumber)
            {
                response.Message = "A value with this name already exists under this parent.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateNodeAsync));
            }
            return response;
        }

        /// <summary>A sourced value is renamed by editing the source record.</summary>
        private static string ApplyNodeName(HierarchyContext context, ModuleHierarchyNodeDbo node, string name)
        {
            // A null name means no change. A source-linked node takes its name from the source
            // record and is refused here.
            if (name == null)
            {
                return null;
            }
            if (node.SourceRecordId != null)
            {
                return "A sourced value cannot be renamed.";
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Value name is required.";
            }
            var newName = name.Trim();
            // The node itself is excluded by id, so renaming a value to its current name passes.
            var sibling = context.FindSibling(node.LevelId, node.ParentNodeId, newName, null);
            if (sibling != null && sibling.Id != node.Id)
            {
                return "A value with this name already exists under this parent.";
            }
            node.Name = newName;
            return null;
        }

        /// <summary>
        /// Null or the current value means no change. The next level can change only while the node
        /// has no active children.
        /// </summary>
        private static string ApplyNextLevel(HierarchyContext context, ModuleHierarchyNodeDbo node, int? childLevelId)
        {
            if (childLevelId == null || childLevelId == node.ChildLevelId)
            {
                return null;
            }
            if (context.HasActiveChildren(node.Id))
            {
                return "The next level can change only while the value has no active children.";
            }
            // Zero clears the next level, because null already means leave unchanged.
            if (childLevelId.Value == 0)
            {
                node.ChildLevelId = null;
                return null;
            }
            if (!context.LevelsById.ContainsKey(childLevelId.Value))
            {
                return "Hierarchy level not found.";
            }
            // The node itself is passed as the node below, so its own path is checked. For node
            // path /3/5/ that gives depth 3, and the new level must differ from the levels of
            // nodes 3 and 5.
            var error = ValidateLevelOnPath(context, node, childLevelId.Value);
            if (error == null)
            {
                node.ChildLevelId = childLevelId.Value;
            }
            return error;
        }

        #endregion

        #region Contexts and shared helpers

        /// <summary>Validates category-tree mapping requests. Returns null when every node id is an
        /// active node of the module, or when there is nothing to check.</summary>
        public async Task<string> ValidateCategoryNodeIdsAsync(int orgId, int moduleId, List<int> nodeIds)
        {
            // A null or empty list passes, since there is nothing to map.
            if (nodeIds == null || !nodeIds.Any())
            {
                return null;
            }
            // Duplicates are dropped before both the limit check and the lookup, so [4, 4, 9]
            // counts as 2 ids.
            var distinctIds = nodeIds.Distinct().ToList();
            if (distinctIds.Count > MaxValuesPerCategory)
            {
                return $"A category can sit under at most {MaxValuesPerCategory} values.";
            }
            var activeIds = await _hierarchyRepo.GetActiveNodeIdsAsync(orgId, moduleId, distinctIds).ConfigureAwait(false);
            // Any id the repository does not return as active, including ids of another module,
            // makes the counts differ.
            return activeIds.Count == distinctIds.Count ? null : "HierarchyNodeIds must be active values of this module.";
        }

        /// <summary>Expands an incident-facing hierarchy filter to category ids: a category
        /// qualifies when one of its mapped nodes is a filtered node or a descendant of one.
        /// nodeIds absent - categoryIds returned unchanged.</summary>
        public async Task<List<int>> ApplyHierarchyFilterAsync(int orgId, int moduleId, List<int> nodeIds, List<int> categoryIds)
        {
            // Without node ids the category filter is returned as given, even when it is null.
            if (nodeIds == null || !nodeIds.Any())
            {
                return categoryIds;
            }
            // The repository resolves the categories mapped to the given nodes or their
            // descendants.
            var qualifying = await _hierarchyRepo.ResolveCategoryIdsAsync(orgId, moduleId, nodeIds).ConfigureAwait(false);
            IEnumerable<int> filtered = qualifying;
            if (categoryIds != null && categoryIds.Any())
            {
                // An existing category filter narrows the result. With qualifying [2, 5, 8] and
                // categoryIds [5, 9] the result is [5], and with categoryIds [9] it is [-1].
                filtered = filtered.Intersect(categoryIds);
            }
            var resolved = filtered.Distinct().ToList();
            return resolved.Any() ? resolved : new List<int> { -1 }; // the filter applied matching nothing
        }

        /// <summary>Hierarchy values of the given categories, keyed by category id.</summary>
        public async Task<Dictionary<int, CategoryHierarchyValues>> GetCategoryValuesAsync(int orgId, int moduleId, List<int> categoryIds)
        {
            // Categories with no mappings are absent from the result rather than present with
            // empty lists.
            var result = new Dictionary<int, CategoryHierarchyValues>();
            var mappings = await _hierarchyRepo.GetMappingsByCategoryIdsAsync(categoryIds).ConfigureAwait(false);
            if (!mappings.Any())
            {
                return result;
            }

            // The context is loaded only when there are mappings, because it is needed just to
            // turn stored paths into readable ones.
            var context = await LoadContextAsync(orgId, moduleId).ConfigureAwait(false);
            foreach (var mapping in mappings)
            {
                if (!result.TryGetValue(mapping.CategoryId, out var values))
                {
                    values = new CategoryHierarchyValues();
                    result[mapping.CategoryId] = values;
                }
                // Pending mappings go to Draft and the rest to Live, so one category can list
                // values in both.
                var entry = new CategoryHierarchyNodeDto { NodeId = mapping.NodeId, Path = context.ReadablePath(mapping.Path) };
                (mapping.IsPending ? values.Draft : values.Live).Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Returns null when no category would be left without a published value, and the caller
        /// then proceeds. Otherwise it returns a Fail response listing those categories, and the
        /// request must be resent with Confirm set.
        /// </summary>
        private async Task<BaseResponse> GetImpactResponseAsync(int orgId, int moduleId, List<int> affectedNodeIds)
        {
            var losingCategories = await _hierarchyRepo.GetCategoriesLosingAllValuesAsync(orgId, moduleId, affectedNodeIds).ConfigureAwait(false);
            if (!losingCategories.Any())
            {
                return null;
            }
            return new BaseResponse(ResponseStatus.Fail)
            {
                Message = $"{losingCategories.Count} categories would have no published value. Send Confirm: true to continue.",
                Data = new HierarchyImpactDto { AffectedCategories = losingCategories }
            };
        }

        /// <summary>
        /// Returns an error message for an unknown organisation or an inactive module, and null
        /// when both are valid.
        /// </summary>
        private async Task<string> ValidateScopeAsync(int orgId, int moduleId)
        {
            var orgRepo = new OrganisationRepo(_connectionString);
            var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
            if (org == null)
            {
                return "No Organisation found for given orgId";
            }
            var moduleExists = await _hierarchyRepo.IsActiveModuleAsync(moduleId).ConfigureAwait(false);
            return moduleExists ? null : "Module not found.";
        }

        /// <summary>
        /// Levels and nodes are read first. Then, for each non-custom level that has source-linked
        /// nodes, the source records are fetched and their names are applied to those nodes through
        /// ApplyLiveNames. This makes shown names follow the source.
        /// </summary>
        private async Task<HierarchyContext> LoadContextAsync(int orgId, int moduleId)
        {
            var levels = await _hierarchyRepo.GetLevelsAsync(orgId, moduleId).ConfigureAwait(false);
            var nodes = await _hierarchyRepo.GetNodesAsync(orgId, moduleId).ConfigureAwait(false);
            var context = new HierarchyContext(levels, nodes);

            foreach (var level in context.Levels.Where(l => l.SourceType != HierarchySourceType.Custom))
            {
                var sourced = context.Nodes.Where(n => n.LevelId == level.Id && n.SourceRecordId.HasValue).ToList();
                if (sourced.Any())
                {
                    var records = await _sourceRepo.GetActiveRecordsAsync(level, orgId,
                        sourced.Select(n => n.SourceRecordId.Value).ToList()).ConfigureAwait(false);
                    // The map holds only the records the repository returned for the requested
                    // ids.
                    var names = records.ToDictionary(r => r.Id, r => r.Name);
                    context.ApplyLiveNames(sourced, names);
                }
            }
            return context;
        }

        /// <summary>
        /// Opens a fresh connection per call and commits only after the work completes. If the work
        /// throws, Commit is skipped and disposing the uncommitted transaction rolls it back, and
        /// the exception reaches the caller's catch.
        /// </summary>
        private async Task<T> RunInTransactionAsync<T>(Func<MySql.Data.MySqlClient.MySqlConnection, MySql.Data.MySqlClient.MySqlTransaction, Task<T>> work)
        {
            using (var connection = new MySql.Data.MySqlClient.MySqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using (var transaction = await connection.BeginTransactionAsync().ConfigureAwait(false))
                {
                    var result = await work(connection, transaction).ConfigureAwait(false);
                    transaction.Commit();
                    return result;
                }
            }
        }

        #endregion
    }
}
