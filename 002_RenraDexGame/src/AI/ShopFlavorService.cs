using System.Collections.Concurrent;
using FontStashSharp;
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Models.Items;
using RenraDex.Game.Audio.TTS;
using RenraDex.Game.UI;

namespace RenraDex.Game.AI;

/// <summary>
/// Greeting lines that a shop NPC says when its shop opens: a chat bubble over the NPC and, where
/// the server voice service supports the NPC, its voice. Opening may happen on the packet thread,
/// so reactions are queued and shown by <see cref="DrainPendingReactions"/> on the update thread.
/// </summary>
public static class ShopFlavorService
{
    /// <summary>The kind of shop that opened; each has its own greetings.</summary>
    public enum ShopArchetype
    {
        Shopkeeper,
        Beautician,
        MaterialBanker
    }

    private readonly record struct Reaction(uint Uid, uint Mesh, string Line);

    private static readonly ConcurrentQueue<Reaction> _pending = new();
    private static int _lineCounter;

    private static readonly Dictionary<ShopArchetype, string[]> _lines = new()
    {
        [ShopArchetype.Shopkeeper] = new[] { "Welcome! Take a look at my wares.", "Fine goods at fair prices!", "What can I get you today?" },
        [ShopArchetype.Beautician] = new[] { "Looking for a new look?", "Sit down, let me see your face.", "A change of style will do you good." },
        [ShopArchetype.MaterialBanker] = new[] { "Your materials are safe with me.", "Depositing or withdrawing today?", "Everything is counted, down to the last stone." },
    };

    /// <summary>Voice service used for the greetings; null plays no voice.</summary>
    public static ServerTTSService? ServerTts { get; set; }

    /// <summary>Queues the greeting of the NPC whose shop just opened.</summary>
    public static void TriggerShopOpen(WorldState worldState, ChatBubbleDisplay bubbles, SpriteFontBase font,
        uint uid, uint mesh, string name, ShopArchetype archetype, ShopDefinition? def = null)
    {
        var lines = _lines[archetype];
        string line = lines[(int)((uint)Interlocked.Increment(ref _lineCounter) % (uint)lines.Length)];
        // A shop that takes another currency than gold says so.
        if (def != null && def.MoneyType != 0)
            line += $" Everything here is paid in {def.MoneyTypeName}.";
        _pending.Enqueue(new Reaction(uid, mesh, line));
        LogFile.Write($"[ShopFlavor] {name} ({archetype}): {line}");
    }

    /// <summary>Shows the queued greetings as bubbles and speaks them where a voice exists.</summary>
    public static void DrainPendingReactions(WorldState worldState, ChatBubbleDisplay? bubbles, SpriteFontBase font)
    {
        while (_pending.TryDequeue(out var reaction))
        {
            if (bubbles != null && font != null)
                bubbles.AddBubble(reaction.Uid, reaction.Line, font, 200f * PerformanceSettings.RenderScaleFloat);
            var tts = ServerTts;
            if (tts != null && tts.IsInitialized && ServerTTSService.IsSupported((int)reaction.Mesh))
                _ = SpeakAsync(tts, reaction);
        }
    }

    /// <summary>Drops queued greetings and the voice service, when the world scene closes.</summary>
    public static void Reset()
    {
        _pending.Clear();
        ServerTts = null;
    }

    private static async Task SpeakAsync(ServerTTSService tts, Reaction reaction)
    {
        try
        {
            await tts.SpeakAsync(reaction.Line, (int)reaction.Mesh);
        }
        catch (Exception ex)
        {
            LogFile.Write("[ShopFlavor] Voice failed: " + ex.Message);
        }
    }
}
