/*
 * Drives the plug-in end to end through a test host. Each test sets up a lobby or recorder, then
 * pushes audio, clicks window controls or changes ModConfig entries. It then checks what reaches
 * the recorder, the meters, the status line, the window and the config file. Expected samples are
 * worked out from gain and the soft limiter's tanh curve, with RNNoise turned off wherever an
 * exact number is checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using AirportMicFix;
using HarmonyLib;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

/// <summary>One test for each job of the plug-in, in the order of the design's list.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so Host.Start runs before each one.
    /// </summary>
    public JobTests() => Host.Start();

    private static MicFilterManager Manager => Host.Manager;

    [Fact]
    public void Start_CreatesManagerAndWindowAndPatches()
    {
        Assert.NotNull(Manager);
        Assert.NotNull(Manager.gameObject.GetComponent<MicFilterUI>());
        // Exactly two patched methods are expected across all Harmony instances, so adding or
        // removing a patch changes this number.
        Assert.Equal(2, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void StartRecording_RegistersRecorderAt48kWithProcessorAndDsp()
    {
        Host.ClearLobby();
        Recorder recorder = new GameObject("Voice").AddComponent<Recorder>();
        recorder.StartRecording();

        Assert.Same(recorder, Manager.ActiveRecorder);
        // 48 kHz is the rate at which the RNNoise processor becomes ready; RuleTests shows that a
        // 16 kHz one leaves audio untouched.
        Assert.Equal(48000, (int)recorder.SamplingRate);
        Assert.True(recorder.gameObject.GetComponent<AirportMicProcessorComponent>().IsProcessorAttached);
        Assert.NotNull(recorder.gameObject.GetComponent<WebRtcAudioDsp>());
        // VoiceDetection is the Photon gate that NoiseGateEnabled drives.
        Assert.True(recorder.VoiceDetection);
    }

    [Fact]
    public void InitNetworkVoice_RegistersTheLocalRecorder()
    {
        Host.ClearLobby();
        var handler = new GameObject("NetworkVoice").AddComponent<NetworkVoiceHandler>();
        // The game calls its private set-up itself.
        typeof(NetworkVoiceHandler).GetMethod("InitNetworkVoice", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(handler, null);
        // The set-up creates the local recorder, read back here from the private field, and the
        // recorder is registered even though it is not recording yet.
        var local = (Recorder)typeof(NetworkVoiceHandler).GetField("m_LocalRecorder", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(handler);

        Assert.Same(local, Manager.ActiveRecorder);
        Assert.False(local.RecordingEnabled);
        Assert.Equal(48000, (int)local.SamplingRate);
        Assert.NotNull(local.gameObject.GetComponent<AirportMicProcessorComponent>());
    }

    [Fact]
    public void Scan_FindsRecordingRecorderAndRestartsItsVoiceWithProcessor()
    {
        Host.ClearLobby();
        Recorder recorder = new GameObject("Voice").AddComponent<Recorder>();
        recorder.RecordingEnabled = true; // started where no patch sees it
        // One scan period must be enough for the manager to find a recording recorder that no
        // patch reported.
        Host.Run(Host.ScanSeconds);

        Assert.Same(recorder, Manager.ActiveRecorder);
        Assert.True(Manager.ActiveProcessor.IsProcessorAttached);
        Assert.Equal(48000, Manager.ActiveProcessor.ActiveSampleRate);

        // The voice goes away and comes back without the processor's knowledge.
        recorder.gameObject.SendMessage("PhotonVoiceRemoved");
        // After the voice is removed, the next scan has to attach the processor again.
        Host.Run(Host.ScanSeconds);
        Assert.True(Manager.ActiveProcessor.IsProcessorAttached);

        // Something else destroys the processor and the DSP on the set-up recorder.
        UnityEngine.Object.Destroy(Manager.ActiveProcessor);
        UnityEngine.Object.Destroy(Manager.ActiveDsp);
        Host.Run(Host.ScanSeconds);
        // The scan rebuilds both components on the same recorder rather than adopting another one.
        Assert.True(recorder.gameObject.GetComponent<AirportMicProcessorComponent>().IsProcessorAttached);
        Assert.NotNull(recorder.gameObject.GetComponent<WebRtcAudioDsp>());
    }

    [Fact]
    public void ShortVoice_IsDenoisedThenGainAndLimiterApplied()
    {
        Recorder recorder = Host.Lobby();
        short[] first = Host.Push(recorder, Host.Constant(0.25f));
        // RNNoise's one frame of latency shows the denoiser is in the path.
        Assert.True(first.Take(480).All(s => s == 0));
        // Sample 959 is the last of the second 480-sample block, which carries the delayed first
        // block, so it must be non-zero.
        Assert.NotEqual(0, first[959]);

        // With RNNoise off the output is exact: 0.25 × gain 2 = 0.5, and the limiter with its 0.9
        // ceiling gives tanh(0.5 / 0.9) × 0.9 ≈ 0.454. That is about 14883 as a short, and the
        // range allows one step of rounding.
        ModConfig.AiNoiseSuppression.Value = false;
        ModConfig.MicGain.Value = 2f;
        short[] sent = Host.Push(recorder, Host.Constant(0.25f));
        float expected = (float)Math.Tanh(0.5 / 0.9) * 0.9f;
        Assert.InRange(sent[0], Math.Round(expected * 32767) - 1, Math.Round(expected * 32767) + 1);
        // The post-DSP meter reports the same limited peak to three decimals, so it measures after
        // gain and limiter.
        Assert.Equal(expected, Manager.GetPostDspPeakLevel(), 3);
    }

    [Fact]
    public void FloatVoice_GainAndLimiterApplied()
    {
        Host.ClearLobby();
        Recorder recorder = new GameObject("Voice").AddComponent<Recorder>();
        // FloatVoice sends float frames, so the same 0.454 is checked directly to four decimals,
        // with no 16-bit rounding.
        recorder.FloatVoice = true;
        recorder.StartRecording();
        ModConfig.AiNoiseSuppression.Value = false;
        ModConfig.MicGain.Value = 2f;

        float[] sent = Host.Push(recorder, Enumerable.Repeat(0.25f, Host.FrameSamples).ToArray());
        Assert.Equal((float)Math.Tanh(0.5 / 0.9) * 0.9f, sent[0], 4);
    }

    [Fact]
    public void RnNoiseStream_SilencesNoiseKeepsSpeechAndRatesIt()
    {
        // Balanced restores the default audio settings, so strength 1 then gives fully denoised
        // output with no dry mix.
        ModConfig.ApplyBalancedPreset();
        ModConfig.AiStrength.Value = 1f;
        using var rnNoise = new RnNoiseStreamProcessor(48000);
        float[] noise = Host.Noise(0.05f, 48000);
        float[] audio = (float[])noise.Clone();
        rnNoise.ProcessInPlace(audio, audio.Length);
        // RMS is taken over the second half only, samples 24000 to 48000, which gives RNNoise half
        // a second to settle. The noise must drop below 20% of its input level.
        Assert.True(Host.Rms(audio, 24000, 48000) < 0.2f * Host.Rms(noise, 24000, 48000));
        Assert.True(rnNoise.LastVadProbability < 0.2f);

        // A 0.5 sine advancing 0.06 rad per sample is about 458 Hz at 48 kHz; mixed into the same
        // kind of noise, it acts as speech.
        float[] speech = Host.Noise(0.05f, 9600, 2).Select((n, i) => n + 0.5f * (float)Math.Sin(i * 0.06)).ToArray();
        float[] spoken = (float[])speech.Clone();
        rnNoise.ProcessInPlace(spoken, spoken.Length);
        Assert.True(rnNoise.LastVadProbability > 0.8f);
        // The input window is shifted back 480 samples to match the one-frame latency, and the
        // speech must keep 80% to 110% of its level.
        Assert.InRange(Host.Rms(spoken, 4800, 9600) / Host.Rms(speech, 4320, 9120), 0.8f, 1.1f);
    }

    [Fact]
    public void MissingNativeLibrary_StatusNamesErrorAndAudioStillFlows()
    {
        // The host example, run in a folder without librnnoise.so.
        string dir = Directory.CreateTempSubdirectory().FullName;
        // Everything in the test output folder is copied except the native library, so the example
        // has to run without RNNoise.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => !f.EndsWith("librnnoise.so")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        string input = Path.Combine(dir, "in.raw"), output = Path.Combine(dir, "out.raw");
        // 48000 × 2 + 100 bytes is 48050 16-bit samples of 8000. That is not a whole number of
        // 480-sample frames, so the last sample checked lies in the trailing partial frame.
        byte[] audio = new byte[48000 * 2 + 100];
        Buffer.BlockCopy(Enumerable.Repeat((short)8000, audio.Length / 2).ToArray(), 0, audio, 0, audio.Length);
        File.WriteAllBytes(input, audio);

        var start = new ProcessStartInfo("dotnet", $"Example.dll {input} {output}") { WorkingDirectory = dir, RedirectStandardOutput = true };
        using Process process = Process.Start(start);
        string log = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        // The last line starting with "Status: " must report the DLL error.
        Assert.StartsWith("Status: RNNoise DLL error: ", log.Substring(log.LastIndexOf("Status: ")));
        byte[] sent = File.ReadAllBytes(output);
        // The output keeps every byte of the input.
        Assert.Equal(audio.Length, sent.Length);
        // No denoiser, but gain and limiter still shape what is sent.
        double limited = Math.Tanh(8000 / 32768.0 / 0.9) * 0.9 * 32767;
        // 8000 / 32768 ≈ 0.244, and tanh(0.244 / 0.9) × 0.9 ≈ 0.238, about 7810 as a short at gain
        // 1.
        Assert.InRange(BitConverter.ToInt16(sent, sent.Length - 2), limited - 1, limited + 1);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Settings_ReachGateEveryFrameAndDspOnChange()
    {
        Recorder recorder = Host.Lobby();
        WebRtcAudioDsp dsp = recorder.gameObject.GetComponent<WebRtcAudioDsp>();
        recorder.VoiceDetection = false; // the game changes the gate
        recorder.VoiceDetectionThreshold = 0.3f;
        // One frame is enough, because the gate settings are written back every frame and not only
        // on change.
        Host.Run(Host.FrameSeconds);
        Assert.True(recorder.VoiceDetection);
        Assert.Equal(ModConfig.GateThreshold.Value, recorder.VoiceDetectionThreshold);
        // With echo cancellation off, as at this point, the DSP is bypassed.
        Assert.True(dsp.Bypass);

        // The DSP changes at once, without running a frame, because the change event reaches it.
        // The setting is put back afterwards because ModConfig is static.
        ModConfig.EchoCancellation.Value = true;
        Assert.False(dsp.Bypass);
        Assert.True(dsp.AEC && dsp.HighPass);
        ModConfig.EchoCancellation.Value = false;
    }

    [Fact]
    public void StatusLine_FollowsState()
    {
        Host.ClearLobby();
        // Status text is compared exactly, so any change of wording, including the dash in the
        // AI-off message, must be made here too.
        Assert.Equal("Waiting for voice lobby...", Manager.StatusMessage);
        Host.Lobby();
        Assert.Equal("RNNoise AI ACTIVE (48 kHz) + Noise Gate", Manager.StatusMessage);
        ModConfig.AiNoiseSuppression.Value = false;
        Assert.Equal("AI off — Noise Gate + High-Pass active", Manager.StatusMessage);
        ModConfig.Enabled.Value = false;
        Assert.Equal("Bypassed (Original Mic Audio)", Manager.StatusMessage);
    }

    [Fact]
    public void Calibration_SetsGateThresholdWithMarginAndSwitchesModAndGateOn()
    {
        Recorder recorder = Host.Lobby();
        ModConfig.Enabled.Value = false;
        ModConfig.NoiseGateEnabled.Value = false;
        Host.ToggleWindow();
        // Click matches button labels exactly, so relabelling a control breaks the tests that
        // click it.
        Host.Click("Auto-Calibrate Noise Floor (Stay Quiet 2s)");
        Assert.Equal("Calibrating... Stay quiet for 2 seconds!", Manager.StatusMessage);

        Host.Speak(recorder, 0.04f, 2f);
        Assert.False(Manager.IsCalibrating);
        // 0.04 × 1.15 + 0.004 = 0.05: the measured floor plus 15% and a fixed margin of 0.004.
        Assert.Equal(0.04f * 1.15f + 0.004f, ModConfig.GateThreshold.Value, 4);
        // Calibration turns the mod and the gate back on, although the test had switched both off.
        Assert.True(ModConfig.Enabled.Value && ModConfig.NoiseGateEnabled.Value);
        Assert.Equal(ModConfig.GateThreshold.Value, recorder.VoiceDetectionThreshold);

        // Leaving the lobby mid-calibration ends it, and the next lobby's recorder gets the gate.
        Host.Click("Auto-Calibrate Noise Floor (Stay Quiet 2s)");
        Assert.True(Host.Lobby().VoiceDetection);
        Assert.False(Manager.IsCalibrating);
    }

    [Fact]
    public void MicTest_EchoesSentAudioUntilWindowCloses()
    {
        Recorder recorder = Host.Lobby();
        int played = 0;
        recorder.FramePlayed += f => played++;
        Host.ToggleWindow();
        // Echo mode plays each sent frame back, which FramePlayed counts: one pushed frame gives
        // one play.
        Host.Click("Test My Mic (Hear Yourself Live - auto-off on close)");
        Assert.True(recorder.DebugEchoMode);
        Host.Push(recorder, Host.Constant(0.3f));
        Assert.Equal(1, played);

        // Escape closes the window, and closing must also end the mic test by the next frame.
        Input.Press(KeyCode.Escape);
        Host.Run(Host.FrameSeconds);
        Assert.False(recorder.DebugEchoMode);
        Assert.False(Manager.LoopbackTestEnabled);
    }

    [Fact]
    public void Meters_FollowMicProcessedAudioSpeechAndGate()
    {
        Recorder recorder = Host.Lobby();
        Host.Speak(recorder, 0.01f, 0.5f);
        Host.Speak(recorder, 0.5f, 0.1f);
        // Half a second at 0.01 and then 0.1 s at 0.5 gives a raw peak of 0.5. The processed peak
        // must lie between 0.3 and 0.5, below the raw peak.
        Assert.Equal(0.5f, Manager.GetRawPeakLevel(), 3);
        Assert.InRange(Manager.GetPostDspPeakLevel(), 0.3f, 0.5f);
        Assert.True(Manager.GetAiVadProbability() > 0.8f);
        Assert.True(Manager.IsCurrentlyTransmitting());

        Host.Speak(recorder, 0.001f, 0.5f); // quiet for longer than the 400 ms hold
        Assert.False(Manager.IsCurrentlyTransmitting());
    }

    [Fact]
    public void Window_OpensWithKeyFreesCursorWritesSettingsAndCloses()
    {
        Host.ClearLobby();
        // The title carries the version and the toggle key, so changing either breaks these
        // checks.
        string title = "AirportMicFix v1.1.0 (RNNoise AI)  [F8]";
        // The cursor starts locked and hidden, so the test sees opening free it and closing
        // restore that state.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        Host.ToggleWindow();
        Assert.Contains(title, GUI.Shown);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);

        Host.Click("Enable Photon Noise Gate");
        // A toggle click writes its setting at once.
        Assert.False(ModConfig.NoiseGateEnabled.Value);
        Host.Click("Close");
        Host.Run(Host.FrameSeconds);
        Assert.DoesNotContain(title, GUI.Shown);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);

        Host.ToggleWindow();
        // Two toggles in a row open the window and close it again.
        Host.ToggleWindow();
        Assert.DoesNotContain(title, GUI.Shown);
    }

    [Fact]
    public void Presets_SetTheirSettingsAndTheRecorderFollows()
    {
        Recorder recorder = Host.Lobby();
        Host.ToggleWindow();
        // Airport sets GateThreshold to 0.05, which reaches the recorder's gate threshold through
        // the change event.
        Host.Click("Airport / Jet");
        Assert.Equal(1f, ModConfig.AiStrength.Value);
        Assert.True(ModConfig.AiSpeechGateEnabled.Value);
        Assert.Equal(0.05f, recorder.VoiceDetectionThreshold);

        Host.Click("Light");
        Assert.Equal(0.5f, ModConfig.AiStrength.Value);
        Assert.False(ModConfig.AiSpeechGateEnabled.Value);

        // Bypass turns off the master switch, and with it the Photon gate on the recorder.
        Host.Click("Bypass");
        Assert.False(recorder.VoiceDetection);
        Assert.Equal("Bypassed (Original Mic Audio)", Manager.StatusMessage);

        Host.Click("Balanced");
        Assert.True(ModConfig.Enabled.Value);
        // Balanced turns the mod back on and returns AI strength to its 0.85 default.
        Assert.Equal(0.85f, ModConfig.AiStrength.Value);
    }

    [Fact]
    public void MiniHud_ShowsLiveOrGatedWhileWindowClosed()
    {
        Recorder recorder = Host.Lobby();
        // 0.3 for a tenth of a second opens the gate, and the HUD text is checked on the next
        // frame while the window is closed.
        Host.Speak(recorder, 0.3f, 0.1f);
        Host.Run(Host.FrameSeconds);
        Assert.Contains("AI MIC LIVE", GUI.Shown);

        // Half a second near silence outlasts the 400 ms hold, so the HUD shows the gated state.
        Host.Speak(recorder, 0.001f, 0.5f);
        Host.Run(Host.FrameSeconds);
        Assert.Contains("GATED", GUI.Shown);
    }

    [Fact]
    public void Config_ReadAtStartAndWrittenOnChange()
    {
        Recorder recorder = Host.Lobby();
        // 7 differs from the default of 3, so it must come from the config file read at start, and
        // it also reaches the DSP.
        Assert.Equal(7, ModConfig.AgcTargetLevel.Value);
        Assert.Equal(7, recorder.gameObject.GetComponent<WebRtcAudioDsp>().AgcTargetLevel);

        ModConfig.MicGain.Value = 1.5f;
        // The change is written to the file at once, in Key = Value form.
        Assert.Contains("MicGain = 1.5", File.ReadAllText(Host.ConfigPath));
    }
}
