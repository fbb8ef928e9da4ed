/*
 * Builds the keychain item and decides which items count as keys. KeyNames collects the shared
 * names of the prefabs listed in the Keys setting. When AnyKey is on, it also adds the key item of
 * every door in the scene's prefabs. It caches the result until the ObjectDB, the settings or the
 * scene change. Register clones the necklace into an unstackable misc item, with a recipe read
 * from config, and then hands the prefab to KeychainLook for its ring model.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keychain
{
    /// <summary>The keychain item: a ring that holds keys.</summary>
    internal static class KeychainItem
    {
        internal const string Prefab = "KW_Keychain";
        internal const string Token = "$item_kw_keychain";
        private const string BasePrefab = "SilverNecklace";

        /// <summary>Key detection walks ObjectDB and every door prefab in the scene - cache until either changes.</summary>
        private static HashSet<string> _keyNames;
        /// <summary>
        /// The ObjectDB and signature the cached set was built from; a call reuses the cache only
        /// when both still match.
        /// </summary>
        private static ObjectDB _builtFor;
        private static string _builtFrom;

        /// <summary>Names of everything that counts as a key: the configured keys plus whatever doors use.</summary>
        internal static HashSet<string> KeyNames
        {
            get
            {
                var bank = ObjectDB.instance;
                // Zone reset hands back a fresh ObjectDB and a fresh scene - either way the scan is stale.
                string signature = $"{Plugin.Keys.Value}|{Plugin.AnyKey.Value}|"
                    + $"{(ZNetScene.instance ? ZNetScene.instance.GetInstanceID() : 0)}";
                if (_keyNames != null && _builtFor == bank && _builtFrom == signature)
                    return _keyNames;

                var names = new HashSet<string>();
                // With no ObjectDB an empty set is returned but not cached, so the next call scans
                // again.
                if (bank)
                {
                    // Entries are trimmed prefab names, for example "CryptKey, Foo". Names that
                    // resolve to no prefab with an ItemDrop are skipped. The set stores shared
                    // item names, which IsKey and IsKeyName compare against.
                    foreach (string key in Plugin.Keys.Value.Split(','))
                    {
                        GameObject go = bank.GetItemPrefab(key.Trim());
                        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                        if (drop)
                            names.Add(drop.m_itemData.m_shared.m_name);
                    }
                    if (Plugin.AnyKey.Value && ZNetScene.instance)
                        foreach (GameObject go in ZNetScene.instance.m_prefabs)
                        {
                            if (!go) continue;
                            // Passing true includes inactive children, so doors on disabled child
                            // objects still add their keys.
                            foreach (Door door in go.GetComponentsInChildren<Door>(true))
                                if (door.m_keyItem)
                                    names.Add(door.m_keyItem.m_itemData.m_shared.m_name);
                        }
                    _builtFor = bank;
                    _builtFrom = signature;
                    _keyNames = names;
                }
                return names;
            }
        }

        /// <summary>Whether the item counts as a key, by its shared name.</summary>
        internal static bool IsKey(ItemDrop.ItemData item) =>
            item?.m_shared != null && KeyNames.Contains(item.m_shared.m_name);

        internal static bool IsKeyName(string name) => name != null && KeyNames.Contains(name);

        /// <summary>
        /// Matching is by shared name alone, so any item whose name equals Token counts as a
        /// keychain.
        /// </summary>
        internal static bool IsKeychain(ItemDrop.ItemData item) =>
            item is { m_shared: { } s } && s.m_name == Token;

        internal static void Register()
        {
            // Unsubscribing first means a later firing of the event does not register the item a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            var config = new ItemConfig
            {
                Name = Token,
                Description = "$item_kw_keychain_description",
                CraftingStation = Plugin.Station.Value,
                MinStationLevel = Plugin.StationLevel.Value,
                Requirements = ParseRecipe(Plugin.Recipe.Value)
            };

            var item = new CustomItem(Prefab, BasePrefab, config);
            // If the clone fails, the method returns before AddItem, so nothing is registered.
            if (item.ItemPrefab == null)
            {
                Jotunn.Logger.LogError($"Keychain: could not clone {BasePrefab}");
                return;
            }

            // Make the cloned necklace a plain, unstackable misc item.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            // A stack size of 1 means keychains never stack.
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.5f;
            shared.m_value = 0;
            shared.m_teleportable = true;

            ItemManager.Instance.AddItem(item);

            // The item is already registered here, so a failure building the ring model only logs
            // a warning and leaves the item in place.
            try { KeychainLook.SetUpPrefab(item.ItemPrefab); }
            catch (Exception ex) { Jotunn.Logger.LogWarning($"Keychain: ring model not set up ({ex.Message})"); }
        }

        private static RequirementConfig[] ParseRecipe(string text)
        {
            var list = new List<RequirementConfig>();
            // Null is treated as empty. Text such as "LeatherScraps:4,Bronze:1" gives two
            // requirements. Pairs without exactly one colon, or with an amount that is not a
            // positive integer, are dropped.
            foreach (string pair in (text ?? "").Split(','))
            {
                string[] parts = pair.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int amount) && amount > 0)
                    list.Add(new RequirementConfig(parts[0].Trim(), amount, 0, true));
            }
            // If no pair is valid, the recipe falls back to 4 LeatherScraps.
            return list.Count > 0 ? list.ToArray() : new[] { new RequirementConfig("LeatherScraps", 4, 0, true) };
        }
    }
}
