using System.Reflection;
using HarmonyLib;
using Photon.Voice.Unity;
using UnityEngine;

namespace AirportMicFix
{
    /// <summary>
    /// Patch Recorder.StartRecording prefix to automatically register the recorder
    /// and create the processor.
    /// </summary>
    [HarmonyPatch(typeof(Recorder), "StartRecording")]
    internal static class RecorderStartRecordingPatch
    {
        /// <summary>
        /// Runs before the original method, so the sample rate and components are in place before
        /// recording begins.
        /// </summary>
        private static void Prefix(Recorder __instance)
        {
            MicFilterManager.Instance?.RegisterRecorder(__instance);
        }
    }

    /// <summary>
    /// Patch NetworkVoiceHandler.InitNetworkVoice (private) to find and register the
    /// real local recorder instance via the private "m_LocalRecorder" field.
    /// </summary>
    [HarmonyPatch(typeof(NetworkVoiceHandler), "InitNetworkVoice")]
    internal static class NetworkVoiceHandlerPatch
    {
        private static void Postfix(NetworkVoiceHandler __instance)
        {
            if (__instance == null) return;
            // The field is looked up by name. If it is absent, fieldInfo is null and nothing is
            // registered here, but the manager's periodic scan still finds recorders.
            FieldInfo fieldInfo = AccessTools.Field(typeof(NetworkVoiceHandler), "m_LocalRecorder");
            Recorder recorder = fieldInfo?.GetValue(__instance) as Recorder;
            // The object cast makes this a plain reference check that bypasses Unity's overloaded
            // equality.
            if ((object)recorder != null)
            {
                MicFilterManager.Instance?.RegisterRecorder(recorder);
            }
        }
    }
}
