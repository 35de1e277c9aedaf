/*
 * Turns the local player into a copy of a monster while they hold one of this mod's toggled-on
 * items, and mirrors other players' disguises sent over the network. Update looks for such an
 * item, starts a disguise from the nearest live enemy of the matching kind (the host spawns one if
 * none is found), and ticks battery drain until the item is toggled off, emptied or lost, or the
 * player dies. Starting hides the source enemy, the player's own visuals, the item's renderers and
 * the grab beam, and adds the player to the enemy director's no-vision list; ending undoes each of
 * these. FixedUpdate keeps every puppet, local and remote, pinned to its avatar, grounded, turned
 * and animated. Source roots are shared through a reference count so that several disguises can
 * borrow one enemy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using REPOLib.Modules;

namespace MonsterDisguise
{
    /// <summary>
    /// Runs with a very high execution order, so its Update and FixedUpdate come after scripts with
    /// a lower order in the same frame and its puppet placement is applied last.
    /// </summary>
    [DefaultExecutionOrder(32766)]
    public class DisguiseBehavior : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if more than one component exists, the last one to wake is the one stored
        /// here.
        /// </summary>
        public static DisguiseBehavior Instance { get; private set; }
        /// <summary>
        /// Filled lazily in Update from PlayerAvatar.instance, and static so the static helpers
        /// LocalGrabber and TickActive's death check can read it.
        /// </summary>
        public static PlayerAvatar LocalAvatar { get; private set; }

        /// <summary>
        /// The held item driving the local disguise; being non-null is what marks the local player
        /// as disguised.
        /// </summary>
        private ItemAttributes activeItem;
        /// <summary>
        /// Setup name of the current disguise, kept so EndDisguise can broadcast its index after
        /// the item is cleared.
        /// </summary>
        private string activeMonster;
        private GameObject puppet;
        /// <summary>
        /// The enemy root hidden for the local puppet; handed back through ReleaseSourceRoot so the
        /// reference count stays balanced.
        /// </summary>
        private Transform hiddenRoot;
        /// <summary>
        /// The avatar visuals switched off at start and switched back on at the end.
        /// </summary>
        private GameObject hiddenVisuals;
        /// <summary>
        /// Set only when AddNoVision actually inserted the id, so an entry this class did not add
        /// is never removed.
        /// </summary>
        private string noVisionId;
        /// <summary>
        /// Rest local positions of each puppet part, used by PinPuppet to snap parts back.
        /// </summary>
        private Dictionary<Transform, Vector3> snapshot;
        /// <summary>
        /// Cached main camera, looked up again whenever it is missing.
        /// </summary>
        private Camera localCam;
        /// <summary>
        /// Exactly the item renderers that were switched off, so renderers that were already off
        /// stay off at the end.
        /// </summary>
        private List<Renderer> hiddenItemRenderers;

        /// <summary>
        /// Unity's overloaded != is used here, so a destroyed item reads as not disguised even
        /// while the field still refers to it.
        /// </summary>
        public bool IsDisguised => activeItem != null;
        public string ActiveMonster => activeMonster;

        // Parts of the local grab beam that are hidden while disguised.
        private static readonly string[] BeamObjects =
        {
            "physGrabBeam", "physGrabPointVisual1", "physGrabPointVisual2", "physGrabPointVisualGridObject"
        };

        // ---------------- lifecycle ----------------

        private void Awake()
        {
            // Publishes the component so DisguiseNetworking and others can call ApplyRemote and
            // ClearRemote.
            Instance = this;
        }

        // Host only: our items that sit in a charger gain 20% per second, checked every 0.25s.
        private float chargeTick;

        /// <summary>
        /// Frame times are summed until at least 0.25s has built up, then the whole sum is charged
        /// at once. For example, three frames of 0.1s give 0.3s, which adds 20 × 0.3 = 6 points,
        /// capped at 100.
        /// </summary>
        private void TickFastCharge(float dt)
        {
            chargeTick += dt;
            if (chargeTick < 0.25f)
            {
                return;
            }
            float elapsed = chargeTick;
            // The timer is reset before the host check, so on clients time is simply discarded
            // rather than building up.
            chargeTick = 0;

            if (RunManager.instance == null || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // batteryLife is synced, so the result replicates.
            foreach (ItemBattery battery in UnityEngine.Object.FindObjectsOfType<ItemBattery>())
            {
                if (battery == null || battery.batteryLife >= 100f)
                {
                    continue;
                }

                // The charger list is read by reflection; an empty or missing list means the
                // battery is not in a charger and is skipped.
                System.Collections.IList chargers = GameAccess.Field<System.Collections.IList>(battery, "chargerList");
                if (chargers == null || chargers.Count == 0)
                {
                    continue;
                }

                ItemAttributes attrs = battery.GetComponent<ItemAttributes>();
                // Only items recognised by DisguiseItems.IsOurs get the extra charge; other
                // batteries are left alone.
                if (attrs != null && DisguiseItems.IsOurs(attrs.gameObject.name))
                {
                    battery.batteryLife = Mathf.Min(100f, battery.batteryLife + 20f * elapsed);
                }
            }
        }

        // A disguise only belongs in a started run on a level that has enemies.
        private static bool InLevel()
        {
            // runStarted is read through reflection and cast directly to bool, so this relies on
            // that field existing on RunManager.
            if (LevelGenerator.Instance == null || RunManager.instance == null
                || !(bool)AccessTools.Field(typeof(RunManager), "runStarted").GetValue(RunManager.instance))
            {
                return false;
            }

            Level level = RunManager.instance.levelCurrent;
            return level != null && level.HasEnemies;
        }

        private void Update()
        {
            // PlayerAvatar.instance may not exist yet when this component starts, so the lookup is
            // retried every frame until it succeeds.
            if (LocalAvatar == null)
            {
                LocalAvatar = PlayerAvatar.instance;
            }

            // Charging runs before the level check, so it keeps going on the host outside of
            // levels too.
            TickFastCharge(Time.deltaTime);

            if (!InLevel())
            {
                if (activeItem != null)
                {
                    // Leaving a level, or a run that has not started, ends the local disguise and
                    // drops every remote one, so nothing stays hidden between levels.
                    EndDisguise();
                }
                ClearRemotes();
                return;
            }

            if (LocalAvatar == null)
            {
                return;
            }

            // "is null" rather than "== null": a destroyed item still holds the disguise, so
            // TickActive ends it instead of a new one starting over it.
            if (activeItem is null)
            {
                // Only the first matching item found is used; a second held toggled item is
                // ignored while one disguise is active.
                ItemAttributes held = FindHeldActiveItem();
                if (held != null)
                {
                    TryStartDisguise(held);
                }
            }
            else
            {
                TickActive();
            }
        }

        private void FixedUpdate()
        {
            // Pinning happens in FixedUpdate so the puppet follows the physics-driven body on each
            // physics step.
            if (activeItem != null && puppet != null)
            {
                PinPuppet(PlayerBodyRoot(), puppet, snapshot, true, puppetYawOffset);
            }

            // Each disguised remote player's model is kept on their own avatar.
            foreach (KeyValuePair<int, RemoteDisguise> pair in remotes)
            {
                // Avatars are looked up by actor number on every step, so a remote puppet whose
                // avatar is gone is skipped rather than removed.
                PlayerAvatar avatar = FindAvatar(pair.Key);
                if (avatar == null || pair.Value.puppet == null)
                {
                    continue;
                }
                PinPuppet(avatar.transform, pair.Value.puppet, pair.Value.snap, false, pair.Value.yawOffset);
            }
        }

        // PlayerController.instance's collision controller Grounded flag, read by reflection.
        // Defaults to true when anything along the way is missing.
        private static bool BodyGrounded()
        {
            // Any reflection failure or wrong member type falls back to true, which makes
            // PinPuppet ground the puppet instead of keeping it at the body.
            try
            {
                object instance = AccessTools.Field(typeof(PlayerController), "instance")?.GetValue(null);
                if (instance == null)
                {
                    return true;
                }

                // CollisionController is tried first as a property and then as a field, so either
                // form works.
                System.Reflection.MemberInfo collisionMember = AccessTools.Property(instance.GetType(), "CollisionController")
                    ?? (System.Reflection.MemberInfo)AccessTools.Field(instance.GetType(), "CollisionController");
                object collision = collisionMember is System.Reflection.PropertyInfo collisionProperty
                    ? collisionProperty.GetValue(instance)
                    : (collisionMember as System.Reflection.FieldInfo)?.GetValue(instance);
                if (collision == null)
                {
                    return true;
                }

                // Grounded is looked up in the same property-then-field order.
                System.Reflection.MemberInfo groundedMember = AccessTools.Property(collision.GetType(), "Grounded")
                    ?? (System.Reflection.MemberInfo)AccessTools.Field(collision.GetType(), "Grounded");
                if (groundedMember is System.Reflection.PropertyInfo groundedProperty)
                {
                    return (bool)groundedProperty.GetValue(collision);
                }
                if (groundedMember is System.Reflection.FieldInfo groundedField)
                {
                    return (bool)groundedField.GetValue(collision);
                }
            }
            catch (Exception)
            {
            }

            return true;
        }

        private static PhysGrabber LocalGrabber()
        {
            try
            {
                if (LocalAvatar == null)
                {
                    return null;
                }

                // The physGrabber field is preferred; if it is missing or null, the first
                // PhysGrabber under the local avatar is used instead.
                PhysGrabber grabber = AccessTools.Field(typeof(PlayerAvatar), "physGrabber")?.GetValue(LocalAvatar) as PhysGrabber;
                return grabber != null ? grabber : LocalAvatar.GetComponentInChildren<PhysGrabber>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Called at start and on every active tick, so any beam part that becomes active again is
        /// switched off by the next frame. Parts that are already inactive are not touched.
        /// </summary>
        private static void HideBeam()
        {
            PhysGrabber grabber = LocalGrabber();
            if (grabber == null)
            {
                return;
            }

            foreach (string name in BeamObjects)
            {
                GameObject beam = GameAccess.Field<GameObject>(grabber, name);
                if (beam != null && beam.activeSelf)
                {
                    beam.SetActive(false);
                }
            }
        }

        // PlayerController.instance.transform, reached by reflection.
        private static Transform PlayerBodyRoot()
        {
            // Returns null when the static field or the controller is missing; callers treat that
            // as having no body to attach to.
            PlayerController controller = AccessTools.Field(typeof(PlayerController), "instance")?.GetValue(null) as PlayerController;
            return controller != null ? controller.transform : null;
        }

        /// <summary>
        /// A missing avatar counts as dead, and so does one that is either dead-set or disabled, so
        /// the disguise ends in both cases.
        /// </summary>
        private static bool AvatarDead(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return true;
            }

            return (bool)AccessTools.Field(typeof(PlayerAvatar), "deadSet").GetValue(avatar)
                || (bool)AccessTools.Field(typeof(PlayerAvatar), "isDisabled").GetValue(avatar);
        }

        // One of our items that is toggled on and held by the local player.
        private static ItemAttributes FindHeldActiveItem()
        {
            // An item qualifies only when it is one of this mod's items, has both a grab object
            // and a toggle, is toggled on, and is held by the local player.
            foreach (ItemAttributes attrs in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
            {
                if (attrs == null || !DisguiseItems.IsOurs(attrs.gameObject.name))
                {
                    continue;
                }

                PhysGrabObject grab = GameAccess.GrabObject(attrs);
                ItemToggle itemToggle = GameAccess.ToggleOf(attrs);
                if (grab != null && itemToggle != null && itemToggle.toggleState && GameAccess.HeldByLocal(grab))
                {
                    return attrs;
                }
            }

            return null;
        }

        // Returns the renderers it switched OFF, so exactly those can be turned back on later.
        private static List<Renderer> HideItemRenderers(GameObject itemGo)
        {
            // An empty list is returned for a null object, so EndDisguise has nothing to
            // re-enable.
            List<Renderer> hidden = new List<Renderer>();
            if (itemGo == null)
            {
                return hidden;
            }

            // Inactive children are included so that their renderers are disabled too.
            foreach (Renderer renderer in itemGo.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    hidden.Add(renderer);
                }
            }

            return hidden;
        }

        private void TickActive()
        {
            // The toggle is fetched first; a missing item, a missing toggle, a toggle switched
            // off, or a dead player each end the disguise.
            ItemToggle toggle = GameAccess.ToggleOf(activeItem);
            if (activeItem == null || toggle == null || !toggle.toggleState || AvatarDead(LocalAvatar))
            {
                EndDisguise();
                return;
            }

            HideBeam();

            // The battery drains while the disguise lasts and ends it when empty. The host drains at
            // its configured rate; a client drains at the rate the master last sent, or at its own
            // until one arrives.
            float rate = ConfigSettings.DrainPerSecond.Value;
            // The master's rate replaces the local one only when it is positive, so zero means no
            // rate has been received yet.
            if (!SemiFunc.IsMasterClientOrSingleplayer() && DisguiseNetworking.Instance != null
                && DisguiseNetworking.Instance.MasterDrainPerSecond > 0f)
            {
                rate = DisguiseNetworking.Instance.MasterDrainPerSecond;
            }

            ItemBattery battery = activeItem.GetComponent<ItemBattery>();
            // An item without a battery keeps its disguise with no drain.
            if (battery == null)
            {
                return;
            }

            // Drain is called every frame with that rate, and the battery ends the disguise once
            // it reaches zero.
            battery.Drain(rate);
            if (battery.batteryLife <= 0f)
            {
                // The item is switched off before the disguise ends, so the next Update does not
                // find it still toggled on and restart the disguise at once.
                toggle.ToggleItem(false, SemiFunc.PhotonViewIDPlayerAvatarLocal());
                EndDisguise();
            }
        }

        // A failure is reported once per key rather than every frame the item is held.
        private string lastFailKey;

        /// <summary>
        /// Repeated failures with the same key are logged once; a different key logs again, and a
        /// successful start clears the key so the next failure is reported.
        /// </summary>
        private void FailOnce(string key, string message)
        {
            if (lastFailKey == key)
            {
                return;
            }
            lastFailKey = key;
            Plugin.Log(message);
        }

        private void TryStartDisguise(ItemAttributes item)
        {
            // The item's object name decides the monster, and a setup that cannot be found turns
            // the item off so it is not retried every frame.
            string monster = DisguiseItems.SetupFor(item.gameObject.name);
            EnemySetup setup = DisguiseItems.FindSetup(monster);
            if (setup == null)
            {
                FailOnce(item.gameObject.name, $"Disguise: no enemy setup for {item.gameObject.name}");
                ForceToggleOff(item);
                return;
            }

            string shortId = DisguiseItems.ShortId(monster);

            // A live body is found in the level (or spawned by the host).
            Transform root = AcquireSourceRoot(shortId, setup);
            if (root == null)
            {
                FailOnce(item.gameObject.name, $"Disguise: no live {shortId} in level (host spawns one, clients need one around)");
                ForceToggleOff(item);
                return;
            }
            // The root is stored before anything else can fail, so each later failure path can
            // release it and keep the reference count balanced.
            hiddenRoot = root;
            // The source enemy is hidden while its copy stands in for it; BuildPuppet briefly
            // turns it on to copy it and then restores this hidden state.
            root.gameObject.SetActive(false);

            Transform body = PlayerBodyRoot();
            if (body == null)
            {
                ReleaseSourceRoot(hiddenRoot);
                hiddenRoot = null;
                ForceToggleOff(item);
                return;
            }

            // The puppet is parented under the player controller's body, not under the avatar.
            puppet = BuildPuppet(root, body);
            if (puppet == null)
            {
                ReleaseSourceRoot(hiddenRoot);
                hiddenRoot = null;
                ForceToggleOff(item);
                return;
            }

            // The snapshot is taken right after the copy is built, while every part is still at
            // its rest position.
            snapshot = CaptureSnapshot(puppet);
            puppetYawOffset = ResolveYawOffset(monster, puppet);
            hiddenVisuals = HideVisuals(LocalAvatar);
            hiddenItemRenderers = HideItemRenderers(item.gameObject);
            HideBeam();
            noVisionId = AddNoVision(LocalAvatar);
            // activeItem is assigned only after every hiding step has succeeded, so Update keeps
            // searching until a start completes.
            activeItem = item;
            activeMonster = monster;
            lastFailKey = null;

            // Other clients receive the setup index and an on flag, and build their own copy
            // through ApplyRemote.
            DisguiseNetworking.Instance?.BroadcastState(DisguiseItems.IndexOfSetup(monster), true);
            Plugin.Log($"Disguise started: {shortId}");
        }

        private void EndDisguise()
        {
            // A destroyed item still has its disguise to end.
            if (activeItem is null)
            {
                return;
            }

            // The monster name is saved before it is cleared so its index can still be broadcast.
            string monsterBefore = activeMonster;

            if (puppet != null)
            {
                // Destroying the puppet happens before the source is released, and the source is
                // only turned back on once no other disguise still holds it.
                UnityEngine.Object.Destroy(puppet);
                puppet = null;
            }
            snapshot = null;

            if (hiddenRoot != null)
            {
                ReleaseSourceRoot(hiddenRoot);
                hiddenRoot = null;
            }

            if (hiddenVisuals != null)
            {
                hiddenVisuals.SetActive(true);
                hiddenVisuals = null;
            }

            if (hiddenItemRenderers != null)
            {
                foreach (Renderer renderer in hiddenItemRenderers)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }
                }
                hiddenItemRenderers = null;
            }

            if (noVisionId != null)
            {
                RemoveNoVision(noVisionId);
                noVisionId = null;
            }

            activeItem = null;
            activeMonster = null;

            // An unknown monster is broadcast as index -1 together with the off flag.
            int monsterIndex = monsterBefore != null ? DisguiseItems.IndexOfSetup(monsterBefore) : -1;
            DisguiseNetworking.Instance?.BroadcastState(monsterIndex, false);
            Plugin.Log("Disguise ended");
        }

        private static void ForceToggleOff(ItemAttributes item)
        {
            // The item is switched off only when it is currently on, so there is no extra toggle
            // call when it is already off.
            ItemToggle toggle = GameAccess.ToggleOf(item);
            if (toggle != null && toggle.toggleState)
            {
                toggle.ToggleItem(false, SemiFunc.PhotonViewIDPlayerAvatarLocal());
            }
        }

        // The model comes from the nearest LIVE enemy of the wanted kind. When none is around, the
        // host spawns one; clients (and remote disguises, which pass no setup) get nothing.
        private Transform AcquireSourceRoot(string shortId, EnemySetup setup)
        {
            // Both names are normalised and matched in either direction. For example, if
            // normalisation gives "duck" for the wanted id and "enemyduck" for the type, the type
            // contains the id and the enemy matches.
            string wanted = DisguiseItems.Norm(shortId);
            Enemy found = null;
            float nearestDistance = float.MaxValue;

            Transform body = PlayerBodyRoot();
            // Without a body every match has distance 0, so the first match found is kept and
            // later ones never replace it.
            Vector3 position = body != null ? body.position : Vector3.zero;
            foreach (Enemy enemy in UnityEngine.Object.FindObjectsOfType<Enemy>())
            {
                // A puppet's enemy script is switched off, and a puppet is no live enemy.
                if (enemy == null || !enemy.enabled)
                {
                    continue;
                }

                string name = DisguiseItems.Norm(enemy.GetType().Name);
                if (!name.Contains(wanted) && !wanted.Contains(name))
                {
                    continue;
                }

                // Enemies are compared by their root, which is the same object that is later
                // hidden and shared.
                Transform candidateRoot = RootOf(enemy);
                if (candidateRoot == null)
                {
                    continue;
                }

                float distance = body != null ? Vector3.Distance(position, candidateRoot.position) : 0;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    found = enemy;
                }
            }

            if (found != null)
            {
                Transform foundRoot = RootOf(found);
                // Each disguise that borrows the root adds one reference, so an enemy already
                // borrowed by a remote disguise goes from 1 to 2.
                hideRefs[foundRoot] = hideRefs.TryGetValue(foundRoot, out int liveRefs) ? liveRefs + 1 : 1;
                return foundRoot;
            }

            // Clients, and remote disguises that pass no setup, never spawn; they simply get no
            // source.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || setup == null)
            {
                return null;
            }

            // The spawn point is 3 units along world forward and 1.5 up from the body, or from the
            // world origin when there is no body.
            Vector3 spawnPosition = position + Vector3.forward * 3f + Vector3.up * 1.5f;
            List<EnemyParent> spawned = null;
            try
            {
                // The enemy is spawned through REPOLib's Enemies module; an exception is logged
                // and reported as no source.
                spawned = Enemies.SpawnEnemy(setup, spawnPosition, Quaternion.identity, false);
            }
            catch (Exception e)
            {
                Plugin.Log($"Disguise spawn failed: {e.Message}");
                return null;
            }

            Transform spawnedRoot = null;
            if (spawned != null)
            {
                foreach (EnemyParent parent in spawned)
                {
                    if (parent == null)
                    {
                        continue;
                    }

                    // The first spawned parent becomes the source, and any further parents from
                    // the same spawn are removed straight away.
                    if (spawnedRoot == null)
                    {
                        spawnedRoot = parent.transform;
                    }
                    else
                    {
                        RemoveExtra(parent);
                    }
                }
            }

            if (spawnedRoot == null)
            {
                return null;
            }

            // Spawned roots are counted like found ones and are also marked as spawned, so the
            // last release despawns them instead of turning them back on.
            hideRefs[spawnedRoot] = hideRefs.TryGetValue(spawnedRoot, out int refs) ? refs + 1 : 1;
            spawnedRoots.Add(spawnedRoot);
            Plugin.Log($"Disguise: spawned {shortId} (host)");
            return spawnedRoot;
        }

        // Hides the source while the puppet stands in for it; the last user restores it. A spawned one
        // is ours alone, so the last release despawns it.
        private void ReleaseSourceRoot(Transform root)
        {
            if (root == null)
            {
                return;
            }

            // With a count, one reference is dropped. For example, at 2 the root stays hidden with
            // 1; at 1 it reaches 0 and is either despawned or turned back on.
            if (hideRefs.TryGetValue(root, out int refs))
            {
                refs--;
                if (refs <= 0)
                {
                    hideRefs.Remove(root);
                    if (spawnedRoots.Remove(root))
                    {
                        DespawnRoot(root);
                    }
                    else
                    {
                        root.gameObject.SetActive(true);
                    }
                }
                else
                {
                    hideRefs[root] = refs;
                }
                return;
            }

            // A root with no count is treated as its last release and is handled the same way as a
            // count reaching zero.
            if (spawnedRoots.Remove(root))
            {
                DespawnRoot(root);
            }
            else
            {
                root.gameObject.SetActive(true);
            }
        }

        // The body is put back on before despawning it.
        private static void DespawnRoot(Transform root)
        {
            if (root == null)
            {
                return;
            }

            // A root without an EnemyParent is simply destroyed.
            EnemyParent parent = root.GetComponent<EnemyParent>();
            if (parent == null)
            {
                UnityEngine.Object.Destroy(root.gameObject);
                return;
            }

            try
            {
                root.gameObject.SetActive(true);
                parent.Despawn();
            }
            catch (Exception e)
            {
                Plugin.Log($"Disguise despawn failed: {e.Message}");
                // If despawning throws, the parent is removed through the network-aware path
                // instead.
                RemoveExtra(parent);
            }
        }

        private static Transform RootOf(Enemy enemy)
        {
            if (enemy == null)
            {
                return null;
            }

            // The EnemyParent field is read by name through Harmony's Traverse; if it is null, the
            // top of the enemy's hierarchy is used.
            EnemyParent parent = Traverse.Create(enemy).Field("EnemyParent").GetValue<EnemyParent>();
            return parent != null ? parent.transform : enemy.transform.root;
        }

        // Removes an extra spawned parent. Host-side, synced to everyone through its network object.
        private static void RemoveExtra(EnemyParent parent)
        {
            if (parent == null)
            {
                return;
            }

            // The PhotonView is looked for first on the parent itself and then on its children.
            PhotonView view = parent.GetComponent<PhotonView>() ?? parent.GetComponentInChildren<PhotonView>();
            // A networked destroy is only issued by the master client inside a room; otherwise the
            // object is destroyed locally only.
            if (view != null && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            {
                PhotonNetwork.Destroy(view);
            }
            else
            {
                UnityEngine.Object.Destroy(parent.gameObject);
            }
        }

        private GameObject BuildPuppet(Transform source, Transform body)
        {
            // The source is briefly active for the copy, then put back in its own state.
            bool wasActive = source.gameObject.activeInHierarchy;
            source.gameObject.SetActive(true);
            // Instantiate copies the source while it is active, so the copy starts active.
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject);
            if (!wasActive)
            {
                source.gameObject.SetActive(false);
            }

            // The copy is only a model: every script and agent is switched off.
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null)
                {
                    behaviour.enabled = false;
                }
            }
            foreach (UnityEngine.AI.NavMeshAgent agent in copy.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true))
            {
                if (agent != null)
                {
                    agent.enabled = false;
                }
            }

            // Component destruction in Unity is deferred to the end of the frame, so these
            // components still exist during the rest of this call.
            foreach (EnemyRigidbody rigidbody in copy.GetComponentsInChildren<EnemyRigidbody>(true))
            {
                UnityEngine.Object.Destroy(rigidbody);
            }
            foreach (EnemyParent parent in copy.GetComponentsInChildren<EnemyParent>(true))
            {
                UnityEngine.Object.Destroy(parent);
            }
            foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
            {
                UnityEngine.Object.Destroy(view);
            }
            // Kinematic bodies are not moved by physics, so the copy only moves where PinPuppet
            // places it.
            foreach (Rigidbody rigidbody in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                rigidbody.isKinematic = true;
            }
            // Disabled colliders keep the copy from being hit by physics and raycasts.
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            copy.name = "DisguisePuppet";
            // Parenting with worldPositionStays false followed by zeroing puts the copy exactly on
            // the body; its scale is the configured multiple of one.
            copy.transform.SetParent(body, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one * ConfigSettings.PuppetScale.Value;
            if (!copy.activeSelf)
            {
                copy.SetActive(true);
            }

            Plugin.Log($"Puppet built under {body.name}");
            return copy;
        }

        // --- per-monster facing ---

        // config spec last parsed, and its key -> degrees overrides
        private static string lastYawSpec;
        /// <summary>
        /// Built case-insensitively from the config string and rebuilt only when that string
        /// changes.
        /// </summary>
        private static Dictionary<string, float> yawOverrides;

        // Per puppet: the yaw that turns its model to face where the player looks.
        private float puppetYawOffset;

        /// <summary>
        /// Used both as the minimum horizontal centre offset that counts as a facing and as the
        /// distance a part may drift before PinPuppet snaps it back.
        /// </summary>
        private const float DistanceTolerance = 0.05f;

        // A "key=degrees;key=degrees" override from the config wins. Otherwise the offset of the
        // model's horizontal bounds centre from the puppet root gives the facing, rounded to 90 degrees;
        // a centre closer than DistanceTolerance gives 0.
        private static float ResolveYawOffset(string setupName, GameObject puppetRoot)
        {
            string spec = ConfigSettings.ModelYawOverrides.Value;
            if (spec != lastYawSpec)
            {
                lastYawSpec = spec;
                yawOverrides = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                // Each entry needs exactly one '=' and an invariant-culture number. For example,
                // "Duck=90;Bad;Robe=x" yields only Duck = 90; the other two entries are skipped.
                foreach (string entry in spec.Split(';'))
                {
                    string[] parts = entry.Split('=');
                    if (parts.Length == 2 && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float degrees))
                    {
                        yawOverrides[parts[0].Trim()] = degrees;
                    }
                }
            }

            string shortId = DisguiseItems.ShortId(setupName);
            // The short id is looked up before the full setup name, so a short-id entry wins when
            // both are present.
            if (yawOverrides.TryGetValue(shortId, out float configured) || yawOverrides.TryGetValue(setupName ?? "", out configured))
            {
                Plugin.Log($"Disguise yaw for {shortId}: {configured} (config)");
                return configured;
            }

            float yaw = 0f;
            try
            {
                // The bounds start as a zero-size box at the puppet root, so the root point is
                // always included and pulls the centre towards it.
                Bounds bounds = new Bounds(puppetRoot.transform.position, Vector3.zero);
                bool any = false;
                foreach (MeshRenderer renderer in puppetRoot.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer != null && renderer.enabled)
                    {
                        bounds.Encapsulate(renderer.bounds);
                        any = true;
                    }
                }
                foreach (SkinnedMeshRenderer renderer in puppetRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (renderer != null && renderer.enabled)
                    {
                        bounds.Encapsulate(renderer.bounds);
                        any = true;
                    }
                }

                if (any)
                {
                    // The bounds centre is taken in puppet-local space with height dropped. For
                    // example, a centre at local (0.4, 1, 0) gives +90 degrees, and one at (0.02,
                    // 1, 0.03) is under DistanceTolerance and gives 0.
                    Vector3 centre = puppetRoot.transform.InverseTransformPoint(bounds.center);
                    centre.y = 0f;
                    if (centre.magnitude >= DistanceTolerance)
                    {
                        // The signed angle about up from forward to the centre is rounded to the
                        // nearest 90. For example, a centre of (-0.5, 0, 0.1) gives about -78.7
                        // degrees, which rounds to -90.
                        yaw = Mathf.Round(Vector3.SignedAngle(Vector3.forward, centre.normalized, Vector3.up) / 90f) * 90f;
                    }
                }
            }
            catch (Exception)
            {
            }

            Plugin.Log($"Disguise yaw for {shortId}: {yaw} (auto)");
            return yaw;
        }

        private void PinPuppet(Transform body, GameObject target, Dictionary<Transform, Vector3> snap,
            bool isLocal, float yawOffset)
        {
            if (body == null || target == null)
            {
                return;
            }

            // The puppet is re-parented if something has moved it away from its body.
            if (target.transform.parent != body)
            {
                target.transform.SetParent(body, false);
            }

            // Local player: face where the camera looks; remote players: the avatar's own yaw.
            float alignYaw = body.eulerAngles.y;
            if (isLocal)
            {
                if (localCam == null)
                {
                    localCam = Camera.main;
                }
                if (localCam != null)
                {
                    alignYaw = localCam.transform.eulerAngles.y;
                }
            }

            Quaternion modelRotation = Quaternion.Euler(0f,
                alignYaw + yawOffset, 0f);
            // Rotation is only written when it differs by more than half a degree, which avoids a
            // rewrite on every step.
            if (Quaternion.Angle(target.transform.rotation, modelRotation) > 0.5f)
            {
                target.transform.rotation = modelRotation;
            }

            // Grounded: the nearest hit BELOW the body, ignoring our own puppet. While the local
            // player is airborne the puppet stays on the body.
            float floorY = GroundBelow(body.position, body, target.transform);
            Vector3 groundedTarget = isLocal && !BodyGrounded()
                ? Vector3.zero
                : new Vector3(0, floorY - body.position.y, 0);
            // Position is only written when it is off by more than 0.01 units (squared distance
            // above 0.0001).
            if ((target.transform.localPosition - groundedTarget).sqrMagnitude > 0.0001f)
            {
                target.transform.localPosition = groundedTarget;
            }

            // Parts that moved off their captured rest position are snapped back.
            if (snap != null)
            {
                // Squared distances are compared against 0.05² = 0.0025, so a part is snapped back
                // only after drifting more than 0.05 units.
                const float threshold = DistanceTolerance * DistanceTolerance;
                foreach (KeyValuePair<Transform, Vector3> pair in snap)
                {
                    if (pair.Key == null)
                    {
                        continue;
                    }
                    if ((pair.Key.localPosition - pair.Value).sqrMagnitude > threshold)
                    {
                        pair.Key.localPosition = pair.Value;
                    }
                }
            }

            // Animation is driven last, after the puppet has been placed for this step.
            DriveWalkAnim(target, body);
        }

        // Drives the puppet's "Moving" animator flag from the body's horizontal speed.
        private static void DriveWalkAnim(GameObject target, Transform body)
        {
            try
            {
                // Only the first Animator in the puppet is driven, and only when it has a
                // parameter named Moving.
                Animator animator = target.GetComponentInChildren<Animator>();
                if (animator == null)
                {
                    return;
                }

                bool hasMoving = false;
                foreach (AnimatorControllerParameter p in animator.parameters)
                {
                    if (p.name == "Moving") { hasMoving = true; break; }
                }
                if (!hasMoving)
                {
                    return;
                }

                // GetComponentInParent also checks the body itself, so a Rigidbody on the body is
                // found first.
                Rigidbody rb = body.GetComponentInParent<Rigidbody>();
                float speed = 0f;
                if (rb != null)
                {
                    Vector3 v = rb.velocity;
                    speed = new Vector3(v.x, 0, v.z).magnitude;
                }

                // The speed counts only horizontal motion. For example, a velocity of (0.1, 5,
                // 0.15) gives about 0.18 horizontally, so a fall alone does not set Moving.
                animator.SetBool("Moving", speed > 0.2f);
            }
            catch (Exception)
            {
            }
        }

        // Nearest hit at or below `from`, ignoring the puppet AND the body's own hierarchy.
        private float GroundBelow(Vector3 from, Transform bodyOf, Transform puppet)
        {
            // The ray starts 2 units above and is 25 long, so it reaches 23 units below the point.
            RaycastHit[] hits = Physics.RaycastAll(from + Vector3.up * 2f, Vector3.down, 25f);
            // RaycastAll does not return hits in distance order, so they are sorted to make the
            // first accepted hit the nearest.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // Hits more than DistanceTolerance above the starting point are skipped, so
                // ceilings and overhead parts within the ray are never taken as the floor.
                if (hit.collider == null || hit.point.y > from.y + DistanceTolerance)
                {
                    continue;
                }

                if (puppet != null && hit.collider.transform.IsChildOf(puppet))
                {
                    continue;
                }

                if (bodyOf != null && hit.collider.transform.root == bodyOf.root)
                {
                    continue;
                }

                return hit.point.y;
            }
            // With no accepted hit the body's own height is returned, which gives a zero offset in
            // PinPuppet.
            return from.y;
        }

        private static Dictionary<Transform, Vector3> CaptureSnapshot(GameObject root)
        {
            Dictionary<Transform, Vector3> snap = new Dictionary<Transform, Vector3>();
            if (root == null)
            {
                return snap;
            }
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                // The root is left out because PinPuppet sets the root's local position itself.
                if (child != null && child != root.transform)
                {
                    snap[child] = child.localPosition;
                }
            }
            return snap;
        }

        private static GameObject HideVisuals(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return null;
            }

            PlayerAvatarVisuals visuals = AccessTools.Field(typeof(PlayerAvatar), "playerAvatarVisuals")?.GetValue(avatar) as PlayerAvatarVisuals;
            if (visuals == null)
            {
                return null;
            }

            // The visuals object is returned so the caller can turn exactly this object back on
            // later.
            visuals.gameObject.SetActive(false);
            return visuals.gameObject;
        }

        private static string AddNoVision(PlayerAvatar avatar)
        {
            if (avatar == null || EnemyDirector.instance == null)
            {
                return null;
            }

            // The steam id read from the avatar is the key used in the enemy director's no-vision
            // list.
            string steamId = AccessTools.Field(typeof(PlayerAvatar), "steamID")?.GetValue(avatar) as string;
            if (string.IsNullOrEmpty(steamId))
            {
                return null;
            }

            List<string> noVision = AccessTools.Field(typeof(EnemyDirector), "debugNoVision")?.GetValue(EnemyDirector.instance) as List<string>;
            // The id is returned only when this call added it; if it was already listed, null is
            // returned, so the later removal leaves that earlier entry in place.
            if (noVision != null && !noVision.Contains(steamId))
            {
                noVision.Add(steamId);
                return steamId;
            }

            return null;
        }

        private static void RemoveNoVision(string steamId)
        {
            if (steamId == null || EnemyDirector.instance == null)
            {
                return;
            }

            List<string> noVision = AccessTools.Field(typeof(EnemyDirector), "debugNoVision")?.GetValue(EnemyDirector.instance) as List<string>;
            // The list is read again by reflection at removal time, and a missing list is ignored.
            noVision?.Remove(steamId);
        }

        private static PlayerAvatar FindAvatar(int actorNr)
        {
            // Inactive avatars are included, and the first avatar whose PhotonView owner has this
            // actor number is returned.
            foreach (PlayerAvatar avatar in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>(true))
            {
                if (avatar != null && avatar.photonView != null && avatar.photonView.OwnerActorNr == actorNr)
                {
                    return avatar;
                }
            }
            return null;
        }

        // --- other players ---
        public void ApplyRemote(int actorNr, int setupIdx, bool on)
        {
            if (on)
            {
                // A second on-message for a player who is already disguised is ignored, so an
                // existing remote puppet is never replaced.
                if (remotes.ContainsKey(actorNr))
                {
                    return;
                }

                string monster = DisguiseItems.SetupByIndex(setupIdx);
                if (DisguiseItems.FindSetup(monster) == null)
                {
                    return;
                }

                PlayerAvatar avatar = FindAvatar(actorNr);
                if (avatar == null)
                {
                    return;
                }

                // No setup is passed, so a remote disguise only borrows a live enemy and never
                // spawns one.
                Transform root = AcquireSourceRoot(DisguiseItems.ShortId(monster), null);
                if (root == null)
                {
                    Plugin.Log($"Remote disguise: no live {DisguiseItems.ShortId(monster)} around");
                    return;
                }

                // The source is hidden before copying; BuildPuppet restores this hidden state
                // after taking the copy.
                root.gameObject.SetActive(false);
                GameObject remotePuppet = BuildPuppet(root, avatar.transform);
                if (remotePuppet == null)
                {
                    ReleaseSourceRoot(root);
                    return;
                }

                // Every piece hidden or added for this player is stored so that ClearRemote can
                // undo each one.
                remotes[actorNr] = new RemoteDisguise
                {
                    puppet = remotePuppet,
                    visuals = HideVisuals(avatar),
                    root = root,
                    snap = CaptureSnapshot(remotePuppet),
                    steamId = AddNoVision(avatar),
                    yawOffset = ResolveYawOffset(monster, remotePuppet)
                };
            }
            else
            {
                ClearRemote(actorNr);
            }
        }

        public void ClearRemote(int actorNr)
        {
            RemoteDisguise saved;
            if (!remotes.TryGetValue(actorNr, out saved))
            {
                return;
            }

            // The entry is removed before its parts are undone, so FixedUpdate no longer pins it.
            remotes.Remove(actorNr);
            if (saved.puppet != null)
            {
                UnityEngine.Object.Destroy(saved.puppet);
            }
            if (saved.root != null)
            {
                // Releasing goes through the shared reference count, so the source stays hidden
                // while the local disguise still uses it.
                ReleaseSourceRoot(saved.root);
            }
            if (saved.visuals != null)
            {
                saved.visuals.SetActive(true);
            }
            if (saved.steamId != null)
            {
                RemoveNoVision(saved.steamId);
            }
        }

        private void ClearRemotes()
        {
            // The keys are copied first because ClearRemote removes entries from the dictionary
            // during the loop.
            foreach (int actorNr in new List<int>(remotes.Keys))
            {
                ClearRemote(actorNr);
            }
        }

        /// <summary>
        /// Keyed by Photon actor number, so there is at most one remote disguise per player.
        /// </summary>
        private readonly Dictionary<int, RemoteDisguise> remotes = new Dictionary<int, RemoteDisguise>();

        // Several disguises may hide the same live root, so it goes back to active only when the
        // LAST user releases it.
        private readonly Dictionary<Transform, int> hideRefs = new Dictionary<Transform, int>();

        // Roots the host spawned for a disguise; despawned when released.
        private readonly HashSet<Transform> spawnedRoots = new HashSet<Transform>();

        /// <summary>
        /// Holds what one remote disguise changed: its puppet, the avatar visuals it hid, the
        /// borrowed root, the rest positions, the no-vision id it added (or null), and the facing
        /// offset.
        /// </summary>
        private sealed class RemoteDisguise
        {
            public GameObject puppet;
            public GameObject visuals;
            public Transform root;
            public Dictionary<Transform, Vector3> snap;
            public string steamId;
            public float yawOffset;
        }
    }
}
