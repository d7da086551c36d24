namespace RenraDex.Core.Modern;

/// <summary>Appearance capabilities announced for an epoch and catalog revision.</summary>
public sealed record ModernAppearanceCapabilities(
    bool Acknowledgement, Guid Epoch, string CatalogRevision);

/// <summary>One equipment item in an immutable scene actor transaction.</summary>
public readonly record struct ModernAppearanceItem(
    byte Slot, uint ItemId, uint ItemUid, ushort Color);

/// <summary>
/// An ordered transaction. Items are snapshotted so no scene mutation can
/// observe another item set while a complete body scope is assembled.
/// </summary>
public sealed record ModernAppearanceSnapshot
{
    public ModernAppearanceSnapshot(
        Guid Epoch,
        uint ActorUid,
        ulong Incarnation,
        ulong Revision,
        string CatalogRevision,
        uint LegacyBody,
        ushort Hair,
        ushort Transformation,
        string BodyAssetId,
        string BodyRevision,
        string BodyProfile,
        IReadOnlyList<ModernAppearanceItem> Items)
    {
        this.Epoch = Epoch;
        this.ActorUid = ActorUid;
        this.Incarnation = Incarnation;
        this.Revision = Revision;
        this.CatalogRevision = CatalogRevision;
        this.LegacyBody = LegacyBody;
        this.Hair = Hair;
        this.Transformation = Transformation;
        this.BodyAssetId = BodyAssetId;
        this.BodyRevision = BodyRevision;
        this.BodyProfile = BodyProfile;
        // Items is copied into a private array, so later changes to the caller's list cannot alter
        // this snapshot.
        ArgumentNullException.ThrowIfNull(Items);
        this.Items = Array.AsReadOnly(Items.ToArray());
    }

    public Guid Epoch { get; }
    public uint ActorUid { get; }
    public ulong Incarnation { get; }
    public ulong Revision { get; }
    public string CatalogRevision { get; }
    public uint LegacyBody { get; }
    public ushort Hair { get; }
    public ushort Transformation { get; }
    public string BodyAssetId { get; }
    public string BodyRevision { get; }
    public string BodyProfile { get; }

    public IReadOnlyList<ModernAppearanceItem> Items { get; }
}
