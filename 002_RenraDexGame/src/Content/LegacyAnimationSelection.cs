/*
 * Builds an ordered list of candidate clip paths for one animation request. The list falls back
 * from the requested action to idle, walk, run and attack clips. Bodies 1–999 search monster
 * folders, and other bodies use the motion table and then body/weapon directories. When an
 * embedded clip exists, its marker ends the list.
 */
using RenraDex.Core.Content;
using RenraDex.Core.Models;
using RenraDex.Game.Rendering;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Content;

/// <summary>Ordered candidate resources for one character/weapon animation selection.</summary>
internal sealed class LegacyAnimationPlan {
    /// <summary>
    /// Sentinel entry that stands for the body's embedded clip rather than a file path.
    /// </summary>
    internal const string Embedded = "@body-embedded";
    internal string Key { get; }
    internal IReadOnlyList<string> Paths { get; }
    /// <summary>
    /// Key joins every candidate with newlines, so plans with the same ordered paths get equal
    /// keys.
    /// </summary>
    private LegacyAnimationPlan(List<string> paths) { Paths = paths.ToArray(); Key = string.Join('\n', paths); }
    internal static LegacyAnimationPlan Create(int body, int bodyCode, int weapon, string? resolvedFolder, AnimationType requested, int actionCode, int runCode, bool hasEmbedded, IReadOnlyDictionary<int, string> motions) {
        List<string> paths = new();
        void Add(AnimationType type, int action) {
            if (body is > 0 and < 1000) {
                string folder = resolvedFolder ?? body.ToString();
                paths.Add($"monster/{folder}/{action}.c3");
                if (!folder.EndsWith("N")) paths.Add($"monster/{folder}N/{action}.c3");
                // When the folder was remapped, the body's own numeric folders are still tried
                // after it.
                if (resolvedFolder != null && resolvedFolder != body.ToString()) {
                    paths.Add($"monster/{body}/{action}.c3");
                    paths.Add($"monster/{body}N/{action}.c3");
                }
                // Jump and combat types recurse into a generic fallback, and that call adds the
                // embedded marker, so these branches return early.
                if (type == AnimationType.Jump) { Add(AnimationType.Walk, 110); return; }
                bool isCombat = type is >= AnimationType.Attack2 and <= AnimationType.Attack3 or >= AnimationType.Defend and <= AnimationType.Wounded;
                if (isCombat) { Add(AnimationType.Attack1, 401); return; }
            } else {
                // Motion keys pack body, weapon and action: bodyCode 12, weapon 5 and action 100
                // give 12005100, followed by the weapon-less key 12000100.
                if (motions.TryGetValue(bodyCode * 1000000 + weapon * 1000 + action, out string? motion)) paths.Add(motion);
                if (weapon != 0 && motions.TryGetValue(bodyCode * 1000000 + action, out motion)) paths.Add(motion);
                bool special = type is AnimationType.Stand1 or AnimationType.Stand2 or AnimationType.GetDown;
                // With bodyCode 12, weapon 5 and action 100 on a non-stand type, this yields
                // "0012/005/100.c3" then "0012/000/100.c3".
                string directory = $"{(special ? 1 : 0)}{bodyCode:D3}";
                if (weapon != 0) paths.Add($"{directory}/{weapon:D3}/{action:D3}.c3");
                paths.Add($"{directory}/000/{action:D3}.c3");
            }
            if (hasEmbedded) paths.Add(Embedded);
        }
        Add(requested, actionCode);
        if (requested != AnimationType.Idle) Add(AnimationType.Idle, 100);
        Add(AnimationType.Walk, 110);
        Add(AnimationType.Run, runCode);
        Add(AnimationType.Attack1, 401);
        int embedded = paths.IndexOf(Embedded);
        // Candidates after the first embedded marker are dropped, leaving it as the final choice;
        // earlier duplicates are kept.
        if (embedded >= 0) paths.RemoveRange(embedded + 1, paths.Count - embedded - 1);
        return new LegacyAnimationPlan(paths);
    }
}

/// <summary>Loaded animation clip, or a request to use the body's embedded clip.</summary>
internal sealed record LegacyAnimationResult(LoadedAnimation? Animation, bool UseEmbedded = false);
