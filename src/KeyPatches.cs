using System.Linq;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;

namespace Keychain;

/// <summary>
///     Door keys, the weight, the tooltip, the teleport check and what a
///     keychain's box takes.
/// </summary>
internal static class KeyPatches
{
    private static Inventory LocalBag()
    {
        var p = Player.m_localPlayer;
        return p ? p.GetInventory() : null;
    }

    /// <summary>
    ///     Nothing but keys may end up in a chain's box.
    /// </summary>
    private static bool Refuse(Inventory inv, ItemData item)
    {
        // An empty spot (null item) is never refused.
        return item != null && KeychainStore.IsChainInventory(inv) && !KeychainItem.IsKey(item);
    }

    private static void SayOnlyKeys()
    {
        var p = Player.m_localPlayer;
        if (p) p.Message(MessageHud.MessageType.Center, "$keychain_onlykeys");
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), typeof(string), typeof(bool))]
    private static class HaveItemPatch
    {
        private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // The nested HaveItem on a chain's box also reaches this postfix and stops here,
            // because that box is not the bag.
            if (__result || !KeychainItem.IsKeyName(name) || __instance != LocalBag()) return;
            foreach (var item in __instance.GetAllItems())
                if (KeychainItem.IsKeychain(item))
                {
                    var inv = KeychainStore.Get(item);
                    if (inv != null && inv.HaveItem(name, matchWorldLevel))
                    {
                        __result = true;
                        return;
                    }
                }
        }
    }

    /// <summary>
    ///     Using a key takes it off the chain: what the bag itself lacks
    ///     is taken from the keychains in it.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(string), typeof(int), typeof(int), typeof(bool))]
    private static class RemoveByNamePatch
    {
        private static void Prefix(Inventory __instance, string name, int amount, int itemQuality,
            bool worldLevelBased, out int __state)
        {
            __state = 0;
            if (!KeychainItem.IsKeyName(name) || __instance != LocalBag()) return;
            // Counted before vanilla removes anything. Needing 1 with 0 in the bag leaves 1 for
            // the chains, and with 1 in the bag leaves 0.
            __state = Mathf.Max(0, amount - __instance.CountItems(name, itemQuality, worldLevelBased));
        }

        private static void Postfix(Inventory __instance, string name, int itemQuality,
            bool worldLevelBased, int __state)
        {
            var left = __state;
            if (left <= 0) return;
            foreach (var item in __instance.GetAllItems().ToArray())
            {
                if (left <= 0) break;
                if (!KeychainItem.IsKeychain(item)) continue;
                var inv = KeychainStore.Get(item);
                // Broken chains are skipped so their keys stay untouched.
                if (inv == null || KeychainStore.IsBroken(item)) continue;
                var n = inv.CountItems(name, itemQuality, worldLevelBased);
                if (n <= 0) continue;
                var take = Mathf.Min(n, left);
                // This removal on a chain's box runs the prefix with a state of 0, since the box
                // is not the bag.
                inv.RemoveItem(name, take, itemQuality, worldLevelBased);
                left -= take;
            }
        }
    }

    /// <summary>
    ///     Adding anything but a key to a chain's box is refused.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemData))]
    private static class AddItemPatch
    {
        /// <summary>
        /// A refusal returns false and skips the original. The two overloads below apply the same
        /// check.
        /// </summary>
        private static bool Prefix(Inventory __instance, ItemData item, ref bool __result)
        {
            if (!Refuse(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemData), typeof(Vector2i))]
    private static class AddItemAtPatch
    {
        private static bool Prefix(Inventory __instance, ItemData item, ref bool __result)
        {
            if (!Refuse(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem",
        typeof(ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    private static class AddItemGridPatch
    {
        private static bool Prefix(Inventory __instance, ItemData item, ref bool __result)
        {
            if (!Refuse(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    ///     Moving between two inventories: turned down when a non-key would
    ///     go into a chain's box, or a non-key sitting on the target spot
    ///     would be swapped out of one.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    private static class DropItemPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemData item, Vector2i pos,
            ref bool __result)
        {
            var to = __instance.GetInventory();
            // Moves inside one inventory pass, so a box only rearranges keys it already holds.
            if (to == fromInventory) return true;
            var occupant = to?.GetItemAt(pos.x, pos.y);
            // A swap sends the target's occupant back to the source, so a non-key leaving a
            // chain's box is refused too.
            if (!Refuse(to, item) && !Refuse(fromInventory, occupant)) return true;

            SayOnlyKeys();
            __result = false;
            return false;
        }
    }

    /// <summary>
    ///     A keychain weighs what its keys do on top of its own weight.
    /// </summary>
    [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetWeight))]
    private static class WeightPatch
    {
        private static void Postfix(ItemData __instance, ref float __result)
        {
            if (!KeychainItem.IsKeychain(__instance)) return;
            var inv = KeychainStore.Get(__instance);
            // Before ObjectDB is ready, Get is null and only the chain's own weight counts.
            if (inv != null) __result += inv.GetTotalWeight();
        }
    }

    /// <summary>
    ///     The keys on the keychain, listed at the end of the tooltip.
    /// </summary>
    [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetTooltip),
        typeof(ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static class TooltipPatch
    {
        private static void Postfix(ItemData item, bool crafting, ref string __result)
        {
            // The crafting preview lists no keys.
            if (crafting || !KeychainItem.IsKeychain(item)) return;
            var inv = KeychainStore.Get(item);
            if (inv == null) return;
            var keys = inv.GetAllItems().Select(k =>
                Localization.instance.Localize(k.m_shared.m_name)).ToArray();
            __result += "\n\n" + Localization.instance.Localize("$keychain_keys") + ": "
                        + (keys.Length == 0
                            ? Localization.instance.Localize("$keychain_none")
                            : string.Join(", ", keys));
        }
    }

    /// <summary>
    ///     Teleporting is blocked while a key that can't teleport is on a
    ///     keychain in the inventory.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
    private static class TeleportPatch
    {
        private static void Postfix(Inventory __instance, bool allowAllItems, ref bool __result)
        {
            // The nested check on a chain's box returns here, so only outer inventories look
            // inside chains.
            if (!__result || KeychainStore.IsChainInventory(__instance)) return;
            foreach (var item in __instance.GetAllItems())
                if (KeychainItem.IsKeychain(item))
                {
                    var inv = KeychainStore.Get(item);
                    if (inv != null && !inv.IsTeleportable(allowAllItems))
                    {
                        __result = false;
                        return;
                    }
                }
        }
    }
}
