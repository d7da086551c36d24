using System.Globalization;

namespace RenraDex.Core.Modern;

/// <summary>Retail NPC 10002 appearance contract used by the Salon UI.</summary>
public static class AppearanceSalonPolicy
{
    public const uint NpcId = 10002;
    public const byte ConversationOption = 239;
    public const byte ApplyOption = 240;
    public const byte OpenOption = 241;
    public const string ReplyPrefix = "$SALON$";
    public const string OpenReply = "open";

    /// <summary>Accepts ASCII decimal digits naming no hair, or a tier 3-9 style 10-54.</summary>
    public static bool TryReadHair(string input, out ushort hair)
    {
        // NumberStyles.None allows no sign, spaces or separators, and anything above 65535 fails.
        // For example, 0 and 310 pass, while 210 (tier 2) and 355 (style 55) fail.
        if (ushort.TryParse(input, NumberStyles.None,
                CultureInfo.InvariantCulture, out hair))
            return hair == 0 ||
                (hair / 100 is >= 3 and <= 9 && hair % 100 is >= 10 and <= 54);
        return false;
    }

    /// <summary>
    /// An unchanged selection costs 0. Styles 42 to 51 in any tier cost 10000, and any other change
    /// costs 500, so changing from 310 to 445 costs 10000.
    /// </summary>
    public static uint Price(ushort current, ushort selected) =>
        current == selected
            ? 0
            : selected % 100 is >= 42 and <= 51
                ? 10000u
                : 500u;
}
