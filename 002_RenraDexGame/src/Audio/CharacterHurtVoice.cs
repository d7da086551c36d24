/*
 * Turns a player into a body-type number from 1 to 4, using mesh for untransformed civilians and
 * otherwise the last digit of Body.
 */
using RenraDex.Core.Models.Entities;

namespace RenraDex.Game.Audio
{
    internal static class CharacterHurtVoice
    {
        internal static uint ResolveBodyType(Player character)
        {
            if (character.IsCivilian && character.TransformationID == 0)
            {
                switch (character.Mesh)
                {
                    case 50010:
                    case 50030:
                        return 1u;
                    case 50020:
                    case 50040:
                        return 3u;
                }
            }

            // Example: Body 17 gives 7, outside 1–4, so 3.
            uint family = character.Body % 10u;
            return family is >= 1u and <= 4u ? family : 3u;
        }
    }
}
