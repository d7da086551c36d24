/*
 * Loads a skill tree from JSON, checks it against a caller-supplied set of skill ids, and answers
 * lookups over the result. Parse deserializes leniently, enforces count and range limits class by
 * class, branch by branch and node by node, then walks each class's parent links depth-first to
 * reject dangling links and cycles. A tree is returned only when every check passes. DefaultClass,
 * Find and CanAssign read the validated Classes list, with "learned" acting as the reserved
 * fallback class id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraDex.Core.Models.Skills;

public sealed class SkillTreeDefinition
{
    public int SchemaVersion { get; set; } = 1;
    public string Notes { get; set; } = "";
    public List<string> Sources { get; set; } = [];
    public List<SkillTreeClass> Classes { get; set; } = [];

    /// <summary>
    /// knownSkills is read once into a set; every node's skill and any nonzero class icon must be
    /// in it. Any failed check throws InvalidDataException, so callers get either a fully checked
    /// tree or an exception.
    /// </summary>
    public static SkillTreeDefinition Parse(string json, IEnumerable<ushort> knownSkills)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            MaxDepth = 32
        };
        var parsed = JsonSerializer.Deserialize<SkillTreeDefinition>(json, options)
            ?? throw new InvalidDataException("Empty skill tree.");
        var known = knownSkills.ToHashSet();
        if (parsed.SchemaVersion != 1 || parsed.Classes is not { Count: >= 1 and <= 16 })
            throw new InvalidDataException("Expected schemaVersion 1 and 1-16 classes.");
        var classIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in parsed.Classes)
        {
            // The id "learned" is refused because DefaultClass returns it as the fallback when no
            // class matches. Class ids must be unique ignoring case.
            if (group is null || string.IsNullOrWhiteSpace(group.Id) ||
                !classIds.Add(group.Id) || string.Equals(group.Id, "learned", StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(group.Name) || group.Branches is not { Count: >= 1 and <= 32 } ||
                group.ProfessionMin < 0 || group.ProfessionMax > 255 || group.ProfessionMax < group.ProfessionMin)
                throw new InvalidDataException("Invalid or duplicate class definition.");
            // classSkills spans all branches of one class, so a skill may appear once per class
            // but can repeat in other classes. This uniqueness also keeps the ToDictionary below
            // from throwing on duplicate keys.
            var classSkills = new HashSet<ushort>();
            if (group.IconSkillId != 0 && !known.Contains(group.IconSkillId))
                throw new InvalidDataException($"Unknown class artwork in {group.Id}.");
            var branchIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var branch in group.Branches)
            {
                if (branch is null || string.IsNullOrWhiteSpace(branch.Id) ||
                    !branchIds.Add(branch.Id) || string.IsNullOrWhiteSpace(branch.Name) ||
                    branch.Nodes is not { Count: >= 1 and <= 64 })
                    throw new InvalidDataException($"Invalid branch in {group.Id}.");
                foreach (var node in branch.Nodes)
                {
                    // GuideLevel is nullable, and null matches neither bound, so a missing guide
                    // level passes. Kind is compared case-sensitively against the four allowed
                    // values.
                    if (node is null || !known.Contains(node.SkillId) ||
                        !classSkills.Add(node.SkillId) || node.Parents is null ||
                        node.PowerRank is < 1 or > 5 || node.GuideLevel is < 1 or > 255 ||
                        node.Kind is not ("Active" or "Support" or "Passive" or "XP"))
                        throw new InvalidDataException($"Invalid, unknown or duplicate skill in {group.Id}/{branch.Id}.");
                }
            }
            var nodes = group.Branches.SelectMany(b => b.Nodes)
                .ToDictionary(n => n.SkillId);
            var visited = new HashSet<ushort>();
            var visiting = new HashSet<ushort>();

            void Visit(ushort id)
            {
                // Parents must name skills in the same class, from any branch; a parent outside
                // the class is reported as dangling. visiting holds the current path. For example,
                // if A has parent B and B has parent A, Visit(A) marks A, Visit(B) marks B, then
                // Visit(A) cannot re-add A and throws Cycle.
                if (!nodes.TryGetValue(id, out var node))
                    throw new InvalidDataException($"Dangling link in {group.Id}: {id}.");
                if (visited.Contains(id))
                    return;
                if (!visiting.Add(id))
                    throw new InvalidDataException($"Cycle in {group.Id}: {id}.");
                foreach (var parent in node.Parents)
                    Visit(parent);
                // An id moves from visiting to visited only after all its parents finish, so a
                // shared ancestor reached from several children is skipped rather than reported as
                // a false cycle.
                visiting.Remove(id);
                visited.Add(id);
            }
            foreach (var id in nodes.Keys)
                Visit(id);
        }
        return parsed;
    }

    /// <summary>
    /// Classes with ProfessionMin 0 never match here, and when ranges overlap the first class in
    /// list order wins. For example, a class with range 10–15 is chosen for profession 12; if no
    /// class matches, "learned" is returned.
    /// </summary>
    public string DefaultClass(int profession) =>
        Classes.FirstOrDefault(c => c.ProfessionMin > 0 && profession >= c.ProfessionMin &&
                                    profession <= c.ProfessionMax)?.Id ?? "learned";

    /// <summary>
    /// Searches every class in order and returns the first node with the id, since one skill may
    /// sit in several classes.
    /// </summary>
    public SkillTreeNode? Find(ushort id) =>
        Classes.SelectMany(c => c.Branches).SelectMany(b => b.Nodes)
               .FirstOrDefault(n => n.SkillId == id);

    /// <summary>
    /// XP skills are never assignable. A skill found in the tree is assignable only when its Kind
    /// is Active or Support; a skill absent from the tree falls back to the catalog's IsPassive
    /// flag.
    /// </summary>
    public bool CanAssign(LearnedSpell? spell)
    {
        return spell is not null && !spell.Data.IsXpSkill &&
               (Find(spell.Data.ID)?.Kind is { } kind
                   ? kind is "Active" or "Support"
                   : spell.Data.IsPassive == false);
    }
}

public sealed class SkillTreeClass
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public ushort IconSkillId { get; set; }
    public int ProfessionMin { get; set; }
    public int ProfessionMax { get; set; }
    public List<SkillTreeBranch> Branches { get; set; } = [];
}

public sealed class SkillTreeBranch
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<SkillTreeNode> Nodes { get; set; } = [];
}

public sealed class SkillTreeNode
{
    public ushort SkillId { get; set; }
    public int? GuideLevel { get; set; }
    /// <summary>
    /// These defaults apply when the JSON omits the field, so a node without powerRank or kind
    /// passes validation as rank 1 Active.
    /// </summary>
    public int PowerRank { get; set; } = 1;
    public string Kind { get; set; } = "Active";
    public string RequirementNote { get; set; } = "Trainer, book or rebirth requirements apply.";
    public List<ushort> Parents { get; set; } = [];
}
