/*
 * Covers the rules and error paths the plugin's jobs depend on, using the same fresh world and
 * Game helpers as the job tests. Some tests call KeychainStore and KeychainSplit directly: recipe
 * parsing, fitting a box to its keys, the icons shown for a chain and the hidden spans kept for
 * other versions. Others go through the bag and the panel to check that keys are taken by name,
 * that unreadable chains stay shut and unchanged, and how the panel behaves after the bag's items
 * are replaced from a save. Two private helpers build an unreadable chain and perform that
 * replacement.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using Xunit;
using static Keychain.Tests.Game;

namespace Keychain.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        public RuleTests() => NewWorld();

        [Fact]
        public void ParseRecipe_DropsBadAndNonPositivePairs_AndFallsBackToLeatherScraps()
        {
            // ParseRecipe is not public, so it is called through reflection, and each requirement
            // is written as Item:Amount.
            string Parse(string text) => string.Join(",", ((RequirementConfig[])AccessTools.Method(typeof(KeychainItem), "ParseRecipe")
                .Invoke(null, new object[] { text })).Select(r => $"{r.Item}:{r.Amount}"));
            // A zero amount, a pair without a colon, a non-numeric amount and a negative amount
            // are each dropped, so only Bronze:2 remains.
            Assert.Equal("Bronze:2", Parse("Bronze:2, Wood:0, junk, Tin:x, Iron:-1"));
            // When no pair survives, the recipe falls back to four LeatherScraps.
            Assert.Equal("LeatherScraps:4", Parse("Wood:0,,a:b:c"));
        }

        [Fact]
        public void Fit_LeavesOneFreeSlotInAtMostEightColumns_RepackingRowByRow()
        {
            var box = new Inventory("box", null, 8, 8);
            Assert.True(KeychainStore.Fit(box));
            // An empty box shrinks to a single free slot, and Fit reports a change.
            Assert.Equal((1, 1), Size(box));

            box = new Inventory("box", null, 8, 8);
            var keys = new[] { "CryptKey", "BloodGoldKey", "DvergrKey" };
            // The keys sit at columns 7, 6 and 5 of row 3, so reading row by row gives DvergrKey,
            // BloodGoldKey, CryptKey.
            for (var i = 0; i < 3; i++) box.AddItem(Item(keys[i]), new Vector2i(7 - i, 3));
            Assert.True(KeychainStore.Fit(box));
            // Three keys plus one free slot make four columns in one row.
            Assert.Equal((4, 1), Size(box));
            Assert.Equal(keys.Reverse().Select(k => "$item_" + k.ToLowerInvariant()), Enumerable.Range(0, 3).Select(x => box.GetItemAt(x, 0).m_shared.m_name));
            // A box that already fits returns false.
            Assert.False(KeychainStore.Fit(box));

            box = new Inventory("box", null, 8, 8);
            for (var i = 0; i < 8; i++) box.AddItem(Item("CryptKey"), new Vector2i(i, 7 - i));
            KeychainStore.Fit(box);
            // Eight keys plus a free slot need nine cells, and with at most eight columns that
            // gives (8, 2).
            Assert.Equal((8, 2), Size(box));
        }

        [Fact]
        public void ShownKeys_DealsFiveIconsOverTheDistinctKeys()
        {
            var chain = Chain();
            KeychainStore.Get(chain).AddItem(Item("CryptKey", 2));
            KeychainStore.Get(chain).AddItem(Item("BloodGoldKey", 10));
            // Two distinct keys with stacks of 2 and 10 fill the five icons as two CryptKeys and
            // three BloodGoldKeys.
            Assert.Equal(new[] { "CryptKey", "CryptKey", "BloodGoldKey", "BloodGoldKey", "BloodGoldKey" }, KeychainStore.ShownKeys(chain));
        }

        [Fact]
        public void TakingByName_LeavesChainsAloneWhileTheBagHasEnough_AndSkipsBrokenChains()
        {
            var chain = Chain("CryptKey");
            Give("CryptKey", 2);
            // The bag alone holds two, so the chain's key is left alone.
            Bag.RemoveItem("$item_cryptkey", 2);
            Assert.Equal(1, KeychainStore.Get(chain).CountItems("$item_cryptkey"));

            var broken = Unreadable();
            KeychainStore.Get(broken).AddItem(Item("CryptKey"));
            Bag.RemoveItem(chain);
            // With the good chain gone and no loose key left, the take must skip the broken chain,
            // which still holds its key.
            Bag.RemoveItem("$item_cryptkey", 1);
            Assert.Equal(1, KeychainStore.Get(broken).CountItems("$item_cryptkey"));
        }

        /// <summary>A chain in the bag whose saved keys are in a format too old to read.</summary>
        private static ItemDrop.ItemData Unreadable()
        {
            var chain = Item(KeychainItem.Prefab);
            var old = new ZPackage();
            // The leading number marks a format this code cannot read.
            old.Write(5);
            chain.m_customData[KeychainStore.DataKey] = old.GetBase64();
            Bag.AddItem(chain);
            return chain;
        }

        [Fact]
        public void HiddenKeysOfAnotherVersion_AreCarriedAlong()
        {
            var pkg = new ZPackage();
            KeychainStore.Get(Chain("BloodGoldKey")).Save(pkg);
            var span = KeychainSplit.ReadItems(new ZPackage(pkg.GetArray()), out _).Single();
            // Changing the version makes the span belong to another version, so it stays hidden
            // instead of being loaded.
            span.Version = 109;
            var chain = Item(KeychainItem.Prefab);
            chain.m_customData[KeychainStore.HiddenKey] = KeychainSplit.WriteHidden(new List<KeychainSplit.Span> { span }).GetBase64();

            var box = KeychainStore.Get(chain);
            Assert.Empty(box.GetAllItems());
            box.AddItem(Item("CryptKey"));
            var kept = KeychainSplit.ReadHidden(new ZPackage(chain.m_customData[KeychainStore.HiddenKey])).Single();
            // Saving the box after an edit carries the hidden span along with its version and hash
            // unchanged.
            Assert.Equal((109, span.Hash), (kept.Version, kept.Hash));
        }

        [Fact]
        public void UnreadableData_LeavesTheChainBrokenShutAndUntouched()
        {
            var chain = Unreadable();
            var data = chain.m_customData[KeychainStore.DataKey];
            Use(chain);
            // A broken chain does not open, and the player is shown the unreadable message.
            Assert.Null(Panel);
            Assert.Equal(Plugin.English["keychain_unreadable"], MessageHud.m_shown.Single());
            KeychainStore.Get(chain).AddItem(Item("CryptKey"));
            // An edit to the box of a broken chain never overwrites its saved data.
            Assert.Equal(data, chain.m_customData[KeychainStore.DataKey]);
        }

        /// <summary>The bag's items replaced by new ones read from its save, as a bag swap leaves them.</summary>
        private static void Swap()
        {
            var pkg = new ZPackage();
            Bag.Save(pkg);
            // Loading into the same bag replaces its items with new objects.
            Bag.Load(new ZPackage(pkg.GetArray()));
            MonoBehaviour.RunFrame();
        }

        [Fact]
        public void AfterABagSwap_ThePanelFollowsOneTwin_AndTwoCloseIt()
        {
            Use(Chain("CryptKey"));
            Swap();
            // A single twin of the open chain is followed, so the panel stays open on its keys.
            Assert.Equal("$item_cryptkey", Panel.GetAllItems().Single().m_shared.m_name);

            // The copy has the same custom data, so after the swap two twins match the open chain.
            Give(KeychainItem.Prefab).m_customData = new Dictionary<string, string>(Bag.GetAllItems()[0].m_customData);
            Swap();
            // Two matching twins are ambiguous, so the panel is closed.
            Assert.Null(Panel);
        }
    }
}
