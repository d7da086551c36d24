/*
 * Motion modes and subjects, with aliases: Gpu, GpuCloth, LiveCloth and Ready equal Automatic,
 * Disabled equals Off, and Player and Master equal Avatar.
 */
namespace RenraDex.Core.Modern;

public enum ModernMotionMode
{
    Automatic,
    PreBaked,
    Off,
    CpuProxy,
    Gpu = Automatic,
    GpuCloth = Automatic,
    LiveCloth = Automatic,
    Ready = Automatic,
    Disabled = Off
}

public enum ModernMotionSubject
{
    Other,
    Avatar,
    Companion,
    Player = Avatar,
    Master = Avatar
}
