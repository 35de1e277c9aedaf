using HarmonyLib;
using REPOLib.Modules;

namespace MonsterDisguise.Patches
{
    /// <summary>
    /// Après StatsManager.LoadItemsFromFolder, on enregistre nos items Disguise.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
    public static class ShopPatch
    {
        /// <summary>
        /// Runs after each item load; RegisterAll makes later calls do nothing once it has
        /// succeeded.
        /// </summary>
        [HarmonyPostfix]
        public static void RegisterDisguiseItems()
        {
            DisguiseItems.RegisterAll();
        }
    }
}
