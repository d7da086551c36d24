/*
 * Sound groups for ambient, effects, music and voice, numbered 0 to 3.
 */
namespace RenraDex.Core.Maps;

public enum SoundCategory
{
    Ambient = 0,
    SFX = 1,
    Music = 2,
    Voice = 3
}
