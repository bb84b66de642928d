using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>
    /// Plans, mappings and conflicts are cached on each item. RecomputeAll must run again after the
    /// host context, the maps or the options change, or the items keep stale results.
    /// </summary>
    public sealed class RunWorkspaceSession
    {
        /// <summary>Loaded run templates. Source of truth.</summary>
        public List<RunBatchItem> Items = new List<RunBatchItem>();

        // --- host context (refreshed at open / Rescan) ---
        public List<string> HostTypeNames = new List<string>();
        /// <summary>Host conduit type options (pipe and/or RaceWay) loaded from the host.</summary>
        public List<HostConduitType> HostTypes = new List<HostConduitType>();

        /// <summary>Host levels by Id+Elevation for the level-by-elevation remap. Loaded at
        /// open / Rescan.</summary>
        public List<LevelInfo> HostLevels = new List<LevelInfo>();
        public List<HostConduitSeg> HostIndex = new List<HostConduitSeg>();
        /// <summary>
        /// Levels whose elevations differ by up to 1 ft count as the same when remapping by
        /// elevation.
        /// </summary>
        public double LevelElevTolFeet = 1.0;                 // 1 ft, internal feet
        /// <summary>
        /// 0.125 / 12 = 0.0104167 ft.
        /// </summary>
        public double ConflictPointTolFeet = (0.125 / 12.0); // 1/8" conflict point tol (internal feet)
        public double ConflictDiameterTolFeet = (0.125 / 12.0); // 1/8" conflict diameter tol (internal feet)

        // --- run options ---
        public RunSourceKind SourceKind;
        public long SelectedLinkInstanceId;
        public string SelectedLinkName;
        public RunScope Scope;
        public PlacementMode Placement;
        public BatchTransformMode BatchMode = BatchTransformMode.WholeBatch;
        public double RotationDeg;
        public bool Mirror;
        public bool Reverse;
        public bool HasPickedPoint;
        public Vec3 PickedPoint;
        /// <summary>
        /// Offsets stay as text until TryOffset. An unparsable field makes the whole offset fail.
        /// </summary>
        public string OffsetX = "0", OffsetY = "0", OffsetZ = "0"; // feet, parsed at Run

        // --- overrides ---
        public bool OverrideType;
        public string OverrideTypeName;
        public bool OverrideDia;
        public string OverrideDiaInchesText; // inches, parsed at Run
        public bool ConnectEnds;
        /// <summary>
        /// When true, CheckGroupsAllOrNothing passes every group unchecked.
        /// </summary>
        public bool GroupIndividualControl; // a group may rebuild a subset ("every member or none")

        // --- conflict ---
        public ConflictBehavior ConflictBehavior;

        // --- batch control / filter ---
        public BatchCommitPolicy CommitPolicy = BatchCommitPolicy.ContinueOnFailure;
        public string Search;
        public int StatusFilter;
        public bool AdvancedExpanded;

        /// <summary>Reviewer-confirmed type map: template type name → type to place it on, for
        /// created review items (exact name match). Empty until the reviewer confirms the right
        /// host type per item, so nothing host-changing auto-applies.</summary>
        public Dictionary<string, string> UserTypeMap = new Dictionary<string, string>();
        /// <summary>Type NAME -> host conduit TYPE ELEMENT ID, the Id-precise mirror of
        /// <see cref="UserTypeMap"/>. The rebuild plan's host type is matched by Id, since two
        /// host types may share a Name and a Name lookup would grab whichever comes first.</summary>
        public Dictionary<string, long> UserTypeIdMap = new Dictionary<string, long>();

        /// <summary>Reviewer-confirmed level map: template level name → host-local level name
        /// (exact). Levels are never auto-created; empty until confirmed.</summary>
        public Dictionary<string, string> UserLevelMap = new Dictionary<string, string>();

        /// <summary>Review Required templates the reviewer has approved for rebuild. Session-only,
        /// keyed by TemplateId. Approval does not bypass conflict blocking
        /// (<see cref="IsRebuildReady"/>).</summary>
        public HashSet<string> ApprovedReviewTemplateIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Process-local, session-scoped extension-analysis state.</summary>
        public AdaptiveToolsState Adaptive = new AdaptiveToolsState();

        /// <summary>A template may be placed if its review is READY, or REVIEW REQUIRED while the
        /// reviewer has approved this exact template. Ready rows never need approval.</summary>
        public bool IsRebuildReady(RunBatchItem it)
        {
            if (it == null) return false;
            // Status depends on ConflictBehavior, so changing the conflict setting can block an
            // approved item without touching its approval. Approval is keyed by TemplateId, so
            // items sharing one TemplateId share one approval.
            RunReviewStatus s = it.Status(ConflictBehavior);
            if (s == RunReviewStatus.Ready) return true;
            return s == RunReviewStatus.ReviewRequired
                && it.Template != null
                && ApprovedReviewTemplateIds.Contains(it.Template.TemplateId);
        }

        /// <summary>True only for an item whose template the user has approved.</summary> 
        public bool IsReviewApproved(RunBatchItem it)
            => it != null && it.Template != null && ApprovedReviewTemplateIds.Contains(it.Template.TemplateId);

        /// <summary>World anchor of the whole batch = AnchorWorld of the first selected rebuildable
        /// template (list order). Zero if nothing rebuildable is selected.</summary>
        public Vec3 BatchAnchorWorld()
        {
            // The first match in list order wins. Deselecting or reordering that item moves the
            // anchor for the whole batch.
            foreach (var b in Items)
                if (b != null && b.Selected && b.Template != null && b.Template.IsRebuildable)
                    return b.Template.AnchorWorld;
            return Vec3.Zero;
        }

        /// <summary>Placement offset from the three string fields (feet; exact parser).</summary>
        public bool TryOffset(out Vec3 offset)
        {
            // The offset is zeroed before parsing, so a failure returns Zero even when X or Y
            // already parsed. All three fields must parse.
            offset = Vec3.Zero;
            if (!OffsetParser.TryParseFeet(OffsetX, out double x)) return false;
            if (!OffsetParser.TryParseFeet(OffsetY, out double y)) return false;
            if (!OffsetParser.TryParseFeet(OffsetZ, out double z)) return false;
            offset = new Vec3(x, y, z);
            return true;
        }

        /// <summary>The template with the reviewer-confirmed type/level maps applied to the run
        /// and to every segment, or the template itself when nothing is confirmed.</summary>
        public ConduitRunTemplate EffectiveTemplate(RunBatchItem it)
        {
            ConduitRunTemplate t = it?.Template;
            if (t == null) return null;
            // With no confirmations the same instance is returned, so callers must not modify the
            // result.
            bool mapT = UserTypeMap.Count > 0, mapL = UserLevelMap.Count > 0;
            if (!mapT && !mapL) return t; // no confirmation → exactly as saved, no clone
            // Remap on a CLONE — Items[i].Template stays the raw loaded template, so dropping
            // a confirmation can't leave a stale remap.
            ConduitRunTemplate r;
            // The JSON round trip is the deep copy. If it throws, the unmapped original is
            // returned and the caller cannot tell.
            try { r = ConduitRunTemplate.FromJson(t.ToJson()); } catch { return t; }
            // Blank names are skipped. Lookup uses the default string comparer, so it is ordinal
            // and case-sensitive.
            if (mapT && !string.IsNullOrWhiteSpace(r.ConduitTypeName)
                && UserTypeMap.TryGetValue(r.ConduitTypeName, out string nt))
                r.ConduitTypeName = nt;
            if (mapL && !string.IsNullOrWhiteSpace(r.LevelName)
                && UserLevelMap.TryGetValue(r.LevelName, out string nl))
                r.LevelName = nl;
            // Each segment maps only its own name. A segment with a null name stays null and does
            // not take the mapped run name.
            foreach (TemplateSegment s in r.Segments)
            {
                if (s == null) continue;
                if (mapT && !string.IsNullOrWhiteSpace(s.ConduitTypeName)
                    && UserTypeMap.TryGetValue(s.ConduitTypeName, out string st))
                    s.ConduitTypeName = st;
                if (mapL && !string.IsNullOrWhiteSpace(s.LevelName)
                    && UserLevelMap.TryGetValue(s.LevelName, out string sl))
                    s.LevelName = sl;
            }
            return r;
        }

        /// <summary>Id-precise host type for planning/conflicts: the element Id mapped from the
        /// (pre-confirmation) template's recorded type NAME, or 0 if unmappable. The name→Id map
        /// lives in UserTypeIdMap; the name→name map in UserTypeMap keeps driving the local name.</summary>
        public long MappedHostTypeId(ConduitRunTemplate original)
        {
            // Returns 0 (unmapped) when no Id confirmation exists.
            if (original == null || UserTypeIdMap == null || UserTypeIdMap.Count == 0) return 0;
            // The first recorded name some segment carries — the segment's own type, else the
            // whole-run type.
            string name = FirstRecordedTypeName(original);
            return (name != null && UserTypeIdMap.TryGetValue(name, out long id)) ? id : 0;
        }

        private static string FirstRecordedTypeName(ConduitRunTemplate t)
        {
            if (t == null) return null;
            if (t.Segments != null)
                foreach (TemplateSegment s in t.Segments)
                    if (s != null)
                    {
                        // ?? only catches null. A whitespace-only segment name does not fall back
                        // to the run name, and that segment is passed over.
                        string n = s.ConduitTypeName ?? t.ConduitTypeName;
                        if (!string.IsNullOrWhiteSpace(n)) return n;
                    }
            // Reached when there are no segments or none carries a usable name.
            return string.IsNullOrWhiteSpace(t.ConduitTypeName) ? null : t.ConduitTypeName;
        }

        /// <summary>Placement context shared by every item.</summary>
        public RunPlacementContext ContextFor(ConduitRunTemplate effective)
        {
            // The result is ignored, so an unparsable offset places with a zero offset.
            TryOffset(out Vec3 off);
            var ctx = new RunPlacementContext
            {
                Mode = Placement,
                BatchMode = BatchMode,
                BatchAnchorWorld = BatchAnchorWorld(),
                PickedPoint = PickedPoint,
                Offset = off,
                RotationDeg = RotationDeg,
                Mirror = Mirror,
                Reverse = Reverse
            };
            // A blank override name leaves the template types in force.
            if (OverrideType && !string.IsNullOrWhiteSpace(OverrideTypeName))
                ctx.OverrideConduitTypeName = OverrideTypeName;
            // InvariantCulture: "1.5" parses and "1,5" fails. Zero or negative leaves the diameter
            // unchanged. Example: 0.75 in / 12 = 0.0625 ft.
            if (OverrideDia &&
                double.TryParse(OverrideDiaInchesText, NumberStyles.Float, CultureInfo.InvariantCulture, out double inches)
                && inches > 0)
            {
                ctx.OverrideDiameterFeet = inches / 12.0;
            }
            return ctx;
        }

        public void RecomputeAll()
        {
            foreach (var b in Items)
            {
                if (b == null || b.Template == null) continue;
                // Analysis runs on the raw template with the maps passed in, so it sees the
                // recorded names.
                b.Mapping = RunMapping.Analyze(b.Template, HostTypeNames, HostLevels,
                    LevelElevTolFeet, UserTypeMap, UserLevelMap);
                if (!b.Template.IsRebuildable)
                {
                    // Cleared so a template that stopped being rebuildable does not keep an old
                    // plan or conflict.
                    b.Plan = null; b.Conflict = null;
                    continue;
                }
                ConduitRunTemplate eff = EffectiveTemplate(b);
                RunPlacementContext ctx = ContextFor(eff);
                b.Plan = RunRebuildPlanner.Plan(eff, RunPlacement.ComputeOptions(eff, ctx));
                // Taken from the raw template, not eff, so the Id lookup uses the recorded type
                // name.
                if (b.Plan != null) b.Plan.HostTypeElementId = MappedHostTypeId(b.Template);
                // Conflict detection runs only for a buildable plan. Otherwise Conflict is null.
                b.Conflict = (b.Plan != null && b.Plan.CanBuild)
                    ? ConflictDetection.Detect(b.Plan, HostIndex, ConflictPointTolFeet, ConflictDiameterTolFeet)
                    : null;
            }
        }

        public BatchSummary Summary() => BatchSummary.Of(Items, ConflictBehavior);

        /// <summary>Add library route(s) into the batch as pre-selected items tagged with the
        /// library source. An item whose TemplateId is already loaded is NOT duplicated;
        /// the result carries its name and the existing item (focus it, user can Reload to pick
        /// up edits).</summary>
        public LibraryLoadResult AddLibraryRoutes(IEnumerable<ConduitRunTemplate> templates)
        {
            var res = new LibraryLoadResult();
            if (templates == null) return res;
            foreach (ConduitRunTemplate t in templates)
            {
                if (t == null) continue;
                // Ordinal TemplateId match. A blank TemplateId never matches, so such templates
                // are always added. A repeat inside the same input is caught once its first copy
                // is added.
                RunBatchItem existing = FindLoaded(t.TemplateId);
                if (existing != null)
                {
                    res.AlreadyLoadedNames.Add(existing.Name ?? t.Name);
                    // Only the first already-loaded item is focused.
                    if (res.FocusItem == null) res.FocusItem = existing;
                    continue;
                }
                var it = new RunBatchItem { Template = t, SourceLabel = "Library", Selected = true };
                Items.Add(it);
                res.AddedNames.Add(t.Name);
            }
            return res;
        }

        /// <summary>Loaded item carrying this library TemplateId, or null.</summary>
        public RunBatchItem FindLoaded(string templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId)) return null;
            foreach (var b in Items)
                if (b != null && b.Template != null
                    && string.Equals(b.Template.TemplateId, templateId, StringComparison.Ordinal))
                    return b;
            return null;
        }

        /// <summary>Saveable selected items: valid TemplateId, rebuildable, none unsupported.</summary> 
        public List<RunBatchItem> SaveableSelected()
            => Items.Where(i => i != null && i.Selected && i.Template != null
                && i.Template.IsRebuildable && !i.Template.ContainsUnsupported
                && !string.IsNullOrWhiteSpace(i.Template.TemplateId)).ToList();

        /// <summary>At least one selected saveable item (Save vs Save Selected enablement).</summary> 
        public bool CanSaveSelected() => SaveableSelected().Count > 0;

        /// <summary>Add a whole route group: each member becomes a pre-selected item tagged with
        /// the group. The batch switches to whole-batch placement and an all-or-nothing commit.
        /// When the group is already loaded, the existing copy is focused instead.</summary>
        public LibraryLoadResult AddLibraryGroup(ConduitRouteGroup group)
        {
            var res = new LibraryLoadResult();
            if (group == null) return res;
            RunBatchItem existing = FindLoadedGroup(group.GroupId);
            // Dedupe is by GroupId only. Members are not checked with FindLoaded, so a template
            // already loaded on its own is added again as a group member.
            if (existing != null) // NOT the unsafe template merge: focus + Reload instead
            {
                res.AlreadyLoadedNames.Add(group.Name ?? existing.GroupName ?? "(group)");
                res.FocusItem = existing;
                return res;
            }
            if (group.Members != null)
            {
                foreach (ConduitRunTemplate t in group.Members)
                {
                    if (t == null) continue;
                    Items.Add(new RunBatchItem
                    {
                        Template = t,
                        SourceLabel = "Group: " + (group.Name ?? "(group)"), // column attribution fallback
                        GroupId = group.GroupId,
                        GroupName = group.Name,
                        Selected = true // ALL loaded & preview-checked on
                    });
                }
            }
            // The name is reported and the modes switch even when Members is null or empty.
            res.AddedNames.Add(group.Name ?? "(group)");
            // These switch the whole session, including items loaded before the group.
            BatchMode = BatchTransformMode.WholeBatch; // a group rebuilds as ONE placement unit
            CommitPolicy = BatchCommitPolicy.AllOrNothing;
            return res;
        }

        /// <summary>Loaded item carrying this group's GroupId, or null.</summary>
        public RunBatchItem FindLoadedGroup(string groupId)
        {
            // A blank GroupId never matches, so a group without one is always added fresh.
            if (string.IsNullOrWhiteSpace(groupId)) return null;
            foreach (var b in Items)
                if (b != null && string.Equals(b.GroupId, groupId, StringComparison.Ordinal))
                    return b;
            return null;
        }

        /// <summary>Loaded members of one group, preview (list) order.</summary>
        public List<RunBatchItem> GroupMembers(string groupId)
            => Items.Where(i => i != null && string.Equals(i.GroupId, groupId, StringComparison.Ordinal)).ToList();

        public List<string> LoadedGroupIds()
        {
            var ids = new List<string>();
            foreach (var b in Items)
                if (b != null && b.InGroup && !ids.Contains(b.GroupId)) ids.Add(b.GroupId);
            return ids;
        }

        /// <summary>Selected members that are not rebuild-ready (blocked-by-conflict members
        /// count too).</summary>
        public List<RunBatchItem> GroupBlockers(string groupId)
            => GroupMembers(groupId).Where(i => i.Selected && !IsRebuildReady(i)).ToList();

        /// <summary>Group all-or-nothing gate: a group with any selected member fails when a
        /// member is deselected or not rebuild-ready. GroupIndividualControl = true is the
        /// explicit opt-out.</summary>
        public GroupGateResult CheckGroupsAllOrNothing()
        {
            if (GroupIndividualControl) return GroupGateResult.Pass();
            foreach (string gid in LoadedGroupIds())
            {
                List<RunBatchItem> members = GroupMembers(gid);
                // A group with no selected member is left out of this Run entirely.
                if (!members.Any(m => m.Selected)) continue; // group irrelevant to this Run
                // Not-selected loaded members are never silently left out: an all-or-nothing
                // run that omits a member would leave a hole in the group.
                List<RunBatchItem> unselected = members.Where(m => !m.Selected).ToList();
                List<RunBatchItem> blockers = GroupBlockers(gid);
                if (unselected.Count == 0 && blockers.Count == 0) continue;
                var infos = new List<GroupBlockerInfo>();
                // Blockers are listed before unselected members.
                foreach (RunBatchItem b in blockers)
                    infos.Add(new GroupBlockerInfo
                    {
                        Member = b.Name ?? "(unnamed)",
                        Category = RunReviewReason.Category(b, ConflictBehavior),
                        Reason = RunReviewReason.Describe(b, ConflictBehavior)
                    });
                foreach (RunBatchItem o in unselected)
                    infos.Add(new GroupBlockerInfo
                    {
                        Member = o.Name ?? "(unnamed)",
                        Category = "Not selected",
                        Reason = "Not selected — a group rebuilds all-or-nothing."
                    });
                // Only the first failing group, in load order, is reported.
                return GroupGateResult.Blocked(members[0].GroupName ?? "(group)", infos);
            }
            return GroupGateResult.Pass();
        }
    }

    /// <summary>One group member blocking a group all-or-nothing gate.</summary>
    public sealed class GroupBlockerInfo
    {
        public string Member;
        public string Category;
        public string Reason;
    }

    /// <summary>Result of the group all-or-nothing gate (plain data, no Autodesk types).</summary>
    public sealed class GroupGateResult
    {
        public bool Ok;
        public string GroupName;
        public List<GroupBlockerInfo> Blockers = new List<GroupBlockerInfo>();

        /// <summary>Blockers counted per category, most frequent first.</summary>
        public List<KeyValuePair<string, int>> CountsByCategory()
        {
            var order = new List<string>();
            var counts = new Dictionary<string, int>();
            foreach (GroupBlockerInfo b in Blockers)
            {
                // The same "Other" fallback is used in DetailText, so the category counts and the
                // listed members line up.
                string c = b.Category ?? "Other";
                // order keeps each category once, in first-seen order.
                if (!counts.ContainsKey(c)) { counts[c] = 0; order.Add(c); }
                counts[c]++;
            }
            // List.Sort is unstable, so categories with equal counts may not keep their first-seen
            // order.
            order.Sort((a, b) => counts[b].CompareTo(counts[a]));
            var result = new List<KeyValuePair<string, int>>(order.Count);
            foreach (string c in order) result.Add(new KeyValuePair<string, int>(c, counts[c]));
            return result;
        }

        /// <summary>Every named reason for the dialog.</summary>
        public List<string> ReasonLines()
        {
            var lines = new List<string>();
            foreach (GroupBlockerInfo b in Blockers)
                lines.Add((b.Member ?? "(unnamed)") + " — " + b.Reason);
            return lines;
        }

        /// <summary>Full detail: every blocker grouped by category for the clipboard.</summary>
        public string DetailText()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Route group '" + (GroupName ?? "(group)") + "' cannot rebuild all-or-nothing.");
            sb.AppendLine(Blockers.Count + " member(s) block it:");
            foreach (KeyValuePair<string, int> cat in CountsByCategory())
            {
                sb.AppendLine();
                sb.AppendLine(cat.Key + " (" + cat.Value + "):");
                foreach (GroupBlockerInfo b in Blockers)
                    if ((b.Category ?? "Other") == cat.Key)
                        sb.AppendLine("  • " + (b.Member ?? "(unnamed)") + " — " + b.Reason);
            }
            return sb.ToString();
        }

        public static GroupGateResult Pass() => new GroupGateResult { Ok = true };
        public static GroupGateResult Blocked(string name, List<GroupBlockerInfo> blockers)
            => new GroupGateResult { Ok = false, GroupName = name, Blockers = blockers ?? new List<GroupBlockerInfo>() };
    }
}
