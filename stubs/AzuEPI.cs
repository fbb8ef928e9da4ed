// Stand-in for AzuExtendedPlayerInventory, a plugin that adds equipment slots: its GUID, and the API
// members the keychain calls. It keeps its slots' cells in rows that it adds under the local player's
// inventory, one cell a slot, row by row. Its own slot panel is not stood in for.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace AzuExtendedPlayerInventory
{
    [BepInPlugin(GUID, "AzuExtendedPlayerInventory", "1.0.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        public const string GUID = "Azumatt.AzuExtendedPlayerInventory";

        /// <summary>The rows go under a new local player's bag once there are slots.</summary>
        private void Update()
        {
            var p = Player.m_localPlayer;
            if (!p || API.Slots.Count == 0 || p.GetInventory() == API.Bag) return;
            var bag = p.GetInventory();
            int width = (int)API.Width.GetValue(bag), height = (int)API.Height.GetValue(bag);
            API.Height.SetValue(bag, height + (API.Slots.Count + width - 1) / width);
            (API.Bag, API.FirstRow) = (bag, height);
        }
    }

    public static class API
    {
        internal static readonly List<(string name, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid)> Slots = new();
        internal static Inventory Bag;
        internal static int FirstRow;
        internal static readonly FieldInfo Width = typeof(Inventory).GetField("m_width", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static readonly FieldInfo Height = typeof(Inventory).GetField("m_height", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A slot that takes the items <paramref name="isValid"/> accepts and shows what <paramref name="getItem"/> gives.</summary>
        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid)
        {
            if (Slots.Exists(s => s.name == slotName)) return false;
            Slots.Add((slotName, getItem, isValid));
            return true;
        }

        /// <summary>The slot's cell in the local player's inventory; -1,-1 while it has none.</summary>
        public static Vector2i GetSlotPosition(string slotName)
        {
            var i = Slots.FindIndex(s => s.name == slotName);
            var p = Player.m_localPlayer;
            if (i < 0 || !p || p.GetInventory() != Bag) return new Vector2i(-1, -1);
            var width = (int)Width.GetValue(Bag);
            return new Vector2i(i % width, FirstRow + i / width);
        }
    }
}
