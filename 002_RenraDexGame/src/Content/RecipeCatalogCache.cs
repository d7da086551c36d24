using System;
using System.Collections.Generic;
using System.Linq;
using RenraDex.Core.Models.Items;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Game.Content;

/// <summary>
/// Static cache of the recipe-catalog pages the server has pushed, keyed by tab and
/// 0-indexed page. It also keeps a per-tab "total" reported by the server and tracks
/// which pages have been requested but not yet delivered.
/// </summary>
public static class RecipeCatalogCache
{
    private static readonly Dictionary<(MsgRecipeCatalog.Category cat, ushort page), List<MsgRecipeCatalog.Recipe>> _pages = new();
    private static readonly Dictionary<MsgRecipeCatalog.Category, int> _totals = new();
    private static readonly HashSet<(MsgRecipeCatalog.Category cat, ushort page)> _requested = new();

    /// <summary>
    /// Fires after a page has been injected into the cache, so any open UI panel
    /// for that tab can pull fresh pages without waiting for the user to scroll.
    /// Payload is (tab, page) — caller re-reads TryGetPage to get the data.
    /// </summary>
    public static event Action<MsgRecipeCatalog.Category, ushort>? OnPageLoaded;

    /// <summary>Feed a parsed page into the cache.</summary>
    public static void ApplyResponse(MsgRecipeCatalog.PageResponse resp)
    {
        var key = (resp.Category, resp.Page);
        // A redelivered page replaces the stored list outright, so recipes are never merged or
        // duplicated.
        _pages[key] = resp.Recipes;
        // The total is overwritten by each response, so the most recently delivered page decides
        // the tab's total, even if it disagrees with earlier pages.
        _totals[resp.Category] = (int)resp.TotalAvailable;
        // Clearing the request flag before raising the event lets a subscriber request the next
        // page straight away without being blocked by IsPageRequested.
        _requested.Remove(key);
        try { OnPageLoaded?.Invoke(resp.Category, resp.Page); }
        catch { /* keep the cache primer path resilient to subscriber exceptions */ }
    }

    /// <summary>True if a page has already been delivered by the server.</summary>
    public static bool IsPageLoaded(MsgRecipeCatalog.Category cat, ushort page)
        => _pages.ContainsKey((cat, page));

    /// <summary>True if we've sent a request for this page and not yet heard back.</summary>
    public static bool IsPageRequested(MsgRecipeCatalog.Category cat, ushort page)
        => _requested.Contains((cat, page));

    /// <summary>Callers record that they've asked for this page so we don't double-fetch.</summary>
    public static void MarkRequested(MsgRecipeCatalog.Category cat, ushort page)
        => _requested.Add((cat, page));

    /// <summary>Any recipe page requests still in flight, across all tabs?</summary>
    public static bool AnyRequestInFlight => _requested.Count > 0;

    /// <summary>
    /// Server-reported total for a tab. Returns 0 if no page in the tab has come back yet.
    /// </summary>
    public static int GetTotal(MsgRecipeCatalog.Category cat)
        => _totals.TryGetValue(cat, out var t) ? t : 0;

    /// <summary>True when at least one page for the tab has been delivered.</summary>
    public static bool HasResponded(MsgRecipeCatalog.Category cat)
        => _totals.ContainsKey(cat);

    /// <summary>Returns null if the page hasn't been fetched yet.</summary>
    public static IReadOnlyList<MsgRecipeCatalog.Recipe>? TryGetPage(MsgRecipeCatalog.Category cat, ushort page)
        => _pages.TryGetValue((cat, page), out var list) ? list : null;

    /// <summary>Look up a recipe by its unique ID across all loaded pages.</summary>
    public static bool TryGet(uint id, out MsgRecipeCatalog.Recipe recipe)
    {
        // This is a linear scan over every loaded page of every tab. If one ID appears on several
        // pages, which match wins depends on dictionary order.
        foreach (var pages in _pages.Values)
            foreach (var r in pages)
                if (r.Id == id) { recipe = r; return true; }
        recipe = default;
        return false;
    }

    /// <summary>Enumerate every recipe currently loaded for a tab, in page order.</summary>
    public static IEnumerable<MsgRecipeCatalog.Recipe> EnumerateLoaded(MsgRecipeCatalog.Category cat)
    {
        // Pages are read from 0 upward and stop at the first missing page, so a gap hides every
        // later page even if it is loaded. With pages 0, 1 and 3 loaded, only 0 and 1 are yielded.
        for (int p = 0; p <= ushort.MaxValue; p++)
        {
            // The ushort cast cannot wrap, because the loop bound is ushort.MaxValue inclusive and
            // p stays in range.
            if (!_pages.TryGetValue((cat, (ushort)p), out var list)) yield break;
            foreach (var r in list) yield return r;
        }
    }

    /// <summary>Count of recipes currently loaded for a tab (sum of the dense prefix of loaded pages).</summary>
    public static int LoadedCountContiguous(MsgRecipeCatalog.Category cat)
    {
        int total = 0;
        // Uses the same dense-prefix rule as EnumerateLoaded, so the count matches what
        // EnumerateLoaded yields. Pages 0 (10 recipes), 1 (10) and 3 (5) give 20.
        for (int p = 0; p <= ushort.MaxValue; p++)
        {
            if (!_pages.TryGetValue((cat, (ushort)p), out var list)) break;
            total += list.Count;
        }
        return total;
    }

    /// <summary>Wipe everything, including request bookkeeping.</summary>
    public static void Clear()
    {
        _pages.Clear();
        _totals.Clear();
        _requested.Clear();
    }

    // ------------------------------------------------------------------
    // Inventory and bank helpers

    /// <summary>Total quantity of a given ItemID across stackable and non-stackable slots.</summary>
    public static int CountInBag(Inventory? inv, uint itemId)
    {
        if (inv == null) return 0;
        int total = 0;
        foreach (var item in inv.Items)
        {
            if (item.ItemID != itemId) continue;
            // A StackSize of 0 counts as one item, so non-stackable slots add 1 each. Three swords
            // plus a stack of 5 of the same ID count as 8.
            total += item.StackSize > 0 ? item.StackSize : 1;
        }
        return total;
    }

    /// <summary>True when bank contents are available for counting.</summary>
    public static bool BankAvailable;

    /// <summary>
    /// Optional source for current-session bank quantities, keyed by item type.
    /// </summary>
    public static Func<uint, int>? BankCountProvider;

    /// <summary>Total quantity of an ItemID in the bank (0 if the bank is unavailable or the provider fails).</summary>
    public static int CountInBank(uint itemId)
    {
        if (!BankAvailable || BankCountProvider == null) return 0;
        // A throwing provider counts as zero rather than breaking availability checks.
        try { return BankCountProvider(itemId); }
        catch { return 0; }
    }

    /// <summary>bag + bank.</summary>
    public static int CountAvailable(Inventory? inv, uint itemId)
        => CountInBag(inv, itemId) + CountInBank(itemId);

    /// <summary>True when bag and bank together contain every ingredient.</summary>
    public static bool HasIngredients(Inventory? inv, MsgRecipeCatalog.Recipe recipe)
    {
        // A null recipe ingredient list reports false here, but ResolveIngredientUids returns null
        // and PlanBankWithdraws returns an empty list for the same input.
        if (inv == null || recipe.Ingredients == null) return false;
        foreach (var ing in recipe.Ingredients)
            if (CountAvailable(inv, ing.ItemId) < ing.Quantity) return false;
        return true;
    }

    /// <summary>
    /// For each ingredient with a bag shortfall, plans how much of that item type to withdraw
    /// from the bank (capped by what the bank holds). null means the bank is unavailable.
    /// </summary>
    public static List<(uint itemTypeId, uint amount)>? PlanBankWithdraws(Inventory? inv, MsgRecipeCatalog.Recipe recipe)
    {
        // Unavailable bank gives null and missing inputs give an empty list, so callers can tell
        // "cannot plan" apart from "nothing to withdraw".
        if (!BankAvailable || BankCountProvider == null) return null;
        if (inv == null || recipe.Ingredients == null)
            return new List<(uint, uint)>();

        var plan = new List<(uint itemTypeId, uint amount)>();
        foreach (var ing in recipe.Ingredients)
        {
            int inBag = CountInBag(inv, ing.ItemId);
            // Only bag stock is subtracted. Needing 5 with 2 in the bag and 10 in the bank plans a
            // withdrawal of 3.
            int shortfall = ing.Quantity - inBag;
            if (shortfall <= 0) continue;
            int inBank = CountInBank(ing.ItemId);
            // When the bank holds less than the shortfall, the plan is partial and the item still
            // falls short after withdrawing. Needing 3 with only 1 banked plans 1.
            int take = Math.Min(shortfall, inBank);
            if (take > 0)
                plan.Add((ing.ItemId, (uint)take));
        }
        return plan;
    }

    /// <summary>
    /// Resolve each ingredient to a concrete ItemUID by walking bag items. For stackable
    /// (consumable) ingredients, consume from a single UID until it's empty and then move to
    /// the next. For non-stackable ingredients each item is one slot, so each UID appears at
    /// most once across all ingredients. Returns null if any ingredient's quantity exceeds
    /// what's available in the bag.
    /// </summary>
    public static List<uint>? ResolveIngredientUids(Inventory? inv, MsgRecipeCatalog.Recipe recipe)
    {
        if (inv == null || recipe.Ingredients == null) return null;
        var allUids = new List<uint>(recipe.Ingredients.Count);
        // The snapshot fixes the walk order, so the same bag resolves to the same UIDs.
        var items = inv.Items.ToList();
        var usedNonStackable = new HashSet<uint>();
        // The count taken from each stack is tracked across all ingredients, so two ingredients
        // sharing an item ID cannot both consume the same units.
        var stackableUsed = new Dictionary<uint, int>();

        foreach (var ing in recipe.Ingredients)
        {
            int remaining = ing.Quantity;
            foreach (var it in items)
            {
                if (remaining <= 0) break;
                if (it.ItemID != ing.ItemId) continue;
                if (it.StackSize > 0) // stackable — multiple consumes of the same UID
                {
                    int alreadyUsedFromThisSlot = stackableUsed.TryGetValue(it.UID, out var prev) ? prev : 0;
                    int avail = it.StackSize - alreadyUsedFromThisSlot;
                    if (avail <= 0) continue;
                    int take = Math.Min(avail, remaining);
                    // The UID is added once per unit consumed. Taking 3 from one stack adds that
                    // UID three times, so the list length equals the total quantity.
                    for (int i = 0; i < take; i++) allUids.Add(it.UID);
                    stackableUsed[it.UID] = alreadyUsedFromThisSlot + take;
                    remaining -= take;
                }
                else if (!usedNonStackable.Contains(it.UID))
                {
                    usedNonStackable.Add(it.UID);
                    allUids.Add(it.UID);
                    remaining--;
                }
            }
            // The method fails on the first short ingredient and returns nothing partial. Only bag
            // items count here; bank stock is ignored.
            if (remaining > 0) return null; // not enough of this ingredient
        }
        return allUids;
    }
}
