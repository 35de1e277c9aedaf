// Stand-in for the game's own types (global namespace) that src/ uses: items and their battery and
// toggle, grabbing, the players, the run and its levels, the enemies and SemiFunc. Not the game: each
// type holds only what src/ and the host's part use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    private void Awake()
    {
        instance = this;
    }

    // Not inlined, so that a Harmony patch on it runs wherever it is called from.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItemsFromFolder()
    {
        foreach (Item item in Resources.LoadAll<Item>("Items"))
        {
            itemDictionary[item.name] = item;
        }
    }
}

// An item's prefab: either the object itself or where the game loads it from.
public class PrefabRef
{
    public PrefabRef(GameObject prefab, string resourcePath)
    {
        Prefab = prefab;
        ResourcePath = resourcePath;
    }

    public GameObject Prefab { get; }
    public string ResourcePath { get; }
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName;
    public int value;
    public PhysGrabObject physGrabObject;
    public ItemToggle itemToggle;
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 6;
    public bool isUnchargable;
    public float batteryDrainRate = 1f;
    public bool autoDrain = true;
    // The chargers the item sits in.
    public List<GameObject> chargerList = new List<GameObject>();

    public void Drain(float rate)
    {
        batteryLife = Math.Max(0f, batteryLife - rate * Time.deltaTime);
    }
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public bool disabled;

    public void ToggleItem(bool toggle, int player)
    {
        toggleState = toggle;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool heldByLocalPlayer;
}

public class PhysGrabber : MonoBehaviour
{
    public GameObject physGrabBeam;
    public GameObject physGrabPointVisual1;
    public GameObject physGrabPointVisual2;
    public GameObject physGrabPointVisualGridObject;

    // The local player's beam shows while it holds something.
    private void Update()
    {
        if (PlayerAvatar.instance == null || PlayerAvatar.instance.physGrabber != this)
        {
            return;
        }
        bool grabbing = FindObjectsOfType<PhysGrabObject>().Any(g => g.heldByLocalPlayer);
        foreach (GameObject part in new[] { physGrabBeam, physGrabPointVisual1, physGrabPointVisual2, physGrabPointVisualGridObject })
        {
            part.SetActive(grabbing);
        }
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public bool deadSet;
    public bool isDisabled;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public string steamID;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public CollisionController CollisionController;

    private void Awake()
    {
        instance = this;
    }
}

public class CollisionController : MonoBehaviour
{
    // The body stands on the ground when a collider other than its own lies within 1.1 below its
    // origin.
    public bool Grounded => Physics.RaycastAll(transform.position, Vector3.down, 1.1f)
        .Any(hit => hit.collider.transform.root != transform.root);
}

public class Level : ScriptableObject
{
    public bool HasEnemies;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    // The levels that are played; the shop and the lobby are not.
    public List<Level> levels = new List<Level>();
    public bool runStarted;

    private void Awake()
    {
        instance = this;
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    private void Awake()
    {
        Instance = this;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    private void Awake()
    {
        instance = this;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    // Steam ids of the players that enemies do not see.
    public List<string> debugNoVision = new List<string>();

    private void Awake()
    {
        instance = this;
    }
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);

    public static int PhotonViewIDPlayerAvatarLocal() => PlayerAvatar.instance.photonView.ViewID;
}

public class EnemySetup : ScriptableObject
{
    public List<GameObject> spawnObjects = new List<GameObject>();
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned = true;

    // The enemy leaves the level.
    public void Despawn()
    {
        Spawned = false;
        gameObject.SetActive(false);
    }
}

public class EnemyRigidbody : MonoBehaviour
{
}
