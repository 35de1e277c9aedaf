using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MonsterDisguise
{
    /// <summary>
    /// Synchronise l'état d'un déguisement entre joueurs via RaiseEvent, et renvoie périodiquement
    /// la config (hôte → autres joueurs).
    /// Le callback Photon n'est enregistré qu'en niveau valide ; hors niveau, il est désenregistré.
    /// </summary>
    public class DisguiseNetworking : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Points to the last instance whose Awake ran.
        /// </summary>
        public static DisguiseNetworking Instance { get; private set; }

        /// <summary>
        /// The code is also sent as data[0]; receivers read the actor at index 1, the setup index
        /// at 2 and the on flag at 3.
        /// </summary>
        private const byte StateEvent = 81;
        private const byte ConfigEvent = 82;
        private bool registered;
        private float nextConfigBroadcast;
        private const float ConfigBroadcastInterval = 10f;

        /// <summary>
        /// The drain rate per second that the master last sent; 0 until one arrives.
        /// </summary>
        public float MasterDrainPerSecond { get; private set; }

        private void Awake() { Instance = this; }
        /// <summary>
        /// Stops Photon from calling back into a disabled component.
        /// </summary>
        private void OnDisable() { Unregister(); }

        private static bool GameReady()
        {
            return RunManager.instance != null && GameDirector.instance != null && SemiFunc.RunIsLevel();
        }

        private void EnsureRegistered()
        {
            if (!registered && PhotonNetwork.InRoom)
            {
                PhotonNetwork.AddCallbackTarget(this);
                registered = true;
            }
        }

        private void Unregister()
        {
            if (!registered) return;
            PhotonNetwork.RemoveCallbackTarget(this);
            registered = false;
        }

        private void Update()
        {
            // Callbacks are dropped outside levels, so state events arriving in menus or the shop
            // are ignored.
            if (!GameReady())
            {
                Unregister();
                return;
            }
            EnsureRegistered();
            // Resync périodique de la config vers tous les autres joueurs.
            if (PhotonNetwork.IsMasterClient && Time.time >= nextConfigBroadcast)
            {
                // The next send is set from now, so a send that was late does not cause a burst;
                // the first send goes out on the first ready frame.
                nextConfigBroadcast = Time.time + ConfigBroadcastInterval;
                BroadcastConfig();
            }
        }

        /// <summary>Envoie l'état de l'item local à tous.</summary>
        public void BroadcastState(int setupIdx, bool on)
        {
            if (!PhotonNetwork.InRoom) return;
            int actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            // A missing local player gives -1 and nothing is sent.
            if (actor < 0) return;
            var data = new int[] { StateEvent, actor, setupIdx, on ? 1 : 0 };
            PhotonNetwork.RaiseEvent(StateEvent, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }

        private static void BroadcastConfig()
        {
            if (!PhotonNetwork.InRoom) return;
            // Sent as hundredths to fit an int, e.g. 0.125 per second becomes 13, losing anything
            // finer than 0.01.
            var data = new int[] { Mathf.RoundToInt(ConfigSettings.DrainPerSecond.Value * 100f) };
            PhotonNetwork.RaiseEvent(ConfigEvent, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        // ---------------- OnEventCallback ----------------
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent == null) return;
            // ConfigEvent carries the master's drain rate, at which a client's own disguise drains.
            if (photonEvent.Code == ConfigEvent)
            {
                var config = photonEvent.CustomData as int[];
                if (config != null && config.Length >= 1) MasterDrainPerSecond = config[0] / 100f;
                return;
            }
            if (photonEvent.Code == StateEvent)
            {
                var data = photonEvent.CustomData as int[];
                if (data != null && data.Length >= 4)
                {
                    int actor = data[1];
                    int local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
                    // The sender's own echo is skipped, since its state was already applied
                    // locally.
                    if (actor == local) return;
                    DisguiseBehavior.Instance?.ApplyRemote(actor, data[2], data[3] == 1);
                }
            }
        }
    }
}
