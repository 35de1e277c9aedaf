/*
 * Checks the plug-in's load and its shop items against the game host. Settings are bound and
 * clamped to ranges. A postfix on StatsManager.LoadItemsFromFolder registers one disguise item per
 * enemy kind, each cloned from a base item and parked under an inactive Depot object.
 * DisguiseItems also maps names between items and enemy setups. Reflection reaches private members
 * to reset the one-time registration flag and to call the base-item picker on managers built by
 * Unloaded.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameHost;
using HarmonyLib;
using MonsterDisguise.Patches;
using UnityEngine;
using Xunit;

namespace MonsterDisguise.Tests
{
    public class ShopTests : HostTest
    {
        /// <summary>
        /// Searches inactive objects too and fails unless exactly one holder of that name exists.
        /// </summary>
        private static Transform Depot => Object.FindObjectsOfType<Transform>(true).Single(t => t.name == "MonsterDisguise Depot");

        [Fact]
        public void LoadBindsConfigPatchesTheGameAndKeepsItsBehaviours()
        {
            // Values bound at load: price 8, drain 1.33 per second, scale 1 and no yaw overrides.
            Assert.Equal(8, ConfigSettings.Price.Value);
            Assert.Equal(1.33f, ConfigSettings.DrainPerSecond.Value);
            Assert.Equal(1f, ConfigSettings.PuppetScale.Value);
            Assert.Equal("", ConfigSettings.ModelYawOverrides.Value);
            HarmonyLib.Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(StatsManager), "LoadItemsFromFolder"));
            Assert.Contains(patches.Postfixes, p => p.owner == PluginInfo.PLUGIN_GUID);
            Assert.Contains("[Info   :MonsterDisguise] MonsterDisguise v0.2.0 loaded", Host.Log);

            GameObject host = Disguise.gameObject;
            Assert.Same(host, DisguiseNetworking.Instance.gameObject);
            // HideAndDontSave keeps the object hosting both components out of the scene, and
            // entering and leaving a level below checks it stays alive and active.
            Assert.Equal(HideFlags.HideAndDontSave, host.hideFlags);
            Host.EnterLevel();
            Host.LeaveLevel();
            Assert.True(host != null && host.activeInHierarchy);
        }

        [Fact]
        public void ConfigFileValuesWinAndAreKeptInRange()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[Shop]\nPrice = 20\n[Disguise]\nDrainPerSecond = 80\nPuppetScale = 0.1\nModelYawOverrides = Duck=45\n");
            try
            {
                ConfigSettings.Bind(new ConfigFile(path));
                Assert.Equal(20, ConfigSettings.Price.Value);
                // 80 is above the drain's upper limit and is cut to 50; 0.1 is below the scale's
                // lower limit and raised to 0.2.
                Assert.Equal(50f, ConfigSettings.DrainPerSecond.Value);
                Assert.Equal(0.2f, ConfigSettings.PuppetScale.Value);
                Assert.Equal("Duck=45", ConfigSettings.ModelYawOverrides.Value);
                ConfigSettings.Price.Value = 0;
                // Setting the price to 0 in code still reads back 1, so the range also holds for
                // values set after binding.
                Assert.Equal(1, ConfigSettings.Price.Value);
            }
            finally
            {
                // Rebinding to the plug-in's own config restores the shared settings for later
                // tests.
                ConfigSettings.Bind(Plugin.Instance.Config);
                File.Delete(path);
            }
        }

        [Fact]
        public void EachLoadOffersOneDisguisePerEnemyKindCopiedFromTheBaseItem()
        {
            var items = StatsManager.instance.itemDictionary;
            int count = items.Count, stored = Depot.GetComponentsInChildren<ItemAttributes>(true).Length;
            // Loading again must neither add dictionary entries nor store more prefabs, so
            // registration happens once per session.
            StatsManager.instance.LoadItemsFromFolder();
            Assert.Equal(count, items.Count);
            Assert.Equal(stored, Depot.GetComponentsInChildren<ItemAttributes>(true).Length);

            foreach (string kind in new[] { "Duck", "Spider" })
            {
                Item item = items["Item Disguise " + kind];
                Assert.Equal(kind + " Disguise", item.itemName);
                GameObject prefab = item.prefab.Prefab;
                Assert.Same(Depot, prefab.transform.parent);
                // The Depot stays inactive, so prefabs parked there do not run in the scene.
                Assert.False(Depot.gameObject.activeSelf);
                ItemAttributes attributes = prefab.GetComponent<ItemAttributes>();
                // The item's value 8 equals the Price setting; the battery has 4 bars, no
                // automatic drain and a rate of 0.
                Assert.Equal(("Item Disguise " + kind, 8), (attributes.itemName, attributes.value));
                ItemBattery battery = prefab.GetComponent<ItemBattery>();
                Assert.Equal((4, false, 0f), (battery.batteryBars, battery.autoDrain, battery.batteryDrainRate));
                Assert.False(prefab.GetComponent<ItemToggle>().toggleState);
            }
            // The base item is left as it was.
            Item baseItem = items["Item Drone Zero"];
            Assert.Equal(("Item Drone Zero", "Drone Zero"), (baseItem.name, baseItem.itemName));
            // The base prefab still has value 12, so the clone's price was not written back into
            // it.
            Assert.Equal(12, Resources.Load<GameObject>(baseItem.prefab.ResourcePath).GetComponent<ItemAttributes>().value);

            Host.EnterLevel();
            ItemAttributes held = Host.GiveItem("Item Disguise Duck");
            // A disguise item given to the player is active, held by the local player and keeps
            // its toggle.
            Assert.True(held.gameObject.activeInHierarchy && held.GetComponent<PhysGrabObject>().heldByLocalPlayer);
            Assert.NotNull(held.GetComponent<ItemToggle>());
        }

        [Fact]
        public void RegistrationWaitsForTheStatsManagerAndABaseItem()
        {
            FieldInfo registered = typeof(DisguiseItems).GetField("registered", BindingFlags.Static | BindingFlags.NonPublic);
            StatsManager stats = StatsManager.instance;
            int stored = Depot.GetComponentsInChildren<ItemAttributes>(true).Length;
            // The session's registration is opened again, as before the game's first load.
            registered.SetValue(null, false);
            try
            {
                // With no stats manager nothing is registered and nothing is logged; the single
                // log line comes from the second call.
                StatsManager.instance = null;
                ShopPatch.RegisterDisguiseItems();
                // A manager holding only a crate offers no base item, so the flag stays false and
                // a retry is logged.
                StatsManager.instance = Unloaded(Host.MakeItem("Item Crate Two", 1, false, false));
                ShopPatch.RegisterDisguiseItems();
                Assert.False((bool)registered.GetValue(null));
                Assert.Equal(new[] { "[Info   :MonsterDisguise] Disguise items: no base toggle+battery item found, retry later" }, NewLog);
            }
            finally
            {
                StatsManager.instance = stats;
            }
            // With the real manager back, the next load registers and the stored prefab count
            // stays the same.
            stats.LoadItemsFromFolder();
            Assert.True((bool)registered.GetValue(null));
            Assert.Equal(stored, Depot.GetComponentsInChildren<ItemAttributes>(true).Length);
        }

        // A stats manager that never woke, holding just these items.
        private static StatsManager Unloaded(params Item[] items)
        {
            GameObject holder = new GameObject("Other Stats");
            holder.SetActive(false);
            StatsManager stats = holder.AddComponent<StatsManager>();
            stats.itemDictionary = items.ToDictionary(i => i.name);
            return stats;
        }

        [Fact]
        public void PickBasePrefersNamedToggleBatteryItemsThenTheLastOneThenAToggle()
        {
            MethodInfo pickBase = typeof(DisguiseItems).GetMethod("PickBase", BindingFlags.Static | BindingFlags.NonPublic);
            string Pick(params Item[] items) => ((ItemAttributes)pickBase.Invoke(null, new object[] { Unloaded(items) }))?.gameObject.name;
            Item orb = Host.MakeItem("Item Orb One", 1, true, true), drone = Host.MakeItem("Item Drone One", 1, true, true);
            Item lampA = Host.MakeItem("Item Lamp A", 1, true, true), lampB = Host.MakeItem("Item Lamp B", 1, true, true);
            Item trackerToggle = Host.MakeItem("Item Tracker Toggle", 1, true, false), crate = Host.MakeItem("Item Crate One", 1, false, false);

            // Drone One wins over Orb One and Lamp A although it comes later, so a preferred name
            // beats list order.
            Assert.Equal("Item Drone One", Pick(orb, lampA, drone, trackerToggle, crate));
            // With no preferred name, the last fitting item in the list, Lamp B, is taken over
            // Lamp A.
            Assert.Equal("Item Lamp B", Pick(lampA, trackerToggle, lampB));
            // Without a toggle-and-battery item the toggle item is used, and a crate alone gives
            // null.
            Assert.Equal("Item Tracker Toggle", Pick(crate, trackerToggle));
            Assert.Null(Pick(crate));
        }

        [Fact]
        public void NamesMapBetweenItemsAndSetups()
        {
            Assert.Equal("Duck", DisguiseItems.ShortId("Enemy - Duck"));
            // ShortId keeps the text after the last dash, so Enemy-Cleaner-1 gives 1; a trailing
            // dash leaves the name whole, and an empty name gives a question mark.
            Assert.Equal("1", DisguiseItems.ShortId("Enemy-Cleaner-1"));
            Assert.Equal("Enemy-", DisguiseItems.ShortId("Enemy-"));
            Assert.Equal("Solo", DisguiseItems.ShortId("Solo"));
            Assert.Equal("?", DisguiseItems.ShortId(""));
            // Norm lowercases and drops every character that is not a letter or digit; null gives
            // an empty string.
            Assert.Equal("slowwalker2", DisguiseItems.Norm("Slow_Walker 2!"));
            Assert.Equal("", DisguiseItems.Norm(null));
            // Only one trailing (Clone) is removed per call.
            Assert.Equal("X(Clone)", DisguiseItems.StripClone("X(Clone)(Clone)"));
            Assert.Equal("X", DisguiseItems.StripClone("X"));

            Assert.Equal("Enemy - Duck", DisguiseItems.SetupFor("Item Disguise Duck"));
            // A trailing (Clone) is ignored when mapping, while a kind with no setup or an item
            // outside the disguise naming gives null.
            Assert.Equal("Enemy - Spider", DisguiseItems.SetupFor("Item Disguise Spider(Clone)"));
            Assert.Null(DisguiseItems.SetupFor("Item Disguise Ghost(Clone)"));
            Assert.Null(DisguiseItems.SetupFor("Item Lamp"));
        }
    }
}
