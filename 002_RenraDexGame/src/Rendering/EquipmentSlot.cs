using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Game.Rendering;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Equipment types and slot definitions for TQ Digital
    /// </summary>
#pragma warning disable
    public enum EquipmentSlot
    {
        /// <summary>
        /// Slot numbers are explicit, 0 to 7, so reordering the members keeps each slot's value.
        /// </summary>
        Body = 0,
        Head = 1,
        RightHand = 2,
        LeftHand = 3,
        Back = 4,
        Mount = 5,
        Garment = 6,
        Effect = 7,
        /// <summary>No slot; never stored, skipped by the draw loop.</summary>
        None = -1
    }
}
