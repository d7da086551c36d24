namespace RenraDex.Core.Models.C3;

/// <summary>
/// Blend factor as the ini files store it (ASB/ADB keys), numbered like the Direct3D blend
/// values. Short and long names are aliases.
/// </summary>
public enum BlendMode
{
    Zero = 1,
    One = 2,
    SrcColor = 3,
    SourceColor = 3,
    InvSrcColor = 4,
    InverseSourceColor = 4,
    InvSourceColor = 4,
    SrcAlpha = 5,
    SourceAlpha = 5,
    InvSrcAlpha = 6,
    InverseSourceAlpha = 6,
    DstAlpha = 7,
    DestinationAlpha = 7,
    InvDstAlpha = 8,
    InverseDestinationAlpha = 8,
    DstColor = 9,
    DestinationColor = 9,
    InvDstColor = 10,
    InverseDestinationColor = 10,
    SrcAlphaSat = 11,
    SourceAlphaSaturation = 11,
}
