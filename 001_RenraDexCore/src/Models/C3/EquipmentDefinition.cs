namespace RenraDex.Core.Models.C3;

/// <summary>
/// One [item id] section of Equipment.ini: the parts the item's model is built from.
/// </summary>
public class EquipmentDefinition
{
    /// <summary>Item id from the section header.</summary>
    public int ItemId { get; set; }
    /// <summary>Declared part count (Part=).</summary>
    public int PartCount { get; set; }
    /// <summary>Parts by index (Mesh0, Texture0, ...).</summary>
    public List<EquipmentPart> Parts { get; } = new();
}

/// <summary>
/// One part of an equipment model.
/// </summary>
public class EquipmentPart
{
    /// <summary>Mesh id (MeshN).</summary>
    public int MeshId { get; set; }
    /// <summary>Texture id (TextureN).</summary>
    public int TextureId { get; set; }
    /// <summary>Mixed texture id (MixTexN).</summary>
    public int MixTextureId { get; set; }
    /// <summary>Texture mixing option (MixOptN).</summary>
    public int MixOption { get; set; }
    /// <summary>Source blend (AsbN).</summary>
    public BlendMode SourceBlend { get; set; }
    /// <summary>Destination blend (AdbN).</summary>
    public BlendMode DestBlend { get; set; }
    /// <summary>Material name (MaterialN).</summary>
    public string Material { get; set; } = string.Empty;
}
