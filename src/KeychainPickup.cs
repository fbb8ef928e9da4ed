using HarmonyLib;
using System.Linq;

namespace Keychain
{
    /// <summary>
    /// Moves loose keys onto a keychain. Takes the first ring that isn't broken,
    /// equipped ones first.
    /// </summary>
    internal static class KeychainPickup
    {
        internal static void MoveOntoChain(Player me, string keyName)
        {
            Inventory main = me.GetInventory();
            // Broken rings are excluded. Equipped rings sort first, and the sort is stable, so
            // ties keep inventory order.
            var rings = main.GetAllItems().Where(KeychainItem.IsKeychain).Where(c => KeychainStore.Get(c) != null && !KeychainStore.IsBroken(c))
                            .OrderByDescending(c => c.m_equipped).ToList();
            if (rings.Count == 0) return;

            // Only the first ring receives keys; any other rings are left as they are.
            Inventory pouch = KeychainStore.Get(rings[0]);
            if (pouch == null) return;
            // Snapshotted because moving items changes the main inventory list. Every loose copy
            // of that key moves, not just the one picked up.
            foreach (ItemDrop.ItemData key in main.GetAllItems().Where(i => i.m_shared.m_name == keyName && !KeychainItem.IsKeychain(i)).ToArray())
                pouch.MoveItemToThis(main, key);
        }

        /// <summary>Keys picked up on their own join the ring rather than landing in the main inventory loose.</summary>
        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class PickupPatch
        {
            private static void Postfix(Humanoid __instance, bool __result, UnityEngine.GameObject go)
            {
                if (!__result || !Plugin.KeysToChain.Value) return;
                // Only the local player's own pickups are redirected.
                if (!(__instance is Player me) || me != Player.m_localPlayer || !go) return;
                var drop = go.GetComponent<ItemDrop>();
                if (!drop || !KeychainItem.IsKey(drop.m_itemData)) return;
                MoveOntoChain(me, drop.m_itemData.m_shared.m_name);
            }
        }
    }
}
