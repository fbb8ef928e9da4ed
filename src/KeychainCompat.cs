using HarmonyLib;

namespace Keychain
{
    /// <summary>
    /// Patches that can only be made once other plugins have loaded, each while its plugin is
    /// there. The one other plugin the code names, AzuExtendedPlayerInventory, keeps its slot's
    /// cell in rows of the bag itself, so the bag's own patches already cover a chain there and
    /// nothing needs patching.
    /// </summary>
    internal static class KeychainCompat
    {
        internal static void Install(Harmony harmony)
        {
        }
    }
}
