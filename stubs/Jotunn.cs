// Stand-in for Jotunn, the modding library: its GUID and attributes, translations handed to the game's
// Localization, the vanilla-prefabs event, and custom items cloned from a game prefab and put, with their
// recipes, into every ObjectDB the game makes.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

/// <summary>Read by the configuration manager: who may change an entry, and where it is listed.</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public int? Order;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogWarning(object data) => Console.WriteLine($"[Warning:Jotunn] {data}");
        public static void LogError(object data) => Console.WriteLine($"[Error:Jotunn] {data}");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) =>
            (EnforceModOnClients, EnforceSameVersion) = (enforceMod, enforceVersion);

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) =>
            (Item, Amount, AmountPerLevel, Recover) = (item, amount, amountPerLevel, recover);

        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>Words for the game's selected language reach its Localization.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            if (language != Localization.instance.GetSelectedLanguage()) return;
            foreach (var kv in words) Localization.instance.AddWord(kv.Key, kv.Value);
        }
    }

    public class CustomItem
    {
        /// <summary>A copy of <paramref name="basePrefab"/> named <paramref name="name"/>, or no prefab when the base is not found.</summary>
        public CustomItem(string name, string basePrefab, ItemConfig itemConfig)
        {
            Config = itemConfig;
            var source = Managers.PrefabManager.Cache.GetPrefab<GameObject>(basePrefab);
            if (!source) return;
            ItemPrefab = UnityEngine.Object.Instantiate(source);
            ItemPrefab.name = name;
            // Kept inactive like every prefab, so the copy never starts in the world.
            ItemPrefab.transform.SetParent(Managers.PrefabManager.Holder.transform, false);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal ItemConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        private readonly CustomLocalization _localization = new();
        public CustomLocalization GetLocalization() => _localization;
    }

    public class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        internal static readonly GameObject Holder = new("Jotunn prefabs");

        static PrefabManager() => Holder.SetActive(false);

        /// <summary>Called by ObjectDB.Awake: custom items go into the new ObjectDB, then the event fires.</summary>
        internal static void ObjectDBReady()
        {
            ItemManager.Instance.AddAll();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public static class Cache
        {
            /// <summary>A prefab of ObjectDB or of the scene, by name.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                var prefabs = (ObjectDB.instance ? ObjectDB.instance.m_items : new List<GameObject>())
                    .Concat(ZNetScene.instance ? ZNetScene.instance.m_prefabs : new List<GameObject>());
                var go = prefabs.FirstOrDefault(p => p && p.name == name);
                if (!go) return null;
                return go as T ?? go.GetComponent<T>();
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        private readonly List<CustomItem> _items = new();

        /// <summary>Kept for every later ObjectDB, and put into the current one now.</summary>
        public bool AddItem(CustomItem customItem)
        {
            _items.Add(customItem);
            if (ObjectDB.instance) Add(ObjectDB.instance, customItem);
            return true;
        }

        internal void AddAll()
        {
            foreach (var item in _items) Add(ObjectDB.instance, item);
        }

        private static void Add(ObjectDB db, CustomItem item)
        {
            db.m_items.Add(item.ItemPrefab);
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            var resources = new List<Recipe.Requirement>();
            foreach (var r in item.Config.Requirements)
            {
                var res = db.GetItemPrefab(r.Item);
                if (res) resources.Add(new Recipe.Requirement { m_resItem = res.GetComponent<ItemDrop>(), m_amount = r.Amount });
                else Logger.LogWarning($"{item.ItemPrefab.name}: recipe item {r.Item} not found");
            }
            db.m_recipes.Add(new Recipe
            {
                m_item = item.ItemDrop,
                m_craftingStation = item.Config.CraftingStation,
                m_minStationLevel = item.Config.MinStationLevel,
                m_resources = resources.ToArray()
            });
        }
    }
}
