using HarmonyLib;
using UnityEngine;
using static ItemDrop;

namespace Keychain;

/// <summary>
///     Opening a keychain shows its box on the vanilla container screen,
///     through a hidden Container of its own. The Container patches below
///     only act on that one; every other container goes through them
///     unchanged.
/// </summary>
internal static class KeychainWindow
{
    private static readonly AccessTools.FieldRef<Container, Inventory> BoxInventory =
        AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");

    private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

    private static readonly AccessTools.FieldRef<InventoryGui, ItemData> DragItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemData>("m_dragItem");

    /// <summary>
    /// One Container serves every chain, so only one box can be open at a time.
    /// </summary>
    private static Container _box;
    private static ItemData _open;

    internal static bool IsOurs(Container c)
    {
        return c != null && c == _box;
    }

    /// <summary>
    ///     Opens the chain's box on the keychain panel.
    /// </summary>
    internal static void Open(Player me, ItemData chain)
    {
        var g = InventoryGui.instance;
        if (!g || !me) return;
        var inv = KeychainStore.Get(chain);
        if (inv == null) return;
        if (KeychainStore.IsBroken(chain))
        {
            me.Message(MessageHud.MessageType.Center, "$keychain_unreadable");
            return;
        }

        if (!_box)
        {
            var go = new GameObject("Keychain_Panel");
            // Created inactive, so Unity never runs the Container's Awake or Update.
            go.SetActive(false);
            _box = go.AddComponent<Container>();
        }

        _box.transform.SetParent(me.transform, false); // inert, for IsValid / IsInUse
        _box.m_name = "$item_kw_keychain";
        // Packs the box before it is bound, so the window opens on the final layout.
        KeychainStore.FitAndSave(chain);
        BoxInventory(_box) = inv;
        // Tick and the UseItem patch compare against this to know which chain is showing.
        _open = chain;
        g.Show(_box);
    }

    /// <summary>
    ///     Each frame while it is open: the chain left your hand (bag swap,
    ///     unequip) → the window follows its twin if one is there, else
    ///     closes. A sort that just freed a spot brings the box back in.
    /// </summary>
    internal static void Tick()
    {
        if (_open == null) return;

        var g = InventoryGui.instance;
        var me = Player.m_localPlayer;
        // The panel was closed or replaced by another container, so the chain is forgotten without
        // closing anything.
        if (!g || !me || CurrentContainer(g) != _box || !_box)
        {
            _open = null;
            return;
        }

        if (!me.GetInventory().ContainsItem(_open))
        {
            // A bag swap can leave another ItemData with the same saved keys. The window follows
            // it only when that match is unique.
            var twin = SameChain(me.GetInventory(), _open);
            if (twin == null)
            {
                AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(g, null);
                _open = null;
                return;
            }

            var inv = KeychainStore.Get(twin);
            // A broken or unbuilt twin closes the window instead of showing it.
            if (inv == null || KeychainStore.IsBroken(twin))
            {
                AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(g, null);
                _open = null;
                return;
            }

            BoxInventory(_box) = inv;
            _open = twin;
        }

        // A sort that just made more room brings the box in again (only
        // when nothing is in hand, so the grid doesn't shift under one).
        if (DragItem(g) == null) KeychainStore.FitAndSave(_open);
    }

    /// <summary>
    ///     The one other keychain in the bag with the same saved keys as
    ///     the one that went missing. Null if there is none or more than one.
    /// </summary>
    private static ItemData SameChain(Inventory bag, ItemData gone)
    {
        // A chain with no saved keys matches another with none, since both values are null.
        gone.m_customData.TryGetValue(KeychainStore.DataKey, out var saved);
        ItemData twin = null;
        foreach (var x in bag.GetAllItems())
        {
            if (x == gone || !KeychainItem.IsKeychain(x)) continue;
            x.m_customData.TryGetValue(KeychainStore.DataKey, out var other);
            if (other != saved) continue;
            // Two matches are ambiguous, so no twin is followed.
            if (twin != null) return null;
            twin = x;
        }

        return twin;
    }

    [HarmonyPatch(typeof(Container), "IsOwner")]
    private static class IsOwnerPatch
    {
        /// <summary>
        /// Our box always counts as owned. Every other container runs the original check.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!IsOurs(__instance)) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "SetInUse")]
    private static class SetInUsePatch
    {
        /// <summary>
        /// In-use state is never set for our box.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            return !IsOurs(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "StackAll")]
    private static class StackAllPatch
    {
        private static bool Prefix(Container __instance)
        {
            // Would drop keys into a chest. The button is hidden anyway.
            return !IsOurs(__instance);
        }
    }

    /// <summary>
    ///     Using a keychain from the bag opens its box; using the same
    ///     chain again while its box is open closes it.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    private static class UseItemPatch
    {
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemData item)
        {
            if (!KeychainItem.IsKeychain(item)) return true;
            // Only the local player's own use opens a box.
            if (__instance is not Player p || !p || p != Player.m_localPlayer) return true;
            var bag = p.GetInventory();
            // A null inventory means the bag. A chain used from any other inventory gets vanilla
            // behaviour.
            if ((inventory ?? bag) != bag || !bag.ContainsItem(item)) return true;

            var g = InventoryGui.instance;
            // Only this exact keychain's own panel closes on its second
            // right-click - another chain's panel is replaced by the
            // open below instead.
            if (g && _open == item && _box && CurrentContainer(g) == _box)
            {
                AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(g, null);
                _open = null;
                // Returning false skips vanilla UseItem, so the chain itself is never used or
                // equipped.
                return false;
            }

            Open(p, item);
            return false;
        }
    }
}
