using Microsoft.Xna.Framework;

namespace RenraDex.Game.UI;

/// <summary>A companion map pin.</summary>
public readonly record struct CompanionMapMarker(uint UID, string Name, Vector2 Position);
