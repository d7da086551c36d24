/*
 * Declares every file and directory call that effect startup makes, so the loading path can run
 * against a substitute in place of the real disk. Existence checks and listings come first, and
 * whole-file reads follow.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using RenraDex.Core.Debug;
using RenraDex.Game.Asf;
using RenraDex.Game.DbDat;
using RenraDex.Game.Effects;
using RenraDex.Game.Input;
using RenraDex.Game.LightSystem;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.DMaps;
using RenraDex.Game.Rendering.ModernAssets;
using RenraDex.Game.Rendering.Skeletal;
using RenraDex.Game.Scenes;
using RenraDex.Game.Tq.Config;
using RenraDex.Game.UI;
using RenraDex.Game.World.Entities;
using Microsoft.Win32;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Spine;

namespace RenraDex.Game.Rendering.Effects
{
    /// <summary>Effect startup I/O kept behind an interface so tests remain independent of GraphicsDevice.</summary>
    internal interface IEffectStartupReader
    {
        bool DirectoryExists(string path);
        string[] GetDirectories(string path);
        /// <summary>
        /// DirectoryExists and Exists let a caller check a path before listing it or reading it.
        /// </summary>
        bool Exists(string path);
        string[] GetTmeFiles(string path);
        /// <summary>
        /// Returns the entire file as one array, so each file read is held fully in memory.
        /// </summary>
        byte[] Read(string path);
        /// <summary>
        /// Takes no arguments and returns nothing, so an implementation can report a problem only
        /// by throwing or through state outside this interface.
        /// </summary>
        void Validate();
    }
}
