namespace RenraDex.Core.Models.Items;

/// <summary>
/// Item packet mode, numbered as MsgItem.ItemMode so a packet value casts straight across.
/// </summary>
public enum ItemMode : ushort
{
    AddItem = 1,
    Trade = 2,
    Update = 3,
    AddItemReturned = 8,
}
