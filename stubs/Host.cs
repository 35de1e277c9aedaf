// The host's part, shared by example/ and the tests: the loader that starts the plug-in, and the game
// around it (its items and enemy kinds, a level with a floor and enemies, the local player and other
// players, frames, leaving the level). Not the game; it does what the game would do for the plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace GameHost
{
    public class EnemyDuck : Enemy
    {
    }

    public class EnemySpider : Enemy
    {
    }

    public static class Host
    {
        public const float FrameTime = 0.02f;
        private static readonly Level level = new Level { name = "Level - Manor", HasEnemies = true };
        private static readonly Level shop = new Level { name = "Level - Shop" };
        // Prefabs sit under this inactive object, so they are neither found nor run.
        private static GameObject assets;

        public static PlayerController Body => PlayerController.instance;
        public static PlayerAvatar Avatar => PlayerAvatar.instance;
        public static IReadOnlyList<string> Log => BepInEx.Logging.Logger.Lines;

        // Once per process: the loader starts the plug-in, then the game loads its items.
        public static void Boot(Assembly plugins)
        {
            if (assets != null)
            {
                return;
            }
            assets = new GameObject("Game Assets");
            assets.SetActive(false);
            Object.DontDestroyOnLoad(assets);
            LoadPlugins(plugins);

            AddGameItem("Item Crate", 2, false, false);
            AddGameItem("Item Gun Stun", 9, true, false);
            AddGameItem("Item Lamp", 3, true, true);
            AddGameItem("Item Drone Zero", 12, true, true);
            AddEnemy<EnemyDuck>("Duck", new Vector3(0.6f, 0.5f, 0f));
            AddEnemy<EnemySpider>("Spider", new Vector3(0f, 0.4f, 0f));
            GameObject game = new GameObject("Game");
            Object.DontDestroyOnLoad(game);
            game.AddComponent<RunManager>().levels.Add(level);
            game.AddComponent<StatsManager>().LoadItemsFromFolder();
        }

        // The loader's part: each plug-in class of the assembly is created on one kept object.
        private static void LoadPlugins(Assembly assembly)
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin))))
            {
                manager.AddComponent(type);
            }
        }

        // A grabbable item prefab with a renderer, and a toggle and a battery when asked.
        public static Item MakeItem(string name, int price, bool toggle, bool battery)
        {
            GameObject prefab = Part(assets, name);
            ItemAttributes attributes = prefab.AddComponent<ItemAttributes>();
            attributes.item = new Item { name = name, itemName = name.Substring("Item ".Length), prefab = new PrefabRef(prefab, null) };
            attributes.itemName = name;
            attributes.value = price;
            attributes.physGrabObject = prefab.AddComponent<PhysGrabObject>();
            if (toggle)
            {
                attributes.itemToggle = prefab.AddComponent<ItemToggle>();
            }
            if (battery)
            {
                prefab.AddComponent<ItemBattery>();
            }
            Part(prefab, "Mesh").AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);
            return attributes.item;
        }

        // The game's own items are loaded from its resource folder.
        private static void AddGameItem(string name, int price, bool toggle, bool battery)
        {
            Item item = MakeItem(name, price, toggle, battery);
            string path = "Items/Prefabs/" + name;
            Resources.assets[path] = item.prefab.Prefab;
            item.prefab = new PrefabRef(null, path);
            Resources.assets["Items/" + name] = item;
        }

        // An enemy kind: a parent with the body, whose model has a renderer centred at `modelCentre`,
        // an animator with "Moving" and a bone.
        private static void AddEnemy<T>(string kind, Vector3 modelCentre) where T : Enemy
        {
            GameObject root = Part(assets, "Enemy " + kind);
            EnemyParent parent = root.AddComponent<EnemyParent>();
            root.AddComponent<PhotonView>();
            GameObject body = Part(root, "Enable");
            body.AddComponent<T>().EnemyParent = parent;
            body.AddComponent<EnemyRigidbody>();
            body.AddComponent<Rigidbody>();
            body.AddComponent<NavMeshAgent>();
            body.AddComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
            GameObject model = Part(body, "Model");
            model.AddComponent<MeshRenderer>().localBounds = new Bounds(modelCentre, new Vector3(0.8f, 1f, 0.8f));
            model.AddComponent<Animator>().parameters = new[] { new AnimatorControllerParameter { name = "Moving" } };
            Part(model, "Bone").transform.localPosition = new Vector3(0f, 0.8f, 0f);
            Enemies.all.Add(new EnemySetup { name = "Enemy - " + kind, spawnObjects = { root } });
        }

        public static EnemySetup Setup(string kind) => Enemies.AllEnemies.First(s => s.name == "Enemy - " + kind);

        // A started run in a level with a floor at height 0, the local player standing on it at the
        // origin, and one live enemy of each kind named, 8 ahead; returns those enemies.
        public static List<EnemyParent> EnterLevel(params string[] liveKinds)
        {
            RunManager.instance.levelCurrent = level;
            RunManager.instance.runStarted = true;
            new GameObject("Level Generator").AddComponent<LevelGenerator>();
            new GameObject("Game Director").AddComponent<GameDirector>();
            new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(60f, 1f, 60f);

            // The body's origin is 1 above its feet; its collider reaches from the feet to it.
            GameObject body = new GameObject("Player Controller");
            body.transform.position = Vector3.up;
            body.AddComponent<Rigidbody>();
            BoxCollider legs = body.AddComponent<BoxCollider>();
            legs.center = new Vector3(0f, -0.5f, 0f);
            legs.size = new Vector3(0.6f, 1f, 0.6f);
            body.AddComponent<PlayerController>().CollisionController = body.AddComponent<CollisionController>();
            Part(body, "Main Camera").AddComponent<Camera>().transform.localPosition = new Vector3(0f, 0.6f, 0f);
            PlayerAvatar.instance = AddAvatar(PhotonNetwork.LocalPlayer.ActorNumber, body.transform.position);
            return liveKinds.SelectMany((kind, i) => Enemies.SpawnEnemy(Setup(kind), new Vector3(4f * i, 0f, 8f), Quaternion.identity, false)).ToList();
        }

        // A player's avatar, owned by `actor`, with visuals and the grab beam's parts.
        public static PlayerAvatar AddAvatar(int actor, Vector3 position)
        {
            GameObject root = new GameObject("Player Avatar " + actor);
            root.transform.position = position;
            PlayerAvatar avatar = root.AddComponent<PlayerAvatar>();
            avatar.photonView = root.AddComponent<PhotonView>();
            avatar.photonView.OwnerActorNr = actor;
            avatar.photonView.ViewID = actor * 1000 + 1;
            avatar.steamID = "7656119" + actor.ToString("D10");
            GameObject visuals = Part(root, "Visuals");
            visuals.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(0.6f, 2f, 0.6f));
            avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
            avatar.physGrabber = Part(root, "Grabber").AddComponent<PhysGrabber>();
            avatar.physGrabber.physGrabBeam = Part(avatar.physGrabber.gameObject, "Beam");
            avatar.physGrabber.physGrabPointVisual1 = Part(avatar.physGrabber.gameObject, "Point 1");
            avatar.physGrabber.physGrabPointVisual2 = Part(avatar.physGrabber.gameObject, "Point 2");
            avatar.physGrabber.physGrabPointVisualGridObject = Part(avatar.physGrabber.gameObject, "Grid");
            return avatar;
        }

        private static GameObject Part(GameObject parent, string name)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent.transform, false);
            return part;
        }

        // Spawns an item of the dictionary in front of the local player, held in its hands.
        public static ItemAttributes GiveItem(string key)
        {
            PrefabRef prefab = StatsManager.instance.itemDictionary[key].prefab;
            GameObject item = Object.Instantiate(prefab.Prefab ?? Resources.Load<GameObject>(prefab.ResourcePath));
            item.transform.position = Body.transform.position + Vector3.forward;
            item.GetComponent<PhysGrabObject>().heldByLocalPlayer = true;
            return item.GetComponent<ItemAttributes>();
        }

        public static void Toggle(ItemAttributes item, bool on) => item.GetComponent<ItemToggle>().ToggleItem(on, SemiFunc.PhotonViewIDPlayerAvatarLocal());

        // The player lets go of the item and puts it in a charging station.
        public static void PlaceInCharger(ItemAttributes item)
        {
            item.GetComponent<PhysGrabObject>().heldByLocalPlayer = false;
            item.GetComponent<ItemBattery>().chargerList.Add(new GameObject("Charging Station"));
        }

        // Dying drops what the player holds.
        public static void Kill()
        {
            Avatar.deadSet = true;
            foreach (PhysGrabObject held in Object.FindObjectsOfType<PhysGrabObject>())
            {
                held.heldByLocalPlayer = false;
            }
        }

        public static void Frame() => EngineLoop.Step(FrameTime);

        // Frames for that long; `beforeEach` runs before each of them.
        public static void Run(float seconds, Action beforeEach = null)
        {
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--)
            {
                beforeEach?.Invoke();
                Frame();
            }
        }

        public static void MoveBody(Vector3 position)
        {
            Body.transform.position = position;
            Avatar.transform.position = position;
        }

        // The body moves at `velocity` for that long, then stops.
        public static void Walk(Vector3 velocity, float seconds)
        {
            Rigidbody rigidbody = Body.GetComponent<Rigidbody>();
            rigidbody.velocity = velocity;
            Run(seconds, () => MoveBody(Body.transform.position + velocity * FrameTime));
            rigidbody.velocity = Vector3.zero;
        }

        public static void Look(float yaw) => Camera.main.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        // An event from another player reaches this client.
        public static int Receive(int sender, byte code, object data)
        {
            return PhotonNetwork.Deliver(new EventData { Code = code, CustomData = data, Sender = sender });
        }

        // The run moves on to the shop; the level's objects stay until the scene unloads.
        public static void EndLevel() => RunManager.instance.levelCurrent = shop;

        public static void LeaveLevel()
        {
            EndLevel();
            Frame();
            EngineLoop.UnloadScene();
        }
    }
}
