/*
 * Builds the hover tooltip for one status icon and chooses where it sits in the viewport. Build
 * looks up the definition, checks that it is still active and keeps only the status bits currently
 * set. From those bits it reads remaining times and any stored metadata, and it adds a description
 * and PK points where they apply. FormatTime turns the longest remaining time into text, and
 * Layout places a box of the measured size beside the mouse, flipping it to stay on screen.
 */
using System.Globalization;
using RenraDex.Core.Models.Entities;

namespace RenraDex.Game.UI;

/// <summary>Description, details and time remaining shown for one status icon.</summary>
public sealed record PlayerStatusTooltipContent(string Title, string Description,
    IReadOnlyList<string> Details, string RemainingText);

/// <summary>
/// Stateless helpers that read the player on every call, so each tooltip reflects the player at the
/// moment it is built.
/// </summary>
public static class PlayerStatusTooltip
{
    public static PlayerStatusTooltipContent? Build(Player? player, string key,
        double nowSeconds)
    {
        var definition = PlayerStatusIcons.Find(key);
        // Returns null for an unknown key, a null player or a status that is no longer active, for
        // example when it expires while the pointer still hovers.
        if (player is null || definition is null || !definition.IsActive(player))
            return null;
        var details = new List<string>();
        // Indices below 64 are tested against the StatusFlags bitmask and higher ones against
        // SkillStatuses, so only bits currently set add timers or details.
        int[] bits = definition.StatusBits
            .Where(bit => bit < 64 ? (player.StatusFlags & (1UL << bit)) != 0 :
                player.SkillStatuses.Contains(bit)).ToArray();
        double? remaining = null;
        if (bits.Length > 0)
        {
            var remainingValues = bits.Select(bit => player.SkillStatuses.RemainingSeconds(
                (SkillStatusFlag)bit, nowSeconds)).ToArray();
            // A time is shown only when every set bit reports one, and then the longest wins: 30
            // and 45 seconds give 45. If any is null, the result is Unknown.
            if (remainingValues.All(val => val.HasValue))
                remaining = remainingValues.Max(val => val!.Value);
        }
        foreach (int bit in bits)
        {
            // A bit with no stored metadata adds no detail lines.
            if (player.SkillStatuses.GetMetadata((SkillStatusFlag)bit) is not
                { } metadata) continue;
            // Bit 93 also reports its metadata amount with thousands grouping, so 12345 is shown
            // as "12,345".
            if (bit == 93)
                details.Add("Absorption remaining: " + metadata.Amount.ToString(
                    "N0", CultureInfo.InvariantCulture));
            if (metadata.Rank > 0)
                details.Add("Skill rank: " + metadata.Rank.ToString(
                    CultureInfo.InvariantCulture));
        }
        // The three name-colour statuses show the player's PK points instead of skill metadata.
        if (key is "blue-name" or "red-name" or "black-name")
            details.Add("PK points: " + player.PKPoints.ToString(
                CultureInfo.InvariantCulture));
        return new(definition.Name, Description(key),
            details.Distinct().ToArray(), "Time remaining: " + FormatTime(remaining));
    }

    private static string FormatTime(double? remaining)
    {
        // A null, NaN or infinite time is reported as Unknown.
        if (remaining is not { } value || !double.IsFinite(value)) return "Unknown";
        // Negative times clamp to zero and partial seconds round up, so 59.2 becomes 60, which is
        // shown as "1:00".
        long whole = (long)Math.Ceiling(Math.Clamp(value, 0, uint.MaxValue));
        long days = whole / 86_400, hours = whole / 3600 % 24,
            minutes = whole / 60 % 60, seconds = whole % 60;
        // Days switch to a padded clock, so 90061 gives "1d 01:01:01". Under an hour shows m:ss,
        // and otherwise h:mm:ss, so 3725 gives "1:02:05".
        return days > 0 ? FormattableString.Invariant(
            $"{days}d {hours:00}:{minutes:00}:{seconds:00}")
            : whole < 3600 ? FormattableString.Invariant($"{minutes}:{seconds:00}")
            : FormattableString.Invariant($"{hours}:{minutes:00}:{seconds:00}");
    }

    /// <summary>
    /// Keys without their own text fall back to a generic sentence.
    /// </summary>
    private static string Description(string key) => key switch
    {
        "stigma" => "Increases physical attack.",
        "magic-shield" => "Increases physical defense.",
        "star-of-accuracy" => "Improves attack accuracy.",
        "invisibility" => "An invisibility effect is active.",
        "azure-shield" => "Absorbs incoming damage.",
        "poisoned" => "Poison damage is applied over time.",
        "dodge" => "Increases your ability to dodge attacks.",
        "shield-block" => "Enhances your shield's blocking ability.",
        "defensive-stance" => "A protective combat stance is active.",
        "magic-defender" => "Protection against magic attacks is active.",
        "cyclone" => "Increases attack and movement speed.",
        "superman" => "Increases physical damage.",
        "fly" => "Your character is flying.",
        "fatal-strike" => "Empowers strikes against monsters.",
        "shuriken-vortex" => "A spinning blade attack is active.",
        "poison-star" => "A Poison Star restriction is active.",
        "frozen" => "Your character is frozen.",
        "cursed" => "A curse is affecting your character.",
        "heavens-blessing" => "Heaven's Blessing benefits are active.",
        "bless" => "Gathering Lucky Time through prayer.",
        "xp-ready" => "An XP skill is ready to activate.",
        "golem" => "Your character is transformed into a Golem.",
        "water-elf" => "Your character is transformed into a Water Elf.",
        "divine-hare" => "Your character is transformed into a Divine Hare.",
        "night-devil" => "Your character is transformed into a Night Devil.",
        "blue-name" => "Your name is flashing blue.",
        "red-name" => "Your red-name status is active.",
        "black-name" => "Your black-name status is active.",
        "counter-kill" => "The Counter Kill stance is enabled.",
        _ => "A player status effect is active."
    };

    public static (int X, int Y, int Width, int Height)? Layout(int viewportWidth,
        int viewportHeight, int mouseX, int mouseY, int desiredWidth, int desiredHeight)
    {
        // Viewports smaller than 96x64 get no tooltip.
        if (viewportWidth < 96 || viewportHeight < 64) return null;
        // The size is kept between 1 and 8 pixels less than the viewport, so the 4-pixel clamp
        // below always has a valid range.
        int width = Math.Clamp(desiredWidth, 1, viewportWidth - 8);
        int height = Math.Clamp(desiredHeight, 1, viewportHeight - 8);
        // The box normally sits 16 pixels right of and below the pointer.
        int x = mouseX + 16;
        int y = mouseY + 16;
        // If the box would cross the 4-pixel edge margin, it flips to the other side of the
        // pointer. In an 800x600 viewport with the mouse at (790,100) and a 200x80 box, x flips
        // from 806 to 574.
        if (x + width > viewportWidth - 4) x = mouseX - width - 16;
        if (y + height > viewportHeight - 4) y = mouseY - height - 16;
        // A final clamp keeps the box at least 4 pixels inside every edge, even after a flip.
        return (Math.Clamp(x, 4, viewportWidth - width - 4),
            Math.Clamp(y, 4, viewportHeight - height - 4), width, height);
    }
}
