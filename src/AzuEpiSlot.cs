using System.Linq;
using System.Runtime.CompilerServices;
using AzuExtendedPlayerInventory;
using BepInEx.Bootstrap;

namespace Keychain
{
    /// <summary>
    /// The keychain's own "Keychain" equipment slot, with AzuExtendedPlayerInventory installed. The
    /// chain in the slot is the worn one, which KeychainPickup fills first.
    /// </summary>
    internal static class AzuEpiSlot
    {
        /// <summary>The GUID of Plugin's soft dependency.</summary>
        private const string AzuGuid = "Azumatt.AzuExtendedPlayerInventory";
        internal const string SlotName = "Keychain";
        private static bool _added;

        internal static void TryAdd()
        {
            // Without the plugin the API below is never touched, so its assembly is never loaded.
            if (!Plugin.AzuSlot.Value || !Chainloader.PluginInfos.ContainsKey(AzuGuid)) return;
            _added = AddSlot();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AddSlot() =>
            API.AddSlot(SlotName,
                p => p.GetInventory().GetAllItems().FirstOrDefault(i => KeychainItem.IsKeychain(i) && i.m_equipped),
                KeychainItem.IsKeychain);

        /// <summary>Each frame: the chain in the slot's cell is worn, every other chain is not.</summary>
        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (!_added || !p) return;
            Vector2i cell = SlotCell();
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().Where(KeychainItem.IsKeychain))
                item.m_equipped = item.m_gridPos.x == cell.x && item.m_gridPos.y == cell.y;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Vector2i SlotCell() => API.GetSlotPosition(SlotName);
    }
}
