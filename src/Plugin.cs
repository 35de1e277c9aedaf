/*
 * Entry point loaded by BepInEx only in REPO.exe, requiring REPOLib. Awake binds the config,
 * creates the log source, applies every Harmony patch in the assembly and creates a hidden
 * persistent object carrying DisguiseBehavior and DisguiseNetworking.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace MonsterDisguise
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "yo.MonsterDisguise";
        public const string PLUGIN_NAME = "MonsterDisguise";
        public const string PLUGIN_VERSION = "0.2.0";
    }

    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("REPO.exe")]
    public class Plugin : BaseUnityPlugin
    {
        private static ManualLogSource logSource;
        public static Plugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            // Bound first, so the config values exist before any patch or component reads them.
            ConfigSettings.Bind(Config);
            // Log writes through this source, so it can't be called earlier in Awake.
            logSource = BepInEx.Logging.Logger.CreateLogSource("MonsterDisguise");

            // This applies the shop postfix, so disguise items register each time the shop items
            // load.
            new Harmony(PluginInfo.PLUGIN_GUID).PatchAll();

            // Objet persistant portant le comportement runtime et la synchro réseau.
            var host = new GameObject("MonsterDisguise");
            DontDestroyOnLoad(host);
            // Hidden from the hierarchy and not saved with scenes, so it persists through level
            // changes unseen.
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<DisguiseBehavior>();
            host.AddComponent<DisguiseNetworking>();
            Log($"{PluginInfo.PLUGIN_NAME} v{PluginInfo.PLUGIN_VERSION} loaded");
        }

        public static void Log(string message) => logSource.LogInfo(message);
    }
}
