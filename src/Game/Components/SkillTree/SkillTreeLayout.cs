/*
 * Lays out a skill forest on a square canvas of Size pixels around Origin. The constructor first
 * builds groups and splits the full turn into angular sectors by leaf count. It then gives each
 * depth its own concentric ring, far enough out to keep neighbouring groups apart, and places
 * every skill on it. Last, it traces a polyline from each skill's parent to the skill. BuildGroup
 * and PlaceSector must run before the ring pass, because that pass reads their Depth, Angle,
 * Radius and Clearance; all id lookups ignore case.
 */
using OpenTK.Mathematics;

namespace RenlaLio.Game.Components.SkillTree;

public sealed class SkillTreeLayout {
    public const int Size = 3200;
    public static readonly Vector2i Origin = new(Size / 2, Size / 2);

    public sealed record Cluster(string Title, Vector2i Center, int Radius, string[] Skills);
    public readonly record struct Placement(Vector2i Position, int Cluster, float Angle);
    /// <summary>
    /// One node of the layout tree: a run of skills drawn on a small circle of Radius around
    /// Center, which sits on the ring at Orbit in direction Angle; Weight counts the leaf groups
    /// beneath it, at least 1.
    /// </summary>
    private sealed class Group {
        public Group Parent;
        public readonly List<string> Skills = [];
        public readonly List<Group> Children = [];
        public int Depth;
        public int Weight;
        public int Index;
        public float Angle;
        public float Radius;
        public float Orbit;
        public float Clearance;
        public Vector2i Center;
        /// <summary>
        /// Skills fan out starting from the side of the circle facing Origin: a half turn for one
        /// or two skills, five sixths of a turn otherwise.
        /// </summary>
        public float Sweep => Skills.Count <= 2 ? MathF.PI : MathF.PI / 3f * 5f;
    }


    private readonly Dictionary<string, SkillEntry> _skills;
    private readonly Dictionary<string, Placement> _nodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Child ids keyed by parent id; skills with a null parent are keyed under the empty string.
    /// </summary>
    private readonly Dictionary<string, string[]> _children;
    private readonly Dictionary<string, Vector2[]> _connections = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Group> _groupsBySkill = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Group> _groups = [];

    public IReadOnlyList<Cluster> Clusters { get; }
    public IReadOnlyDictionary<string, Placement> Nodes => _nodes;
    public IReadOnlyList<float> Rings { get; }
    public Vector2i Minimum { get; }
    public Vector2i Maximum { get; }

    public SkillTreeLayout(SkillEntry[] skills, SkillTreeKind kind) {
        // ToDictionary throws on two ids that differ only in case.
        _skills = skills.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
        _children = skills.GroupBy(s => s.ParentId ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(s => s.Id).ToArray(), StringComparer.OrdinalIgnoreCase);

        // A skill whose parent id is empty or unknown is a root, and each root starts its own
        // group tree at depth 1.
        var roots = skills.Where(s => string.IsNullOrEmpty(s.ParentId) || !_skills.ContainsKey(s.ParentId))
            .Select(s => BuildGroup(s.Id, null, 1))
        .ToArray();
        // Starts half a sector before -π/2 so the first root's sector is centred there; with 4
        // roots each sector is π/2 and the first spans -3π/4 to -π/4.
        float roots_start = -MathF.PI / 2f - MathF.PI / Math.Max(1, roots.Length);
        for (int i = 0; i < roots.Length; i++) {
            float end = roots_start + MathF.PI * 2f / roots.Length;
            PlaceSector(roots[i], roots_start, end);
            roots[i].Angle = -MathF.PI / 2f + i * MathF.PI * 2f / roots.Length;
            roots_start = end;
        }
        // Skills still ungrouped after the roots, whose parent chains never reach a root, are
        // grouped here in a narrow sector near angle π.
        foreach (var skill in skills.Where(s => !_groupsBySkill.ContainsKey(s.Id)).ToArray())
            PlaceSector(BuildGroup(skill.Id, null, 1), MathF.PI, MathF.PI + .2f);

        // orbits[d] and bands[d] hold the ring radius and clearance for depth d; index 0 is the
        // centre, with a band of 100.
        var orbits = new List<float> { 0 };
        var bands = new List<float> { 100 };
        for (int depth = 1; depth <= (_groups.Select(g => g.Depth).DefaultIfEmpty().Max()); depth++) {
            var groups = _groups.Where(g => g.Depth == depth).OrderBy(g => g.Angle).ToArray();
            float clearance = groups.Select(g => g.Clearance).DefaultIfEmpty().Max();
            // Minimum radius stacks this ring outside the previous ring's band, plus this depth's
            // widest clearance and 120 of spacing.
            float orbit = orbits[^1] + bands[^1] + clearance + 120;
            for (int i = 0; i < groups.Length; i++) for (int j = i + 1; j < groups.Length; j++) {
                float gap = MathF.Abs(groups[i].Angle - groups[j].Angle);
                gap = Math.Min(gap, MathF.PI * 2 - gap);
                // Two groups gap radians apart on a ring of radius R sit 2R·sin(gap/2) apart, so R
                // grows until that chord fits both radii plus 110; radii 85 and 85 at gap π/3 need
                // R ≥ 280, and the .001 floor avoids dividing by zero.
                orbit = Math.Max(orbit, (groups[i].Radius + groups[j].Radius + 110) / (2 * MathF.Sin(Math.Max(.001f, gap) / 2)));
            }
            orbits.Add(orbit); bands.Add(clearance);
            foreach (var group in groups) {
                group.Orbit = orbit;
                group.Center = Point(Origin, orbit, group.Angle);
                for (int i = 0; i < group.Skills.Count; i++) {
                    // Skill i sits at fraction i/(n-1) of Sweep; a single skill has radius 0 and
                    // lands on the group centre.
                    float angle = group.Angle + MathF.PI + group.Sweep * i / Math.Max(1, group.Skills.Count - 1);
                    _nodes.Add(group.Skills[i], new(Point(group.Center, group.Radius, angle), group.Index, angle));
                }
            }
        }
        Rings = orbits.Skip(1).ToArray();
        // Only multi-skill groups become clusters, titled by their last skill's name in upper
        // case, one word per line.
        Clusters = _groups.Where(g => g.Skills.Count > 1).Select(g => new Cluster(_skills[g.Skills[^1]].Name.ToUpperInvariant().Replace(" ", "\n"), g.Center, (int)g.Radius, g.Skills.ToArray())).ToArray();

        foreach (var s in skills) {
            var group = _groupsBySkill[s.Id];
            int i = group.Skills.IndexOf(s.Id);
            List<Vector2> path = [];
            // Later skills in a run connect along the group circle from the previous skill.
            if (i > 0) {
                float step = group.Sweep / (group.Skills.Count - 1);
                Arc(path, group.Center, group.Radius, group.Angle + MathF.PI + step * (i - 1), step);
            } else {
                var parent = group.Parent;
                if (parent != null) {
                    path.Add(_nodes[s.ParentId!].Position);
                    if (parent.Radius > 0) {
                        // Leaves the parent circle at its last skill's angle and spirals to the
                        // outward direction, widening by 85; q = p² slows the start and the
                        // smoothstep on q eases both ends.
                        float start = parent.Angle + MathF.PI + parent.Sweep, end = parent.Angle + MathF.PI * 2;
                        for (int i2 = 1; i2 <= 48; i2++) {
                            float p = i2 / 48f, q = p * p, s0 = q * q * (3 - 2 * q), a = start + (end - start) * s0;
                            path.Add(parent.Center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * (parent.Radius + 85 * p));
                        }
                    }
                    Line(path, Polar(parent.Orbit + bands[parent.Depth] + 20, parent.Angle));
                }
                // Radial leg from just outside the parent's band, or from the centre for roots, to
                // just inside this group's band, turning from the parent's angle to this one with
                // a smoothstep.
                float children_radius = parent == null ? 0 : parent.Orbit + bands[parent.Depth] + 20;
                float node_radius = group.Orbit - bands[group.Depth] - 20;
                for (int i2 = 0; i2 <= 48; i2++) {
                    float p = i2 / 48f, s0 = p * p * (3 - 2 * p), angle = parent == null ? group.Angle : parent.Angle + (group.Angle - parent.Angle) * s0;
                    path.Add(Polar(children_radius + (node_radius - children_radius) * p, angle));
                }
                Line(path, _nodes[s.Id].Position);
            }
            // Ends are set to the exact parent and node positions, which carry Point's integer
            // rounding; skills without a known parent start at Origin.
            path[0] = _skills.ContainsKey(s.ParentId ?? "") ? _nodes[s.ParentId!].Position : Origin;
            path[^1] = _nodes[s.Id].Position;
            _connections.Add(s.Id, path.ToArray());
        }
        // Bounding box of all nodes and Origin, with a 100 margin.
        var points = _nodes.Values.Select(n => n.Position).Append(Origin).ToArray();
        Minimum = new(points.Min(p => p.X) - 100, points.Min(p => p.Y) - 100);
        Maximum = new(points.Max(p => p.X) + 100, points.Max(p => p.Y) + 100);
    }

    /// <summary>
    /// Starts a group at id; from depth 3 on it keeps appending while the last skill has exactly
    /// one ungrouped child, up to six skills, whereas depths 1 and 2 hold one skill. Children of
    /// the last skill then recurse one depth down, so _groups fills in pre-order and Index is the
    /// position there.
    /// </summary>
    private Group BuildGroup(string id, Group parent, int depth) {
        var group = new Group { Parent = parent, Depth = depth, Index = _groups.Count };
        _groups.Add(group);
        while (!_groupsBySkill.ContainsKey(id)) {
            group.Skills.Add(id); _groupsBySkill[id] = group;
            if (depth <= 2 || group.Skills.Count == 6 || !_children.TryGetValue(id, out var next) || next.Length != 1 || _groupsBySkill.ContainsKey(next[0])) break;
            id = next[0];
        }
        if (_children.TryGetValue(group.Skills[^1], out var all)) foreach (string child in all.Where(c => !_groupsBySkill.ContainsKey(c))) group.Children.Add(BuildGroup(child, group, depth + 1));
        group.Weight = Math.Max(1, group.Children.Sum(g => g.Weight));
        // Spaces adjacent skills 85 apart as a chord, with the step capped at π/3; for two to six
        // skills the step is never below π/3, so this gives about 85.
        group.Radius = group.Skills.Count <= 1 ? 0 : Math.Max(85, 85f / (2 * MathF.Sin(Math.Min(MathF.PI / 3, group.Sweep / (group.Skills.Count - 1)) / 2)));
        group.Clearance = group.Radius == 0 ? 50 : group.Radius + (group.Children.Count == 0 ? 50 : 85);
        return group;
    }

    /// <summary>
    /// Points a group at its sector's middle and splits the sector among children by Weight; for
    /// sector 0..π with weights 1 and 3, they get 0..π/4 and π/4..π.
    /// </summary>
    private static void PlaceSector(Group group, float start, float end) {
        group.Angle = (start + end) / 2;
        float at = start;
        foreach (var child in group.Children) {
            float next = at + (end - start) * child.Weight / group.Weight;
            PlaceSector(child, at, next);
            at = next;
        }
    }
    /// <summary>
    /// Adds 8 evenly spaced points toward end after the current last point; an empty path just
    /// receives end.
    /// </summary>
    private static void Line(List<Vector2> path, Vector2 end) {
        if (path.Count == 0) { path.Add(end); return; }
        var start = path[^1];
        for (int i = 1; i <= 8; i++) path.Add(Vector2.Lerp(start, end, i / 8f));
    }
    private static void Arc(List<Vector2> path, Vector2i center, float radius, float start, float sweep) {
        // At least 12 steps, otherwise about 24 per radian, with both ends included.
        int steps = Math.Max(12, (int)(MathF.Abs(sweep) * 24));
        for (int i = 0; i <= steps; i++) {
            float angle = start + sweep * i / steps;
            path.Add(center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius);
        }
    }
    private static Vector2 Polar(float radius, float angle) => Origin + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
    private static Vector2i Point(Vector2i center, float radius, float angle) => center + new Vector2i((int)MathF.Round(MathF.Cos(angle) * radius), (int)MathF.Round(MathF.Sin(angle) * radius));

    /// <summary>
    /// True for leaves and for skills with more than one child; unknown ids count as leaves.
    /// </summary>
    public bool IsNotable(string id) => !_children.TryGetValue(id, out var children) || children.Length > 1;
    /// <summary>
    /// Throws KeyNotFoundException for an id not in the layout.
    /// </summary>
    public Vector2[] Connection(string id) => _connections[id];
    /// <summary>
    /// Yields id itself, then each parent in turn, stopping at an empty or unknown id or at one
    /// already seen, so a loop in parent links ends.
    /// </summary>
    public IEnumerable<string> Ancestors(string id) {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (!string.IsNullOrEmpty(id) && visited.Add(id) && _skills.TryGetValue(id, out var skill)) {
            yield return id;
            id = skill.ParentId!;
        }
    }
}
