/*
 * BepInEx plugin entry point that wires the keychain into the game. Awake binds the config
 * entries, registers the English strings, defers item registration until vanilla prefabs exist and
 * applies every Harmony patch in the assembly. Start then adds the optional equipment slot and
 * installs the compatibility patches on the same Harmony instance. Update drives the keychain
 * window and the slot once per frame. OnDestroy removes only this instance's patches.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Keychain
{
    /// <summary>
    /// Every peer must run the mod with a matching minor version, and the soft dependency makes the
    /// extended inventory mod load first when it is installed.
    /// </summary>
    [BepInPlugin("renbelio.KeyWarden", "KeyWarden", "1.0.1")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// These are static so other classes can read them; they stay null until Awake binds them.
        /// </summary>
        internal static ConfigEntry<string> Recipe, Station, Keys;
        internal static ConfigEntry<int> StationLevel;
        internal static ConfigEntry<bool> AnyKey, KeysToChain, AzuSlot;

        private Harmony _harmony;

        /// <summary>
        /// Keys carry no "$" here; the rest of the code looks them up with a "$" prefix, which
        /// Localization resolves against this table.
        /// </summary>
        internal static readonly Dictionary<string, string> English = new()
        {
            { "item_kw_keychain", "Keychain" },
            { "item_kw_keychain_description", "A sturdy tin ring for your keys. Right-click it to open it. Keys on the chain still open their doors while you carry it." },
            { "keychain_onlykeys", "Only keys fit on the keychain" },
            { "keychain_emptyfirst", "Empty the keychain first (it still holds keys)" },
            { "keychain_keys", "Keys" },
            { "keychain_none", "none" },
            { "keychain_unreadable", "This keychain's keys could not be read (is the mod that adds them missing?). It was left untouched." }
        };

        private void Awake()
        {
            // Admin entries carry IsAdminOnly for the configuration manager; Local ones carry only
            // their sort order.
            static ConfigurationManagerAttributes Admin(int order)
            {
                return new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order };
            }

            static ConfigurationManagerAttributes Local(int order)
            {
                return new ConfigurationManagerAttributes { Order = order };
            }

            Recipe = Config.Bind("1 - Crafting", "Recipe", "LeatherScraps:4,HardAntler:1,Tin:1",
                new ConfigDescription("Crafting cost, as Prefab:Amount separated by commas. Needs a restart.",
                    null, Admin(3)));
            Station = Config.Bind("1 - Crafting", "Crafting station", "piece_workbench",
                new ConfigDescription("Prefab name of the station that crafts it. Needs a restart.", null,
                    Admin(2)));
            // AcceptableValueRange keeps the level between 1 and 10.
            StationLevel = Config.Bind("1 - Crafting", "Station level", 1,
                new ConfigDescription("Station level needed. Needs a restart.", new AcceptableValueRange<int>(1, 10),
                    Admin(1)));
            Keys = Config.Bind("2 - Keys", "Keys",
                "CryptKey,DvergrKey,HildirKey_forestcrypt,HildirKey_mountaincave,HildirKey_plainsfortress,BloodGoldKey,BOM_EikthyrKey,BOM_BonemassKey,BOM_CrystalKey,BOM_LavaKey",
                new ConfigDescription("Prefab names of the items that fit on the keychain, separated by commas; names the game doesn't have are skipped. Default: the vanilla keys (Swamp key, Sealbreaker, Hildir's keys, Bloodgold key) + Blackbear's Ore Mines keys (its coal and iron mines use the Swamp key). Not the Sealbreaker fragments: crafting can't use items on the chain.",
                    null, Admin(3)));
            AnyKey = Config.Bind("2 - Keys", "Accept any key", true,
                new ConfigDescription(
                    "Also accept every item that any door in the game uses as its key (keys from other dungeon mods). Tools or crafting items with key in the name are not taken.",
                    null, Admin(2)));
            KeysToChain = Config.Bind("2 - Keys", "Keys go onto the keychain", true,
                new ConfigDescription(
                    "Keys you pick up go straight onto your keychain (the worn one first) when you carry one.",
                    null, Local(1)));
            AzuSlot = Config.Bind("3 - Compatibility", "AzuEPI slot", true,
                new ConfigDescription(
                    "With AzuExtendedPlayerInventory installed: give the keychain its own \"Keychain\" equipment slot. Needs a restart. Off: the keychain works from the bag only (AzuEPI moves one out of the removed slot into the bag).",
                    null, Local(1)));

            var loc = LocalizationManager.Instance.GetLocalization();
            var lang = "English";
            // The language name is passed by ref because the AddTranslation overload takes it that
            // way.
            loc.AddTranslation(ref lang, English);

            // Registration waits for this event because the recipe and station names refer to
            // vanilla prefabs.
            PrefabManager.OnVanillaPrefabsAvailable += KeychainItem.Register;
            _harmony = new Harmony("renbelio.KeyWarden");
            // PatchAll also picks up the nested private patch classes in KeyPatches and
            // KeychainWindow.
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void Start()
        {
            // These run after Awake, and KeychainCompat reuses _harmony so that OnDestroy undoes
            // its patches too.
            AzuEpiSlot.TryAdd();
            KeychainCompat.Install(_harmony);
        }

        private void Update()
        {
            // Tick returns at once when no box is open.
            KeychainWindow.Tick();
            AzuEpiSlot.Tick();
        }

        private void OnDestroy()
        {
            // Unpatching by this Id leaves other mods' patches in place; the null check covers an
            // Awake that never got as far as creating _harmony.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
