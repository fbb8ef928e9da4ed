/*
 * Loads the plugin once for the whole run and gives every test a fresh example world plus short
 * helpers. The static constructor clears the BepInEx folder, loads the plugins through the example
 * host and records the default keys setting. NewWorld puts the settings back, rebuilds the world,
 * runs one frame and clears the shown messages. The helpers copy items from ObjectDB prefabs, put
 * them in the local player's bag, use or drag them through the inventory GUI and round-trip a bag
 * through a ZPackage. Parallel runs are off because all of this state is static and shared.
 */
using System.IO;
using HarmonyLib;
using Keychain.Example;
using UnityEngine;
using Xunit;
using static ItemDrop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keychain.Tests
{
    /// <summary>The plugin loaded once for the run, as the example host loads it, on a new example world per test.</summary>
    internal static class Game
    {
        /// <summary>
        /// The object the plugins were loaded onto, so tests can reach the Plugin component or
        /// attach another plugin to it.
        /// </summary>
        internal static readonly GameObject Loader;
        private static readonly string DefaultKeys;

        static Game()
        {
            // Deleting the folder first means the config file read in J01 is the one this run
            // wrote, with no entries left from an earlier run.
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Loader = Program.LoadPlugins(false);
            // Recorded after loading so that NewWorld can undo any test's change to the keys
            // setting.
            DefaultKeys = Plugin.Keys.Value;
        }

        internal static Player Me => Player.m_localPlayer;
        internal static Inventory Bag => Me.GetInventory();
        /// <summary>
        /// Null whenever no container is open, which is how tests check that a chain's panel is
        /// shut.
        /// </summary>
        internal static Inventory Panel => InventoryGui.instance.IsContainerOpen() ? InventoryGui.instance.m_containerGrid.GetInventory() : null;

        internal static void NewWorld(params string[] without)
        {
            // Settings are reset before the world is built, so a test that changed them cannot
            // affect the next one.
            Plugin.Keys.Value = DefaultKeys;
            (Plugin.AnyKey.Value, Plugin.KeysToChain.Value) = (true, true);
            World.Build(without);
            // One frame lets the new world's behaviours run, and clearing the messages afterwards
            // leaves only the test's own messages for assertions that call Single.
            MonoBehaviour.RunFrame();
            MessageHud.m_shown.Clear();
        }

        internal static ItemData Item(string prefab, int n = 1)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = n;
            return item;
        }

        internal static ItemData Give(string prefab, int n = 1)
        {
            var item = Item(prefab, n);
            // The assert makes a full or refusing bag fail here, where the cause is clear.
            Assert.True(Bag.AddItem(item));
            return item;
        }

        /// <summary>A keychain in the bag with the given keys on it.</summary>
        internal static ItemData Chain(params string[] keys)
        {
            var chain = Give(KeychainItem.Prefab);
            // Each key goes on as its own one-item stack, and a refused item fails the test at
            // this point.
            foreach (var key in keys) Assert.True(KeychainStore.Get(chain).AddItem(Item(key)));
            return chain;
        }

        internal static void Use(ItemData item)
        {
            Me.UseItem(Bag, item, true);
            // The frame lets the panel open, switch or close before the test looks at it.
            MonoBehaviour.RunFrame();
        }

        internal static bool Drag(Inventory from, ItemData item, bool toPanel, int x, int y)
        {
            var gui = InventoryGui.instance;
            // Drops the whole stack on the cell (x, y) of the container grid or the player grid
            // and returns whether that grid accepted it, so refusals can be asserted.
            return (toPanel ? gui.m_containerGrid : gui.m_playerGrid).DropItem(from, item, item.m_stack, new Vector2i(x, y));
        }

        /// <summary>
        /// Reads the private width and height through field refs as (width, height), for example
        /// (3, 1) for a box holding two keys in J06.
        /// </summary>
        internal static (int, int) Size(Inventory inv) =>
            (AccessTools.FieldRefAccess<Inventory, int>("m_width")(inv), AccessTools.FieldRefAccess<Inventory, int>("m_height")(inv));

        internal static Inventory Reload(Inventory from, params string[] without)
        {
            var pkg = new ZPackage();
            from.Save(pkg);
            // The new world may leave out the prefabs named in without, so a load can be run as if
            // their mod were missing.
            NewWorld(without);
            // Loads into the new player's bag, so the returned items are new objects read back
            // from the save.
            Bag.Load(new ZPackage(pkg.GetArray()));
            return Bag;
        }
    }
}
