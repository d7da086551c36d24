using System.Collections.Concurrent;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Models.Items;

/// <summary>
/// Manages a player's inventory and equipment items.
/// </summary>
public class Inventory
{
    public const int MaxInventorySlots = 40;
    /// <summary>Item id of the scope consumable.</summary>
    public const uint ScopeItemId = 720500;
    private readonly ConcurrentDictionary<uint, GameItem> _items = new();
    private readonly ConcurrentDictionary<ushort, GameItem> _equipment = new();
    
    /// <summary>All inventory items.</summary>
    public IEnumerable<GameItem> Items => _items.Values;
    
    /// <summary>All equipped items.</summary>
    public IEnumerable<GameItem> Equipment => _equipment.Values;
    
    /// <summary>Number of inventory items.</summary>
    public int ItemCount => _items.Count;
    
    /// <summary>Whether there's space for another item.</summary>
    public bool HasSpace => _items.Count < MaxInventorySlots;
    public event Action<GameItem>? OnItemAdded;
    public event Action<uint>? OnItemRemoved;
    public event Action<GameItem>? OnItemUpdated;
    public event Action<GameItem, ushort>? OnItemEquipped;
    public event Action<ushort>? OnItemUnequipped;
    /// <summary>
    /// Process a MsgItem packet.
    /// </summary>
    public void ProcessItemPacket(MsgItem packet)
    {
        var item = GameItem.FromPacket(packet);
        
        // Position 1-12 = equipment slots
        if (item.Position >= 1 && item.Position <= 12)
        {
            // Only a new UID in the slot raises OnItemEquipped; a resent copy of the same item
            // just replaces the stored object silently.
            var isNew = !_equipment.TryGetValue(item.Position, out var oldEq) || oldEq.UID != item.UID;
            // The item is not removed from _items here, so a bag entry with the same UID remains
            // until removed separately.
            _equipment[item.Position] = item;
            if (isNew)
                OnItemEquipped?.Invoke(item, item.Position);
            return;
        }
        
        // Position 0 = inventory or special mode
        switch (item.Mode)
        {
            case ItemMode.AddItem:
            // Both add modes fall back to an update when the UID already exists.
            case ItemMode.AddItemReturned:
                AddItem(item);
                break;
                
            case ItemMode.Update:
                UpdateItem(item);
                break;

            case ItemMode.Trade:
                // Traded away — remove it locally.
                RemoveItem(item.UID);
                break;
                
            default:
                // Any other mode with Position=0 means the item is in
                // inventory — add or update it.
                if (_items.ContainsKey(item.UID))
                    UpdateItem(item);
                else
                    AddItem(item);
                break;
        }
    }
    
    /// <summary>
    /// Add item to inventory.
    /// </summary>
    public void AddItem(GameItem item)
    {
        // A duplicate UID replaces the stored item and raises OnItemUpdated, not OnItemAdded.
        if (_items.TryAdd(item.UID, item))
            OnItemAdded?.Invoke(item);
        else
            UpdateItem(item);
    }
    
    /// <summary>
    /// Remove item from inventory.
    /// </summary>
    public bool RemoveItem(uint uid)
    {
        if (_items.TryRemove(uid, out _))
        {
            OnItemRemoved?.Invoke(uid);
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Update an existing item.
    /// </summary>
    public void UpdateItem(GameItem item)
    {
        // Also inserts when the UID is absent, still raising only OnItemUpdated.
        _items[item.UID] = item;
        OnItemUpdated?.Invoke(item);
    }
    
    /// <summary>
    /// Get item by UID.
    /// </summary>
    public GameItem? GetItem(uint uid)
    {
        return _items.TryGetValue(uid, out var item) ? item : null;
    }
    
    /// <summary>
    /// Equip an item.
    /// </summary>
    public void EquipItem(GameItem item, ushort position)
    {
        // Moves by UID from bag to slot; any item already in that slot is overwritten without an
        // unequip event.
        _items.TryRemove(item.UID, out _);
        _equipment[position] = item;
        item.Position = position;
        OnItemEquipped?.Invoke(item, position);
    }
    
    /// <summary>
    /// Unequip an item.
    /// </summary>
    public GameItem? UnequipItem(ushort position)
    {
        if (_equipment.TryRemove(position, out var item))
        {
            // Returned items are marked as bag position 0, matching how packets signal inventory.
            item.Position = 0;
            _items[item.UID] = item;
            OnItemUnequipped?.Invoke(position);
            return item;
        }
        return null;
    }
    
    /// <summary>
    /// Get equipped item at slot.
    /// </summary>
    public GameItem? GetEquipment(ushort position)
    {
        return _equipment.TryGetValue(position, out var item) ? item : null;
    }
    
    /// <summary>
    /// Get equipped item by slot.
    /// </summary>
    public GameItem? GetEquipment(MsgItemUsage.EquipPosition position)
    {
        return GetEquipment((ushort)position);
    }
    public void Clear()
    {
        // Raises no events, so listeners must refresh their own state.
        _items.Clear();
        _equipment.Clear();
    }

    /// <summary>
    /// Whether the bag holds at least one scope consumable, matched by item id.
    /// </summary>
    public bool HasScopeItem()
    {
        // Scans the whole bag each call; cost grows with item count.
        foreach (var item in _items.Values)
            if (item.ItemID == ScopeItemId)
                return true;
        return false;
    }
}
