using System.Runtime.CompilerServices;
using RenraDex.Game.Rendering.Cloth;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Spine;

namespace RenraDex.Game.Rendering
{
    internal static class LoginCityMaterial
    {
        /// <summary>
        /// Ids run 0 to 12 without gaps. A table indexed by material needs 13 entries, and a new
        /// material would take 13.
        /// </summary>
        public const int Stone=0;
        public const int Plaster=1;
        public const int Wood=2;
        public const int Roof=3;
        public const int Foliage=4;
        public const int Ground=5;
        public const int Rock=6;
        public const int Water=7;
        public const int Cloth=8;
        public const int Metal=9;
        public const int Sky=10;
        public const int Leaf=11;
        public const int Forest=12;
    }
}
