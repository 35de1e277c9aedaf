/*
 * Builds one shop item per enemy setup by cloning a grabbable item prefab that has a toggle, and
 * keeps the tables that map item object names back to setup names. RegisterAll gets a base from
 * PickBase, which finds prefabs through PrefabOf, then calls RegisterOne for each setup.
 * RegisterOne clones the base under a persistent inactive depot, copies its Item asset, sets
 * private fields through GameAccess and hands the result to REPOLib. The shared static itemToSetup
 * and setupNames are filled by RegisterOne and read by SetupFor, IndexOfSetup and SetupByIndex.
 * RegisterAll needs StatsManager.instance with a loaded itemDictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MonsterDisguise
{
    /// <summary>
    /// Crée un item de boutique "Disguise" pour chaque setup d'ennemi, et l'enregistre dans REPOLib.
    /// Chaque item est un clone d'un item existant (toggle+battery de préférence).
    /// Les items clonés sont parentés sous un dépôt inactif persistant.
    /// </summary>
    internal static class DisguiseItems
    {
        public const string Prefix = "Item Disguise ";
        /// <summary>
        /// Maps an item key (Prefix plus short id) to the full setup name; two setups with the same
        /// short id give the same key, so the later assignment replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, string> itemToSetup = new Dictionary<string, string>();
        /// <summary>
        /// Setup names in registration order without duplicates; their positions are the indices
        /// used by IndexOfSetup and SetupByIndex.
        /// </summary>
        private static readonly List<string> setupNames = new List<string>();
        /// <summary>
        /// Order matters: PickBase takes a candidate whose prefab name contains the earliest entry
        /// here, by case-sensitive substring match.
        /// </summary>
        private static readonly string[] prefer = { "Tracker", "Baton", "Drone", "Orb", "Gun", "Walkie", "Mine", "Grenade" };
        /// <summary>
        /// Set only once at least one item is counted, so RegisterAll retries on later calls after
        /// a run that counted nothing.
        /// </summary>
        private static bool registered;
        private static GameObject depot;
        // accès par réflexion au prefab réel d'un Item
        private static FieldInfo itemPrefabField;

        public static IReadOnlyList<string> SetupNames => setupNames;

        /// <summary>
        /// Prefix test, so names that Unity suffixes with "(Clone)" match too.
        /// </summary>
        public static bool IsOurs(string goName) => goName != null && goName.StartsWith(Prefix);

        /// <summary>Retrouve le setup associé à un GameObject item (nom éventuellement suffixé (Clone)).</summary>
        public static string SetupFor(string goName)
        {
            if (goName == null) return null;
            // Tries the exact name, then the name without "(Clone)", then the short id after the
            // prefix; e.g. "Item Disguise 1(Clone)" cleans to "Item Disguise 1", and if that key
            // is unknown, "1" is compared to ShortId of each mapped setup name. Returns null when
            // nothing matches.
            if (itemToSetup.TryGetValue(goName, out var s)) return s;
            var clean = StripClone(goName);
            if (itemToSetup.TryGetValue(clean, out s)) return s;
            if (clean.StartsWith(Prefix))
            {
                var id = clean.Substring(Prefix.Length);
                // Linear scan; the first entry found in dictionary enumeration order wins.
                foreach (var kv in itemToSetup)
                    if (ShortId(kv.Value) == id) return kv.Value;
            }
            return null;
        }

        public static string StripClone(string goName)
        {
            if (goName == null) return null;
            const string suffix = "(Clone)";
            // Removes one trailing "(Clone)" only; "X(Clone)(Clone)" becomes "X(Clone)".
            return goName.EndsWith(suffix) ? goName.Substring(0, goName.Length - suffix.Length) : goName;
        }

        /// <summary>
        /// IndexOf gives -1 for an unknown name, and SetupByIndex gives null for any index outside
        /// the list.
        /// </summary>
        public static int IndexOfSetup(string setupName) => setupNames.IndexOf(setupName);
        public static string SetupByIndex(int index) => (index >= 0 && index < setupNames.Count) ? setupNames[index] : null;

        public static EnemySetup FindSetup(string setupName)
        {
            if (setupName == null) return null;
            // First setup in REPOLib's list whose object name matches exactly; null when none
            // does.
            foreach (var e in REPOLib.Modules.Enemies.AllEnemies)
                if (e != null && e.name == setupName) return e;
            return null;
        }

        /// <summary>Identifiant court d'un setup, ex. "Enemy-Cleaner-1" → "1".</summary>
        public static string ShortId(string setupName)
        {
            if (string.IsNullOrEmpty(setupName)) return "?";
            // L'identifiant est le suffixe après le DERNIER "-".
            int idx = setupName.LastIndexOf('-');
            // E.g. "Enemy-Cleaner-1" gives "1", a name without a dash is trimmed whole, and
            // "Enemy-" has an empty tail, so the full name is returned.
            string tail = (idx >= 0 ? setupName.Substring(idx + 1) : setupName).Trim();
            return string.IsNullOrEmpty(tail) ? setupName : tail;
        }

        /// <summary>Normalise une chaîne en a-z0-9 (insensible casse/espaces/underscores) pour la recherche.</summary>
        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var chars = new List<char>(s.Length);
            // E.g. "Enemy_Cleaner 1" gives "enemycleaner1"; any character outside ASCII a-z and
            // 0-9, accented letters included, is dropped.
            foreach (var ch in s.ToLowerInvariant())
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) chars.Add(ch);
            return new string(chars.ToArray());
        }

        public static void RegisterAll()
        {
            if (registered) return;
            var stats = StatsManager.instance;
            // Returns before setting registered, so a later call can try again once the shop items
            // are loaded.
            if (stats == null || stats.itemDictionary == null) return;
            var baseAttr = PickBase(stats);
            if (baseAttr == null)
            {
                Plugin.Log("Disguise items: no base toggle+battery item found, retry later");
                return;
            }
            int count = 0;
            foreach (var setup in REPOLib.Modules.Enemies.AllEnemies)
            {
                if (setup == null || string.IsNullOrEmpty(setup.name)) continue;
                // RegisterOne also returns true for keys already present, so those count as
                // registered.
                if (RegisterOne(baseAttr, setup)) count++;
            }
            registered = count > 0;
            Plugin.Log($"Disguise items registered: {count} (base={baseAttr.gameObject.name})");
        }

        private static void EnsureDepot()
        {
            if (depot != null) return;
            depot = new GameObject("MonsterDisguise Depot");
            UnityEngine.Object.DontDestroyOnLoad(depot);
            // Children of this inactive root stay inactive in the hierarchy, so their Awake and
            // Update don't run while stored.
            depot.SetActive(false);
        }

        private static bool RegisterOne(ItemAttributes baseAttr, EnemySetup setup)
        {
            string id = ShortId(setup.name);
            string key = Prefix + id;
            // When the stats dictionary already holds this key, only the local tables are updated
            // and no clone is made.
            if (StatsManager.instance.itemDictionary.ContainsKey(key))
            {
                itemToSetup[key] = setup.name;
                if (!setupNames.Contains(setup.name)) setupNames.Add(setup.name);
                return true;
            }

            // The clone is made from the base prefab, so it inherits all its components, including
            // the toggle; it is made under the inactive depot, so it never runs while stored.
            EnsureDepot();
            var go = UnityEngine.Object.Instantiate(baseAttr.gameObject, depot.transform);
            go.name = key;
            UnityEngine.Object.DontDestroyOnLoad(go);

            var attr = go.GetComponent<ItemAttributes>();
            // L'Item est lui aussi dupliqué pour ne pas modifier celui de l'item de base.
            if (attr == null || attr.item == null) { UnityEngine.Object.Destroy(go); return false; }
            attr.item = UnityEngine.Object.Instantiate(attr.item);
            attr.item.name = key;
            // E.g. short id "1" gives the display name "1 Disguise"; the localized name is
            // cleared.
            attr.item.itemName = id + " Disguise";
            attr.item.itemNameLocalized = null;
            // Private itemName and value are set by reflection; the price comes from the bound
            // config.
            GameAccess.SetItemName(attr, key);
            GameAccess.SetItemValue(attr, ConfigSettings.Price.Value);
            // Pas d'auto-drain ; le toggle existant est adopté tel quel.
            var battery = go.GetComponent<ItemBattery>();
            // A battery kept from the base is reconfigured the same way as one added here.
            if (battery == null) battery = go.AddComponent<ItemBattery>();
            battery.batteryBars = 4;
            battery.isUnchargable = false;
            GameAccess.SetField(battery, "batteryDrainRate", 0f);
            GameAccess.SetField(battery, "autoDrain", false);
            var toggle = go.GetComponent<ItemToggle>();
            if (toggle == null) toggle = go.AddComponent<ItemToggle>();
            // The toggle is forced enabled and off, whatever state the base prefab had.
            GameAccess.SetField(toggle, "disabled", false);
            toggle.toggleState = false;
            go.transform.SetParent(depot.transform, false);
            // Active in itself but still inactive in the hierarchy, because the depot is inactive.
            go.SetActive(true);
            try
            {
                // A null return is treated as failure, like an exception: the clone is destroyed
                // and the setup is not mapped.
                if (REPOLib.Modules.Items.RegisterItem(attr) == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return false;
                }
            }
            catch (Exception e)
            {
                Plugin.Log("RegisterItem failed for " + key + ": " + e.Message);
                UnityEngine.Object.Destroy(go);
                return false;
            }
            // The setup is mapped only after REPOLib accepted the item.
            itemToSetup[key] = setup.name;
            if (!setupNames.Contains(setup.name)) setupNames.Add(setup.name);
            return true;
        }

        private static ItemAttributes PickBase(StatsManager stats)
        {
            // Keeps only resolvable prefabs with ItemAttributes, PhysGrabObject and ItemToggle.
            // Those that also have a battery go into candidates keyed by prefab name, a later same
            // name replacing an earlier one; the first toggle-only one is kept as a last fallback.
            // E.g. with "A Gun" seen before "B Drone", the drone wins because "Drone" precedes
            // "Gun" in prefer.
            ItemAttributes lastWithBattery = null;
            ItemAttributes anyToggle = null;
            var candidates = new Dictionary<string, ItemAttributes>();
            foreach (var it in stats.itemDictionary.Values)
            {
                if (it == null) continue;
                var go = PrefabOf(it);
                if (go == null) continue;
                var attr = go.GetComponent<ItemAttributes>();
                if (attr == null) continue;
                if (attr.GetComponent<PhysGrabObject>() == null) continue;
                bool hasToggle = attr.GetComponent<ItemToggle>() != null;
                bool hasBattery = attr.GetComponent<ItemBattery>() != null;
                // Doit avoir un toggle. Battery préféré.
                if (!hasToggle) continue;
                if (hasToggle && hasBattery)
                {
                    candidates[go.name] = attr;
                    // The last toggle+battery candidate seen is used when no preferred name
                    // matches.
                    lastWithBattery = attr;
                }
                else if (anyToggle == null)
                {
                    anyToggle = attr;
                }
            }
            foreach (var p in prefer)
                foreach (var kv in candidates)
                    if (kv.Key.Contains(p)) return kv.Value;
            // Without a preferred match, the last battery candidate is used, else the first
            // toggle-only item, else null.
            return lastWithBattery ?? anyToggle;
        }

        /// <summary>Retrouve le prefab réel d'un item (propriété Prefab, sinon chargement par ResourcePath) pour le cloner.</summary>
        private static GameObject PrefabOf(Item item)
        {
            try
            {
                // The field is looked up once and cached after it is found.
                if (itemPrefabField == null)
                    itemPrefabField = typeof(Item).GetField("prefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The reference object's type is read by reflection: its Prefab property first,
                // then its ResourcePath.
                object prefabRef = itemPrefabField?.GetValue(item);
                if (prefabRef == null) return null;
                var refType = prefabRef.GetType();
                // 1) prefab déjà matérialisé ?
                var go = refType.GetProperty("Prefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(prefabRef) as GameObject;
                if (go != null) return go;
                // 2) sinon chargement par la ressource d'origine
                string path = refType.GetProperty("ResourcePath", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(prefabRef) as string;
                // Resources.Load returns null for a path that doesn't exist; any exception above
                // also yields null, so that item is skipped.
                return string.IsNullOrEmpty(path) ? null : Resources.Load<GameObject>(path);
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Accès aux champs internes de l'API REPO via réflexion (champs privés).</summary>
    internal static class GameAccess
    {
        public static T Field<T>(object target, string name)
        {
            if (target == null) return default;
            // The field is looked up on the runtime type; for a reference type, a missing field
            // gives null.
            return (T)HarmonyLib.AccessTools.Field(target.GetType(), name)?.GetValue(target);
        }
        public static void SetField(object target, string name, object value)
        {
            if (target == null) return;
            // A missing field means nothing is set and no error is raised.
            HarmonyLib.AccessTools.Field(target.GetType(), name)?.SetValue(target, value);
        }
        public static string ItemName(ItemAttributes attr) => Field<string>(attr, "itemName");
        public static void SetItemName(ItemAttributes attr, string value) => SetField(attr, "itemName", value);
        public static int ItemValue(ItemAttributes attr) => Field<int>(attr, "value");
        public static void SetItemValue(ItemAttributes attr, int value) => SetField(attr, "value", value);
        public static PhysGrabObject GrabObject(ItemAttributes attr)
        {
            var g = Field<PhysGrabObject>(attr, "physGrabObject");
            // The object's private reference is preferred; otherwise GetComponent runs on the same
            // object.
            return g ?? (attr != null ? attr.GetComponent<PhysGrabObject>() : null);
        }
        public static bool HeldByLocal(PhysGrabObject grab) => grab != null && Field<bool>(grab, "heldByLocalPlayer");
        public static ItemToggle ToggleOf(ItemAttributes attr)
        {
            var t = Field<ItemToggle>(attr, "itemToggle");
            return t ?? (attr != null ? attr.GetComponent<ItemToggle>() : null);
        }
    }
}
