using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.BLL
{
    // A snapshot of one module's hierarchy configuration: levels, nodes, the
    // live names of sourced nodes, and the nodes that lost their source record.
    internal sealed class HierarchyContext
    {
        private const string PathSeparator = " / ";

        // Nodes whose sourced reference is missing - their name stays as stored.
        public HashSet<int> UnavailableNodeIds { get; } = new HashSet<int>();

        public HierarchyContext(List<ModuleHierarchyLevelDbo> levels, List<ModuleHierarchyNodeDbo> nodes)
        {
            Levels    = levels ?? new List<ModuleHierarchyLevelDbo>();
            Nodes     = nodes ?? new List<ModuleHierarchyNodeDbo>();
            LevelsById = Levels.ToDictionary(l => l.Id);
            // ToDictionary throws if two levels or two nodes share an Id, so the lists must hold
            // unique ids.
            NodesById  = Nodes.ToDictionary(n => n.Id);
            // Null when no active root level exists; callers must handle that.
            RootLevel  = Levels.FirstOrDefault(l => l.IsRoot && l.Status == RecordStatus.Active);
        }

        public List<ModuleHierarchyLevelDbo> Levels { get; }
        public List<ModuleHierarchyNodeDbo>  Nodes  { get; }

        public Dictionary<int, ModuleHierarchyLevelDbo> LevelsById { get; }
        public Dictionary<int, ModuleHierarchyNodeDbo>  NodesById  { get; }
        public ModuleHierarchyLevelDbo RootLevel { get; }

        // "12/7/3" -> {12, 7, 3}
        public static List<int> PathIds(string path)
        {
            var ids = new List<int>();
            if (string.IsNullOrEmpty(path)) return ids;
            // Non-numeric parts are skipped rather than failing, so "12/x/3" gives {12, 3}.
            foreach (var part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int id;
                if (int.TryParse(part, out id)) ids.Add(id);
            }
            return ids;
        }

        // Sourced nodes take their name from the live source row rather than the
        // stored Name. A missing source flags the node as unavailable.
        public void ApplyLiveNames(
            IEnumerable<ModuleHierarchyNodeDbo> sourcedNodes,
            Dictionary<int, string> liveNames)
        {
            foreach (var node in sourcedNodes)
            {
                string name;
                // Every sourced node must carry a SourceRecordId, or .Value throws. The name is
                // written onto the node object itself, so NodesById and ReadablePath see the live
                // name too.
                if (liveNames.TryGetValue(node.SourceRecordId.Value, out name)) node.Name = name;
                else UnavailableNodeIds.Add(node.Id);
            }
        }

        public string ReadablePath(string path)
        {
            // Ids with no node are dropped. If 99 is unknown, "12/99/3" reads "Name12 / Name3".
            return string.Join(PathSeparator,
                PathIds(path).Where(id => NodesById.ContainsKey(id))
                             .Select(id => NodesById[id].Name));
        }

        public bool IsActiveLevel(int levelId)
        {
            ModuleHierarchyLevelDbo level;
            return LevelsById.TryGetValue(levelId, out level) && level.Status == RecordStatus.Active;
        }

        public bool HasLevelNamed(string name, int excludedLevelId)
        {
            // Inactive levels are checked too, so an inactive level's name still counts as taken.
            // Only the level being edited is excluded.
            return Levels.Any(l => l.Id != excludedLevelId &&
                                   string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool HasActiveValues(int levelId)
        {
            return Nodes.Any(n => n.LevelId == levelId && n.Status == RecordStatus.Active);
        }

        public bool IsActiveNextLevel(int levelId)
        {
            return Nodes.Any(n => n.ChildLevelId == levelId && n.Status == RecordStatus.Active);
        }

        public bool HasActiveChildren(int nodeId)
        {
            return Nodes.Any(n => n.ParentNodeId == nodeId && n.Status == RecordStatus.Active);
        }

        // "Same parent node" is exact: only a child of that parent competes, never
        // a node that merely shares the path prefix.
        //
        // For sourced nodes the match is the source id; a name comparison is used
        // only when no source id is known, so a renamed source record keeps
        // matching its existing node.
        public ModuleHierarchyNodeDbo FindSibling(int levelId, int? parentNodeId, string name, int? sourceRecordId)
        {
            // Nullable equality makes two null parents equal, so top-level nodes compete with each
            // other as siblings.
            return Nodes.FirstOrDefault(n =>
                n.LevelId == levelId &&
                n.ParentNodeId == parentNodeId &&
                (sourceRecordId.HasValue
                    ? n.SourceRecordId == sourceRecordId
                    : (!n.SourceRecordId.HasValue &&
                       string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase))));
        }

        public List<int> ActiveNodeWithDescendants(ModuleHierarchyNodeDbo node)
        {
            // The node counts as its own branch because its path starts with itself, so its id is
            // in the result when active.
            return Nodes.Where(n => n.Status == RecordStatus.Active && IsInBranch(n, node))
                        .Select(n => n.Id)
                        .ToList();
        }

        public List<int> ActiveNodesAtLevelWithDescendants(int levelId)
        {
            var atLevel = Nodes.Where(n => n.LevelId == levelId && n.Status == RecordStatus.Active).ToList();
            // A descendant under several level nodes is listed once, because each node is tested
            // once against all tops.
            return Nodes.Where(n => n.Status == RecordStatus.Active &&
                                    atLevel.Any(top => IsInBranch(n, top)))
                        .Select(n => n.Id)
                        .ToList();
        }

        private static bool IsInBranch(ModuleHierarchyNodeDbo node, ModuleHierarchyNodeDbo top)
        {
            // A node with an empty path never heads a branch, and a node with a null path never
            // belongs to one.
            return !string.IsNullOrEmpty(top.Path) && node.Path != null &&
                   node.Path.StartsWith(top.Path, StringComparison.Ordinal);
        }
    }
}
