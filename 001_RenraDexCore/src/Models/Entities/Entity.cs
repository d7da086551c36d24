namespace RenraDex.Core.Models.Entities;

/// <summary>
/// Base of everything WorldState tracks by UID: players, monsters, NPCs, scene NPCs and floor items.
/// </summary>
public abstract class Entity
{
    /// <summary>Unique server identity.</summary>
    public uint UID { get; set; }

    /// <summary>Display name; empty when the server sent none.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Kind of entity; each subclass sets its own.</summary>
    public EntityType Type { get; set; } = EntityType.Unknown;

    /// <summary>Tile X.</summary>
    public ushort X { get; set; }

    /// <summary>Tile Y.</summary>
    public ushort Y { get; set; }

    /// <summary>Map the entity stands on.</summary>
    public uint MapID { get; set; }

    /// <summary>Facing direction.</summary>
    public ConquerAngle Direction { get; set; }

    /// <summary>Tile X the sprite is drawn on (the map position tools show).</summary>
    public int SpriteX => X;

    /// <summary>Tile Y the sprite is drawn on (the map position tools show).</summary>
    public int SpriteY => Y;
}
