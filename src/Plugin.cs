using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AirportMicFix
{
    /// <summary>
    /// The BepInEx entry point: binds the settings, applies the Harmony patches and creates the
    /// manager and the window.
    /// </summary>
    [BepInPlugin(PluginGuid, "AirportMicFix", PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.airportmicfix.plugin";
        public const string PluginVersion = "1.1.0";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);
            new Harmony(PluginGuid).PatchAll();

            // One object of our own, kept across scene loads, so the manager and the window
            // outlive the lobby they were made in.
            GameObject host = new GameObject("AirportMicFix");
            DontDestroyOnLoad(host);
            host.AddComponent<MicFilterManager>();
            host.AddComponent<MicFilterUI>();
            Log.LogInfo($"AirportMicFix {PluginVersion} loaded.");
        }
    }
}
