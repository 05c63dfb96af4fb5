using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ModuleHierarchy
{
    /// <summary>
    /// Full hierarchy of levels and nodes; nodes link to parents by id, so the tree is rebuilt from
    /// the flat list.
    /// </summary>
    public class HierarchyTreeResponseDto
    {
        /// <summary>
        /// Null when no level is marked as root.
        /// </summary>
        public int? RootLevelId { get; set; }

        public List<HierarchyLevelResponseDto> Levels { get; set; }

        public List<HierarchyNodeResponseDto> Nodes { get; set; }
    }

    public class HierarchyLevelResponseDto
    {
        public int LevelId { get; set; }

        public string Name { get; set; }

        public HierarchySourceType SourceType { get; set; }

        /// <summary>
        /// Together with SourceType and SourceModuleId, says where this level's node names come
        /// from.
        /// </summary>
        public string SourceKey { get; set; }

        public int? SourceModuleId { get; set; }

        public bool IsRoot { get; set; }

        public bool IsActive { get; set; }
    }

    public class HierarchyNodeResponseDto
    {
        public int NodeId { get; set; }

        public string Name { get; set; }

        public int? ParentNodeId { get; set; }

        public int LevelId { get; set; }

        /// <summary>
        /// Level of this node's children; null on a node with no child level.
        /// </summary>
        public int? ChildLevelId { get; set; }

        /// <summary>
        /// Row in the level's source module that this node stands for; IsSourceAvailable reports
        /// whether it still exists.
        /// </summary>
        public int? SourceRecordId { get; set; }

        public string Path { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Set when something uses the node, which matters before deleting or deactivating it.
        /// </summary>
        public bool IsUsed { get; set; }

        /// <summary>
        /// True when the node's <see cref="SourceRecordId"/> resolves to an
        /// existing row in the level's source module. False means the source
        /// row was deleted from the master module — the node is an orphan.
        /// Defaults to <c>true</c>.
        /// </summary>
        public bool IsSourceAvailable { get; set; } = true;
    }

    /// <summary>
    /// Site-scoped hierarchy tree: the tenant root level plus only the nodes it
    /// owns (where SourceRecordId = siteId).
    /// </summary>
    public class SiteHierarchyResponseDto
    {
        /// <summary>
        /// The tenant root level; Nodes hold only nodes owned by the site.
        /// </summary>
        public HierarchyLevelRefDto RootLevel { get; set; }

        /// <summary>
        /// Lists start empty so a site with no nodes or categories serializes as empty arrays
        /// rather than null.
        /// </summary>
        public List<SiteHierarchyNodeDto> Nodes { get; set; } = new List<SiteHierarchyNodeDto>();

        /// <summary>
        /// Every category of the site's module (mapped to a node or not).
        /// </summary>
        public List<HierarchyCategoryDto> Categories { get; set; } = new List<HierarchyCategoryDto>();

        /// <summary>
        /// Ids of categories that currently have no node bound.
        /// </summary>
        public List<int> UnmappedCategoryIds { get; set; } = new List<int>();
    }

    public class SiteHierarchyNodeDto
    {
        public int NodeId { get; set; }

        public string Name { get; set; }

        public int? ParentNodeId { get; set; }

        /// <summary>
        /// The level whose nodes this node's children belong to; null on a
        /// last-level node, which is the level that carries categories.
        /// </summary>
        public HierarchyLevelRefDto NextLevel { get; set; }

        /// <summary>
        /// Categories bound to this node (last-level nodes only).
        /// </summary>
        public List<int> CategoryIds { get; set; } = new List<int>();
    }

    public class HierarchyLevelRefDto
    {
        public int LevelId { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// A category of the resolved module (CategorySummary).
    /// </summary>
    public class HierarchyCategoryDto
    {
        public int CategoryId { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Categories affected by a change to a subtree.
    /// </summary>
    public class HierarchyImpactDto
    {
        public List<HierarchyCategoryDto> AffectedCategories { get; set; }
    }

    /// <summary>
    /// A category's live node placement, for ancestor-label display:
    /// the node and its full ancestor path.
    /// </summary>
    public class CategoryHierarchyNodeDto
    {
        /// <summary>
        /// Path carries the full ancestor chain, so labels can be shown without walking parents.
        /// </summary>
        public int NodeId { get; set; }

        public string Path { get; set; }
    }

    /// <summary>
    /// Flat site→category affiliation row: the site's module categories with
    /// their node binding (null = no node bound).
    /// </summary>
    public class SiteCategoryMappingRowDto
    {
        public int CategoryId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Null means the category has no node bound, matching UnmappedCategoryIds.
        /// </summary>
        public int? NodeId { get; set; }
    }
}
