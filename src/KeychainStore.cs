using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;

namespace Keychain;

/// <summary>
///     The keys on a keychain are a real Inventory per chain instance,
///     saved as one blob in the item's custom data (the base item is
///     one shared instance, never put anything on that). The box grows
///     to every 8th free slot. A chain left behind on a world without
///     its key mod is kept untouched as the leftover keys and put
///     back, instead of being saved over.
/// </summary>
internal static class KeychainStore
{
    /// <summary>
    /// These strings are the custom-data keys under which the keys are saved, so renaming them
    /// orphans the keys on existing chains.
    /// </summary>
    internal const string DataKey = "KeyWarden.keys";
    internal const string HiddenKey = "KeyWarden.hidden";
    private const int Cols = 8;

    private sealed class Box
    {
        public Inventory Inv;
        public bool Broken;
        public List<string> Shown;
        public List<KeychainSplit.Span> Hidden = new();
    }

    /// <summary>
    /// Both tables are weak: a chain's box lives only as long as its ItemData, and the box's
    /// Inventory maps back to its chain.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemData, Box> ByItem = new();
    private static readonly ConditionalWeakTable<Inventory, ItemData> Owner = new();
    private static readonly Action<Inventory> UpdateTotalWeight =
        AccessTools.MethodDelegate<Action<Inventory>>(AccessTools.Method(typeof(Inventory), "UpdateTotalWeight"));

    private static readonly AccessTools.FieldRef<Inventory, int> Width =
        AccessTools.FieldRefAccess<Inventory, int>("m_width");

    private static readonly AccessTools.FieldRef<Inventory, int> Height =
        AccessTools.FieldRefAccess<Inventory, int>("m_height");

    /// <summary>
    ///     The keys a chain stands for in the icon row: the first keys in
    ///     the box with five items per distinct key (carrying two or ten
    ///     then looks different), kept until the keys change. Null for a
    ///     plain keychain.
    /// </summary>
    internal static List<string> ShownKeys(ItemData chain)
    {
        // Get builds the box on first use and returns null until ObjectDB has items, so no icons
        // before then.
        if (Get(chain) == null || !ByItem.TryGetValue(chain, out var box)) return null;
        if (box.Shown != null) return box.Shown;
        var items = new List<ItemData>(box.Inv.GetAllItems());
        // Row-major order. This is safe because the box is never wider than 8, far below 100.
        items.Sort((a, b) =>
            (a.m_gridPos.y * 100 + a.m_gridPos.x).CompareTo(b.m_gridPos.y * 100 + b.m_gridPos.x));
        var distinct = new List<string>();
        var amounts = new Dictionary<string, int>();
        foreach (var it in items)
        {
            if (!it.m_dropPrefab) continue;
            var name = it.m_dropPrefab.name;
            if (!amounts.ContainsKey(name))
            {
                distinct.Add(name);
                amounts[name] = 0;
            }

            // A stack of 0 counts as one key.
            amounts[name] += Math.Max(1, it.m_stack);
        }

        const int icons = KeychainLook.MaxShown;
        var take = new Dictionary<string, int>();
        // First every distinct key gets one icon, in box order. Only the first five distinct keys
        // show.
        var left = icons;
        foreach (var name in distinct)
        {
            if (left == 0) break;
            take[name] = 1;
            left--;
        }

        var more = true;
        // Then icons are dealt round-robin until five are used or every key has run out. For
        // example, A×2 and B×10 give A,A,B,B,B. A single key of stack 1 gives just one icon.
        while (left > 0 && more)
        {
            more = false;
            foreach (var name in distinct)
            {
                if (left == 0) break;
                if (take.TryGetValue(name, out var n) && n < amounts[name])
                {
                    take[name] = n + 1;
                    left--;
                    more = true;
                }
            }
        }

        var shown = new List<string>();
        foreach (var name in distinct)
            if (take.TryGetValue(name, out var n))
                for (var i = 0; i < n; i++)
                    shown.Add(name);
        // The list is cached until Save or FitAndSave clears it.
        return box.Shown = shown;
    }

    internal static bool IsChainInventory(Inventory inv)
    {
        return inv != null && Owner.TryGetValue(inv, out _);
    }

    internal static bool IsBroken(ItemData chain)
    {
        return ByItem.TryGetValue(chain, out var b) && b.Broken;
    }

    /// <summary>Are any extra keys hidden on the chain (the icon row shows a plus)?</summary>
    internal static bool HasHidden(ItemData chain)
    {
        // Before the box is built, the saved hidden blob stands in for the hidden list.
        return ByItem.TryGetValue(chain, out var b)
            ? b.Hidden.Count > 0
            : chain.m_customData.ContainsKey(HiddenKey);
    }

    internal static Inventory Get(ItemData chain)
    {
        if (chain == null) return null;
        if (ByItem.TryGetValue(chain, out var b)) return b.Inv;

        // Keychains rebuild from the item buffer at game start; don't
        // take that first build for "saved without its key mod" then.
        if (!ObjectDB.instance || ObjectDB.instance.m_items.Count == 0) return null;

        chain.m_customData.TryGetValue(DataKey, out var data);
        chain.m_customData.TryGetValue(HiddenKey, out var hidden);
        // The box starts large; Fit below sets its real size from the keys loaded.
        var inv = new Inventory("$item_kw_keychain", null, Cols, Cols * 8);
        b = new Box { Inv = inv };
        if (!string.IsNullOrEmpty(data) || !string.IsNullOrEmpty(hidden))
            try
            {
                // Stays current when there is no item blob; ReadItems replaces it with the blob's
                // version.
                var version = KeychainSplit.CurrentVersion;
                var spans = new List<KeychainSplit.Span>();
                if (!string.IsNullOrEmpty(data))
                    foreach (var s in KeychainSplit.ReadItems(new ZPackage(data), out version)) spans.Add(s);

                var hid = string.IsNullOrEmpty(hidden)
                    ? new List<KeychainSplit.Span>()
                    : KeychainSplit.ReadHidden(new ZPackage(hidden));
                var toAdd = new List<KeychainSplit.Span>();
                // Hidden spans of the same version are retried. Any span whose prefab the game
                // knows is loaded, and the rest stay hidden.
                foreach (var s in spans.Concat(hid.Where(a => a.Version == version)))
                    if (ObjectDB.instance.TryGetItemPrefab(s.Hash, out _)) toAdd.Add(s);
                    else b.Hidden.Add(s);
                // Hidden spans of another version are carried along as they are.
                b.Hidden.AddRange(hid.Where(a => a.Version != version));
                inv.Load(KeychainSplit.Build(version, toAdd));
                // Fewer items than spans means some could not be placed. Broken stops every later
                // save and repack.
                if (inv.NrOfItems() < toAdd.Count) b.Broken = true; // keys the game can't take right now
            }
            catch (Exception e)
            {
                // Version not current yet or broken: keep hands off; the
                // box shows what it holds, and nothing gets saved over it.
                b.Broken = true;
                Jotunn.Logger.LogWarning("Keychain: could not read a keychain's keys (" + e.Message + "); left untouched");
            }

        // Fit only writes fields and runs before the handler exists, so building a box saves
        // nothing.
        Fit(inv);

        // Every change grows the box if needed and writes it back to the chain.
        inv.m_onChanged += () =>
        {
            Grow(inv);
            Save(chain, b);
        };

        // Get only gets here when the chain had no box, so each chain is registered once.
        ByItem.Add(chain, b);
        Owner.Add(inv, chain);
        return inv;
    }

    /// <summary>
    ///     The box grows to the next block of 8 (one brings 9), always in
    ///     row-major spots.
    /// </summary>
    internal static bool Fit(Inventory inv)
    {
        var items = inv.GetAllItems();
        // There is always one free slot. 3 keys give a 4×1 box, 8 keys give 8×2, and an empty
        // chain gives 1×1.
        var need = items.Count + 1;
        var cols = Math.Min(need, Cols);
        var rows = (need + cols - 1) / cols;

        // Nothing sits outside the grid (or on a spot another item would
        // claim): leave the keys' layout alone.
        var inside = true;
        for (var i = 0; i < items.Count && inside; i++)
        {
            var p = items[i].m_gridPos;
            // The layout is kept only if the items fill exactly the first slots in row-major
            // order.
            inside = p.x < cols && p.y * cols + p.x < items.Count;
        }

        // False means nothing changed, so callers skip the save.
        if (inside && Width(inv) == cols && Height(inv) == rows) return false;

        Width(inv) = cols;
        Height(inv) = rows;
        // Repacking keeps the order the player sees, row by row.
        items.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
            ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
            : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        for (var i = 0; i < items.Count; i++) items[i].m_gridPos = new Vector2i(i % cols, i / cols);
        return true;
    }

    private static void Grow(Inventory inv)
    {
        // Grow only grows; shrinking happens in Fit. A 4×1 box with 4 keys becomes 5×1 here.
        var need = inv.GetAllItems().Count + 1;
        if (need <= Width(inv) * Height(inv)) return;

        var cols = Math.Max(Width(inv), Math.Min(need, Cols));
        var rows = Math.Max(Height(inv), (need + cols - 1) / cols);
        Width(inv) = cols;
        Height(inv) = rows;
    }

    /// <summary>
    ///     Fits the box and saves it, only where items really moved.
    /// </summary>
    internal static void FitAndSave(ItemData chain)
    {
        // Broken chains are never repacked or saved.
        if (!ByItem.TryGetValue(chain, out var b) || b.Broken) return;
        if (!Fit(b.Inv)) return;
        b.Shown = null;
        Save(chain, b);
    }

    private static void Save(ItemData chain, Box b)
    {
        // The icon cache is cleared even for a broken chain.
        b.Shown = null;
        if (b.Broken) return; // keys the game can't take right now; hands off
        var pkg = new ZPackage();
        b.Inv.Save(pkg);
        chain.m_customData[DataKey] = pkg.GetBase64();
        // Hidden keys are written back alongside the loaded ones, and the entry is removed once
        // none are left.
        if (b.Hidden.Count > 0) chain.m_customData[HiddenKey] = KeychainSplit.WriteHidden(b.Hidden).GetBase64();
        else chain.m_customData.Remove(HiddenKey);

        // The keychain counts its keys' weight: the bag it is in adds
        // its total up again.
        var p = Player.m_localPlayer;
        // Only the local player's bag has its weight recounted.
        if (p && p.GetInventory().ContainsItem(chain)) UpdateTotalWeight(p.GetInventory());
    }
}
