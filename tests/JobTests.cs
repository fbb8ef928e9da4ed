/*
 * Checks each job of the plugin with one short test run against the shared loaded plugin. The
 * constructor builds a fresh world for every test, and the test bodies then drive the game only
 * through the helpers imported from Game: they make keychains with keys on them, use and drag
 * items, reload bags and read the results back. Jobs cover settings and patching, the keychain
 * item and its recipe, which items count as keys, the panel, the box size, saving, doors, taking
 * keys by name, weight, tooltips, teleporting, pickup, the dropped model and the
 * extended-inventory slot.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using AzuExtendedPlayerInventory;
using HarmonyLib;
using Keychain.Example;
using UnityEngine;
using Xunit;
using static Keychain.Tests.Game;

namespace Keychain.Tests
{
    /// <summary>One short test a job of the plugin, numbered as in the jobs list.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts in a newly built world.
        /// </summary>
        public JobTests() => NewWorld();

        private static bool Patched(string method) =>
            Harmony.GetPatchInfo(AccessTools.Method(typeof(Inventory), method, new[] { typeof(string), typeof(bool) }))?.Owners.Contains("renbelio.KeyWarden") == true;

        [Fact]
        public void J01_StartBindsSettingsTextsAndPatches_AndOnDestroyUnpatches()
        {
            var cfg = File.ReadAllLines(Path.Combine("BepInEx", "config", "renbelio.KeyWarden.cfg"));
            // The config is expected to hold three sections and seven settings.
            Assert.Equal(3, cfg.Count(l => l.StartsWith("[")));
            Assert.Equal(7, cfg.Count(l => l.Contains(" = ")));
            Assert.Equal("Only keys fit on the keychain", Localization.instance.Localize("$keychain_onlykeys"));
            Assert.True(Patched("HaveItem"));

            var plugin = Loader.GetComponent<Plugin>();
            // OnDestroy is not public, so it is called through reflection, and it should remove
            // the patch.
            typeof(Plugin).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
            Assert.False(Patched("HaveItem"));
            // The plugin is loaded only once per run, so the patches are applied again here for
            // the tests that come after.
            new Harmony("renbelio.KeyWarden").PatchAll(typeof(Plugin).Assembly);
        }

        [Fact]
        public void J02_KeychainIsClonedFromTheNecklaceWithItsRecipe()
        {
            var shared = ObjectDB.instance.GetItemPrefab("KW_Keychain").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(("$item_kw_keychain", ItemDrop.ItemData.ItemType.Misc, 1, 0.5f, 0),
                (shared.m_name, shared.m_itemType, shared.m_maxStackSize, shared.m_weight, shared.m_value));
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "KW_Keychain");
            Assert.Equal(("piece_workbench", 1), (recipe.m_craftingStation, recipe.m_minStationLevel));
            Assert.Equal("LeatherScraps:4,HardAntler:1,Tin:1", string.Join(",", recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}")));
        }

        [Fact]
        public void J03_KeysAreTheSettingsKeysAndEveryDoorsKey_RescannedOnChange()
        {
            // CryptKey is in the default keys setting, and the other mod's key counts only because
            // AnyKey also admits every door's key.
            Assert.True(KeychainItem.IsKey(Item("CryptKey")));
            Assert.True(KeychainItem.IsKey(Item(World.OtherModKey)));
            Assert.False(KeychainItem.IsKey(Item("DvergrKeyFragment")));
            Plugin.AnyKey.Value = false;
            // With AnyKey off, only the names in the keys setting remain keys.
            Assert.False(KeychainItem.IsKey(Item(World.OtherModKey)));
            // The unknown name is tolerated, and the new list replaces the old one at once, so the
            // fragment becomes a key and CryptKey stops being one.
            Plugin.Keys.Value = "NoSuchKey, DvergrKeyFragment";
            Assert.True(KeychainItem.IsKey(Item("DvergrKeyFragment")));
            Assert.False(KeychainItem.IsKey(Item("CryptKey")));
        }

        [Fact]
        public void J04_UsingAChainOpensItsKeys_AgainCloses_AnotherSwitches()
        {
            var a = Chain("CryptKey");
            // Chain a holds one key and chain b none, so the panel's contents show which chain is
            // open.
            var b = Chain();
            Use(a);
            Assert.Equal("$item_cryptkey", Panel.GetAllItems().Single().m_shared.m_name);
            Use(b);
            // Using the other chain switches the open panel to b's empty box.
            Assert.Empty(Panel.GetAllItems());
            // Using the open chain again closes the panel.
            Use(b);
            Assert.Null(Panel);
            Use(a);
            // Taking the open chain out of the bag closes its panel after the next frame.
            Bag.RemoveItem(a);
            MonoBehaviour.RunFrame();
            Assert.Null(Panel);
        }

        [Fact]
        public void J05_OnlyKeysGoOntoTheChain()
        {
            var chain = Chain("CryptKey", "BloodGoldKey");
            var box = KeychainStore.Get(chain);
            // All three AddItem overloads refuse an item that is not a key.
            Assert.False(box.AddItem(Item("Wood")));
            Assert.False(box.AddItem(Item("Wood"), new Vector2i(2, 0)));
            Assert.False(box.AddItem(Item("Wood"), 1, 2, 0, true));

            Use(chain);
            var wood = Give("Wood");
            Assert.False(Drag(Bag, wood, true, 2, 0));
            Assert.Equal("Only keys fit on the keychain", MessageHud.m_shown.Single());
            // Dragging a key onto the wood in the bag is refused, because the swap would put the
            // wood onto the chain.
            Assert.False(Drag(box, box.GetItemAt(0, 0), false, wood.m_gridPos.x, wood.m_gridPos.y));
            // Dropping the key at (0,0) onto BloodGoldKey at (1,0) swaps the two keys, so
            // BloodGoldKey moves to (0,0) and there are still two.
            Assert.True(Drag(box, box.GetItemAt(0, 0), true, 1, 0));
            Assert.Equal("$item_bloodgoldkey", box.GetItemAt(0, 0).m_shared.m_name);
            Assert.Equal(2, box.NrOfItems());
        }

        [Fact]
        public void J06_TheBoxGrowsOnAddingAndRepacksWhenKeysLeave()
        {
            var chain = Chain("CryptKey");
            var box = KeychainStore.Get(chain);
            Assert.True(box.AddItem(Item("BloodGoldKey")));
            // Two keys give three columns, one of them free.
            Assert.Equal((3, 1), Size(box));
            box.RemoveItem(box.GetItemAt(0, 0));
            // Using the chain repacks it, so the remaining key moves from (1,0) to (0,0) and the
            // box shrinks to (2, 1).
            Use(chain);
            Assert.Equal((2, 1), Size(box));
            Assert.Equal("$item_bloodgoldkey", box.GetItemAt(0, 0).m_shared.m_name);
        }

        [Fact]
        public void J07_KeysSurviveASave_AndKeysOfAMissingModComeBack()
        {
            Chain("CryptKey", "BOM_LavaKey");
            // Reloading without the BOM_LavaKey prefab leaves only CryptKey visible and keeps the
            // missing key hidden.
            var chain = Reload(Bag, "BOM_LavaKey").GetAllItems().Single();
            Assert.Equal("$item_cryptkey", KeychainStore.Get(chain).GetAllItems().Single().m_shared.m_name);
            Assert.True(KeychainStore.HasHidden(chain));
            KeychainStore.Get(chain).AddItem(Item("BloodGoldKey"));

            // Adding BloodGoldKey earlier did not lose the hidden key, and once every prefab
            // exists again a reload brings back all three keys with nothing hidden.
            chain = Reload(Bag).GetAllItems().Single();
            Assert.Equal(new[] { "$item_bloodgoldkey", "$item_bom_lavakey", "$item_cryptkey" },
                KeychainStore.Get(chain).GetAllItems().Select(k => k.m_shared.m_name).OrderBy(n => n));
            Assert.False(KeychainStore.HasHidden(chain) || KeychainStore.IsBroken(chain));
        }

        [Fact]
        public void J08_ADoorOpensWithItsKeyOnAChain()
        {
            // The door stays shut until the player holds a chain with its key, and a chain without
            // DvergrKey does not open the DvergrKey door.
            Assert.False(World.DoorFor("CryptKey").Interact(Me));
            Chain("CryptKey");
            Assert.True(World.DoorFor("CryptKey").Interact(Me));
            Assert.False(World.DoorFor("DvergrKey").Interact(Me));
        }

        [Fact]
        public void J09_TakingKeysByNameTakesWhatTheBagLacksFromItsChains()
        {
            // Three separate CryptKeys on the chain and one in the bag. Removing three takes the
            // bag's one and then two from the chain, which leaves one on the chain.
            var chain = Chain("CryptKey", "CryptKey", "CryptKey");
            Give("CryptKey");
            Bag.RemoveItem("$item_cryptkey", 3);
            Assert.Equal(0, Bag.CountItems("$item_cryptkey"));
            Assert.Equal(1, KeychainStore.Get(chain).CountItems("$item_cryptkey"));
        }

        [Fact]
        public void J10_AChainWeighsItselfAndItsKeys()
        {
            var chain = Chain("DvergrKey", "CryptKey");
            // With the chain's own 0.5 from J02, 1.1 leaves 0.6 for both keys. Adding two
            // CryptKeys raises the bag, which holds only the chain, to 1.3, so each CryptKey adds
            // 0.1.
            Assert.Equal(1.1f, chain.GetWeight(), 3);
            KeychainStore.Get(chain).AddItem(Item("CryptKey", 2));
            Assert.Equal(1.3f, Bag.GetTotalWeight(), 3);
        }

        [Fact]
        public void J11_TheTooltipListsTheKeys()
        {
            string Tip(ItemDrop.ItemData i, bool crafting) => ItemDrop.ItemData.GetTooltip(i, 1, crafting, 1, 1, true);
            Assert.EndsWith("\n\nKeys: none", Tip(Chain(), false));
            var chain = Chain("CryptKey", "BloodGoldKey");
            // Keys are listed by their localized names in the order they went on the chain.
            Assert.EndsWith("\n\nKeys: Swamp key, Bloodgold key", Tip(chain, false));
            // The keys line is left out of the crafting tooltip.
            Assert.DoesNotContain("Keys:", Tip(chain, true));
        }

        [Fact]
        public void J12_AKeyThatCantTeleportOnAChainBlocksTheBag()
        {
            var chain = Chain("CryptKey");
            Assert.True(Bag.IsTeleportable(false));
            KeychainStore.Get(chain).AddItem(Item("DvergrKey"));
            // One key that cannot be teleported makes the whole bag non-teleportable, even though
            // it is on a chain.
            Assert.False(Bag.IsTeleportable(false));
        }

        [Fact]
        public void J13_PickedUpKeysGoOntoTheWornChainWithEveryLooseCopy()
        {
            var plain = Chain();
            var worn = Chain();
            // Only the equipped chain takes picked-up keys.
            worn.m_equipped = true;
            Give("CryptKey");
            Assert.True(Me.Pickup(Object.Instantiate(ObjectDB.instance.GetItemPrefab("CryptKey"))));
            // The picked-up key and the loose copy already in the bag both move to the worn chain,
            // which gives two.
            Assert.Equal(2, KeychainStore.Get(worn).CountItems("$item_cryptkey"));
            Assert.Empty(KeychainStore.Get(plain).GetAllItems());

            // With the setting off, a pickup stays in the bag, and it is the only loose CryptKey
            // left after the earlier move.
            Plugin.KeysToChain.Value = false;
            Me.Pickup(Object.Instantiate(ObjectDB.instance.GetItemPrefab("CryptKey")));
            Assert.Equal(1, Bag.CountItems("$item_cryptkey"));
        }

        [Fact]
        public void J14_ADroppedChainShowsItsKeysOnARing()
        {
            var chain = Chain("CryptKey", "BloodGoldKey");
            Bag.RemoveItem(chain);
            var go = Object.Instantiate(chain.m_dropPrefab);
            // Giving the dropped object the chain's item data lets the next frame build the key
            // model from it.
            go.GetComponent<ItemDrop>().m_itemData = chain;
            MonoBehaviour.RunFrame();
            var model = go.GetComponentsInChildren<Transform>(true).Single(t => t.name == KeychainLook.ModelNode);
            // The model node holds a ring first, then one child per key in the order the keys were
            // added.
            Assert.Equal(new[] { "ring", "CryptKey", "BloodGoldKey" }, Enumerable.Range(0, model.childCount).Select(i => model.GetChild(i).name));
            Assert.Equal(0.3f * 0.836f, model.GetChild(0).localPosition.y, 3);
        }

        [Fact]
        public void J15_WithAzuEpiTheChainInTheKeychainSlotIsWorn()
        {
            var azu = Loader.AddComponent<AzuExtendedPlayerInventoryPlugin>();
            try
            {
                // With the slot setting off, adding the slot must register nothing, which shows as
                // the position (-1, -1).
                Plugin.AzuSlot.Value = false;
                AzuEpiSlot.TryAdd();
                NewWorld();
                Assert.Equal(new Vector2i(-1, -1), API.GetSlotPosition("Keychain"));
                Plugin.AzuSlot.Value = true;
                AzuEpiSlot.TryAdd();
                NewWorld();
                var (a, b) = (Chain(), Chain());
                // Dropping b into the slot cell at (0, 4) of the player grid makes b the worn
                // chain and leaves a unworn.
                Assert.True(Drag(Bag, b, false, 0, 4));
                MonoBehaviour.RunFrame();
                Assert.Equal((false, true), (a.m_equipped, b.m_equipped));
                Me.Pickup(Object.Instantiate(ObjectDB.instance.GetItemPrefab("CryptKey")));
                // The key picked up then goes onto the chain in the slot.
                Assert.Single(KeychainStore.Get(b).GetAllItems());
            }
            finally
            {
                Object.DestroyImmediate(azu);
                // Removing the component and its plugin entry lets later tests run as if the
                // extended-inventory plugin were absent.
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(AzuExtendedPlayerInventoryPlugin.GUID);
            }
        }

        [Fact]
        public void J16_StartLeavesEveryPatchTheAttributesName_AndNoCompatPatchWithoutItsPlugin()
        {
            // Every patch type in the plugin assembly must match exactly one method patched under
            // the plugin's id.
            var named = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes<HarmonyPatch>().Any());
            Assert.Equal(named, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("renbelio.KeyWarden")));
        }
    }
}
