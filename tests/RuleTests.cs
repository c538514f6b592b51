/*
 * Checks the edge rules behind the jobs. These are the limiter ceiling and the hard clamp without
 * it, and bypass passing audio untouched while still metering it. They also cover RNNoise over
 * uneven chunk lengths and an unsupported rate, and the speech gate's gradual fade. The rest are
 * the single-manager rule, recorder replacement on scan, and the guards on calibration and
 * disabled controls.
 */
using System;
using System.Linq;
using AirportMicFix;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    public RuleTests() => Host.Start();

    private static MicFilterManager Manager => Host.Manager;

    [Fact]
    public void Output_SoftLimiterStaysUnderCeiling_HardClampCuts_BypassMeasuresButKeepsAudio()
    {
        Recorder recorder = Host.Lobby();
        ModConfig.AiNoiseSuppression.Value = false;
        ModConfig.MicGain.Value = 2.5f;
        // 0.8 × 2.5 = 2.0, and tanh(2.0 / 0.9) × 0.9 ≈ 0.879, which lies between 0.85 and 0.9 of
        // full scale.
        Assert.InRange(Host.Push(recorder, Host.Constant(0.8f))[0], 0.85f * 32767, 0.9f * 32767);

        ModConfig.SoftLimiterEnabled.Value = false;
        // Without the limiter, 2.0 is clamped to 32767.
        Assert.Equal(short.MaxValue, Host.Push(recorder, Host.Constant(0.8f))[0]);

        ModConfig.Enabled.Value = false;
        // Bypassed output equals the input sample for sample, but the meter still reads its 0.8
        // peak.
        Assert.Equal(Host.Constant(0.8f), Host.Push(recorder, Host.Constant(0.8f)));
        Assert.Equal(0.8f, Manager.GetPostDspPeakLevel(), 3);
    }

    [Fact]
    public void RnNoiseStream_KeepsCountAndOneFrameLatencyAcrossOddLengths_StrengthZeroIsDry_AiOffOrWrongRateUntouched()
    {
        ModConfig.ApplyBalancedPreset();
        ModConfig.AiStrength.Value = 0f;
        float[] input = Host.Noise(0.3f, 4000);
        float[] audio = (float[])input.Clone();
        using var rnNoise = new RnNoiseStreamProcessor(48000);
        int pos = 0;
        // 7 + 333 + 1000 + 2660 = 4000, the whole input in odd-sized pieces. Strength 0 makes the
        // output the dry input delayed by 480 samples.
        foreach (int length in new[] { 7, 333, 1000, 2660 })
        {
            float[] chunk = audio[pos..(pos + length)];
            rnNoise.ProcessInPlace(chunk, length);
            chunk.CopyTo(audio, pos);
            pos += length;
        }
        Assert.True(audio.Take(480).All(s => s == 0f));
        // Output is checked up to sample 3840, which is eight whole frames.
        for (int i = 480; i < 3840; i++) Assert.Equal(input[i - 480], audio[i], 5);

        using var lowRate = new RnNoiseStreamProcessor(16000);
        float[] untouched = (float[])input.Clone();
        lowRate.ProcessInPlace(untouched, untouched.Length);
        // At 16 kHz the native denoiser never becomes ready, and audio passes unchanged.
        Assert.False(lowRate.IsNativeReady);
        Assert.Equal(input, untouched);

        ModConfig.AiNoiseSuppression.Value = false;
        // With AI off, even a ready 48 kHz processor leaves the buffer alone.
        rnNoise.ProcessInPlace(untouched, untouched.Length);
        Assert.Equal(input, untouched);
    }

    [Fact]
    public void RnNoiseSpeechGate_FadesNonSpeechOutWithoutClicks()
    {
        ModConfig.ApplyBalancedPreset();
        // Strength 0 keeps the dry signal, so only the speech gate changes the hum.
        ModConfig.AiStrength.Value = 0f;
        ModConfig.AiSpeechGateEnabled.Value = true;
        using var rnNoise = new RnNoiseStreamProcessor(48000);
        // A steady hum is no speech.
        float[] audio = Enumerable.Repeat(0.1f, 4800).ToArray();
        rnNoise.ProcessInPlace(audio, audio.Length);

        // Some sample in the second 960-sample block lies strictly between 0 and 0.1, so the gate
        // fades the hum rather than cutting it.
        Assert.Contains(audio.Skip(960).Take(960), s => s > 0f && s < 0.1f);
        // Each step may fall by at most 0.1 / 240 and never rise, so the fade spans at least 240
        // samples, 5 ms at 48 kHz.
        for (int i = 481; i < audio.Length; i++) Assert.InRange(audio[i - 1] - audio[i], -1e-6f, 0.1f / 240);
        Assert.Equal(0f, audio[^1]);
    }

    [Fact]
    public void SecondManager_RemovesItself()
    {
        MicFilterManager first = Manager;
        MicFilterManager second = new GameObject("Another").AddComponent<MicFilterManager>();
        // Unity's == reports a destroyed object as null, so the second manager has removed itself.
        Assert.True(second == null);
        Assert.Same(first, Manager);
    }

    [Fact]
    public void Scan_ReplacesDestroyedRecorderWithOneInTheScene()
    {
        Recorder old = Host.Lobby();
        Recorder other = new GameObject("OtherVoice").AddComponent<Recorder>();
        // With the registered recorder destroyed, the scan must adopt the other recorder and set
        // it up like the first.
        UnityEngine.Object.Destroy(old.gameObject);
        Host.Run(Host.ScanSeconds);

        Assert.Same(other, Manager.ActiveRecorder);
        Assert.Equal(48000, (int)other.SamplingRate);
        Assert.NotNull(other.gameObject.GetComponent<AirportMicProcessorComponent>());
    }

    [Fact]
    public void Calibration_RefusedWithoutRecorderAndWhileOneRuns()
    {
        Host.ClearLobby();
        Manager.TriggerAutoCalibrate();
        Assert.False(Manager.IsCalibrating);

        Recorder recorder = Host.Lobby();
        Manager.TriggerAutoCalibrate();
        Host.Speak(recorder, 0.01f, 1f);
        Manager.TriggerAutoCalibrate(); // would start the two seconds again
        // 1 + 1.02 s passes the end of the first run's 2 s. Had the second trigger restarted the
        // run, calibration would still be going.
        Host.Speak(recorder, 0.01f, 1.02f);
        Assert.False(Manager.IsCalibrating);
    }

    [Fact]
    public void DisabledControl_IgnoresClick()
    {
        Host.ClearLobby();
        Host.ToggleWindow();
        // With no lobby the mic test button is disabled, so the click changes nothing.
        Host.Click("Test My Mic (Hear Yourself Live - auto-off on close)");
        Assert.False(Manager.LoopbackTestEnabled);
    }
}
