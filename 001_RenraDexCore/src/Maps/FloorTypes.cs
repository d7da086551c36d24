/*
 * Floor kind codes, 0 through 8, as short constants that compare directly with short floor values.
 */
namespace RenraDex.Core.Maps;

public static class FloorTypes
{
    public const short Normal = 0;
    public const short Water = 1;
    public const short Lava = 2;
    public const short Ice = 3;
    public const short Sand = 4;
    public const short Grass = 5;
    public const short Stone = 6;
    public const short Wood = 7;
    public const short Metal = 8;
}
