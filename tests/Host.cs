using System;
using System.IO;
using System.Linq;
using AirportMicFix;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

// Harmony's patches, the engine's objects, ModConfig and the manager are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the host's part as the example does: starts the plug-in once for the run, joins lobbies,
/// runs frames and pushes microphone frames of 20 ms at 48 kHz.
/// </summary>
internal static class Host
{
    public const float FrameSeconds = 0.02f;
    public const int FrameSamples = 960;
    // Longer than the manager's 0.5 s scan period.
    public const float ScanSeconds = 0.6f;
    public static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");

    static Host()
    {
        // A value the user wrote into the config file before the game started.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[WebRTC]\nAgcTargetLevel = 7\n");
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        HostLoop.RunFrame(FrameSeconds);
    }

    public static MicFilterManager Manager => MicFilterManager.Instance;

    public static void Start() { }

    /// <summary>Leaves no recorder in the scene, the audio settings at their defaults and the window closed.</summary>
    public static void ClearLobby()
    {
        foreach (Recorder r in UnityEngine.Object.FindObjectsByType<Recorder>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(r.gameObject);
        ModConfig.ApplyBalancedPreset();
        Input.Press(KeyCode.Escape);
        Run(ScanSeconds);
    }

    /// <summary>The game joins a voice lobby; its recorder records 16-bit audio.</summary>
    public static Recorder Lobby()
    {
        ClearLobby();
        Recorder recorder = new GameObject("NetworkVoice").AddComponent<NetworkVoiceHandler>().JoinVoiceLobby();
        Run(ScanSeconds);
        return recorder;
    }

    public static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += FrameSeconds) HostLoop.RunFrame(FrameSeconds);
    }

    public static void ToggleWindow()
    {
        Input.Press(ModConfig.ToggleMenuKey.Value);
        Run(FrameSeconds);
    }

    public static void Click(string text)
    {
        GUI.Click(text);
        Run(FrameSeconds);
    }

    /// <summary>One frame: Unity runs it, then the microphone delivers; returns what was transmitted, or null.</summary>
    public static T[] Push<T>(Recorder recorder, T[] frame)
    {
        T[] sent = null;
        Action<Array> onSent = f => sent = (T[])f;
        recorder.FrameSent += onSent;
        HostLoop.RunFrame(FrameSeconds);
        if (frame is short[] s) recorder.PushFrame(s);
        else recorder.PushFrame((float[])(object)frame);
        recorder.FrameSent -= onSent;
        return sent;
    }

    /// <summary>Pushes frames of a constant level for the given seconds of audio.</summary>
    public static void Speak(Recorder recorder, float level, float seconds)
    {
        for (float t = 0f; t < seconds; t += FrameSeconds) Push(recorder, Constant(level));
    }

    public static short[] Constant(float level) => Enumerable.Repeat((short)Math.Round(level * 32767f), FrameSamples).ToArray();

    public static float[] Noise(float level, int samples, int seed = 1)
    {
        var random = new Random(seed);
        return Enumerable.Range(0, samples).Select(_ => (float)(random.NextDouble() * 2 - 1) * level).ToArray();
    }

    public static float Rms(float[] buf, int from, int to)
    {
        double sum = 0;
        for (int i = from; i < to; i++) sum += buf[i] * buf[i];
        return (float)Math.Sqrt(sum / (to - from));
    }
}
