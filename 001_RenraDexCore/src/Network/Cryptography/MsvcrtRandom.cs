namespace RenraDex.Core.Network.Cryptography;

/// <summary>
/// The C runtime's rand(): a linear congruential generator with one shared state, seeded by Srand.
/// </summary>
public static class MsvcrtRandom
{
    private static uint _state = 1;

    /// <summary>Seeds the sequence, as srand does.</summary>
    public static void Srand(int seed) => _state = unchecked((uint)seed);

    /// <summary>Next value in 0..32767, as rand returns.</summary>
    public static int Rand()
    {
        _state = unchecked(_state * 214013 + 2531011);
        return (int)((_state >> 16) & 0x7FFF);
    }
}
