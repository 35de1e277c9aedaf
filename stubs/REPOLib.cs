// Stand-in for REPOLib (REPOLib.Modules): the game's enemy setups, spawning an enemy, and registering
// an item in the game's item dictionary. Not the library itself.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        // The game's part fills it.
        internal static readonly List<EnemySetup> all = new List<EnemySetup>();

        public static IReadOnlyList<EnemySetup> AllEnemies => all;

        // Instantiates each of the setup's spawn objects at the position and returns their
        // EnemyParents.
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            List<EnemyParent> spawned = new List<EnemyParent>();
            foreach (GameObject prefab in enemySetup.spawnObjects)
            {
                GameObject enemy = Object.Instantiate(prefab);
                enemy.transform.position = position;
                enemy.transform.rotation = rotation;
                EnemyParent parent = enemy.GetComponent<EnemyParent>();
                if (parent != null)
                {
                    if (spawnDespawned)
                    {
                        parent.Despawn();
                    }
                    spawned.Add(parent);
                }
            }
            return spawned;
        }
    }

    public static class Items
    {
        // Adds the item under its name with a reference to this object as its prefab; null when
        // the name is taken.
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes.item;
            if (StatsManager.instance.itemDictionary.ContainsKey(item.name))
            {
                return null;
            }
            item.prefab = new PrefabRef(itemAttributes.gameObject, null);
            StatsManager.instance.itemDictionary[item.name] = item;
            return item;
        }
    }
}
