/*
 * Keeps track of the single local Photon Voice recorder and keeps it configured for the mic
 * filter. A recorder arrives through RegisterRecorder, either from the patches or from a scan that
 * Update runs every half second. Registering forces 48 kHz, adds the processor component and a
 * WebRtcAudioDsp to the recorder's GameObject, applies the settings, and restarts recording if the
 * pipeline changed. Settings are pushed through a config-change event and also re-enforced every
 * frame for the gate. While a calibration runs, IsCalibrating suspends gate writes and status
 * updates until the recorder's callback returns.
 */
using System;
using System.Collections.Generic;
using Photon.Voice.Unity;
using UnityEngine;

namespace AirportMicFix
{
    /// <summary>
    /// Singleton helper managing active recorders, calibrations, and status.
    /// Automatically registers active recorders discovered through Harmony patches or scanned in scene.
    /// </summary>
    public sealed class MicFilterManager : MonoBehaviour
    {
        public static MicFilterManager Instance { get; private set; }

        public Recorder ActiveRecorder { get; private set; }
        public WebRtcAudioDsp ActiveDsp { get; private set; }
        public AirportMicProcessorComponent ActiveProcessor { get; private set; }

        public string StatusMessage { get; private set; } = "Waiting for voice lobby...";
        public bool IsCalibrating { get; private set; }
        public bool LoopbackTestEnabled { get; private set; }

        /// <summary>
        /// Recorder instance IDs that have been set up at least once; entries are never removed.
        /// </summary>
        private readonly HashSet<int> _initializedRecorders = new HashSet<int>();
        /// <summary>
        /// Starts at 0, so the first Update scans immediately.
        /// </summary>
        private float _nextScanTime = 0f;

        private void Awake()
        {
            // A second manager removes only its own component, not the GameObject, and keeps the
            // existing Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;

            // Subscribed here and removed in OnDestroy, so a destroyed manager no longer receives
            // settings changes.
            ModConfig.OnSettingsChanged += ApplySettingsToActiveRecorder;

            // Pre-load native RNNoise DLL so it's ready when processors attach
            RnNoiseNative.EnsureLoaded();
        }

        private void OnDestroy()
        {
            ModConfig.OnSettingsChanged -= ApplySettingsToActiveRecorder;
            // Cleared only when this object is the registered singleton, so destroying a rejected
            // duplicate leaves the real one in place.
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // 1. Periodic scan (every 0.5s) to find and register the active recorder if Harmony missed it
            if (Time.unscaledTime >= _nextScanTime)
            {
                // Unscaled time keeps the scan running when the game's time scale is zero.
                _nextScanTime = Time.unscaledTime + 0.5f;
                EnsureActiveRecorder();
            }

            // 2. Poll and enforce active recorder settings to guarantee UI changes are applied properly
            if (ActiveRecorder != null && !IsCalibrating)
            {
                // The gate is on only when both the mod and the gate setting are enabled.
                bool gateActive = ModConfig.Enabled.Value && ModConfig.NoiseGateEnabled.Value;
                if (ActiveRecorder.VoiceDetection != gateActive)
                    ActiveRecorder.VoiceDetection = gateActive;

                if (gateActive)
                {
                    float targetThr = ModConfig.GateThreshold.Value;
                    // A tolerance of 0.0005 means float noise does not cause a write to the
                    // recorder every frame.
                    if (Mathf.Abs(ActiveRecorder.VoiceDetectionThreshold - targetThr) > 0.0005f)
                        ActiveRecorder.VoiceDetectionThreshold = targetThr;

                    int targetDelay = ModConfig.GateHoldTimeMs.Value;
                    if (ActiveRecorder.VoiceDetectionDelayMs != targetDelay)
                        ActiveRecorder.VoiceDetectionDelayMs = targetDelay;
                }
            }
        }

        /// <summary>
        /// Registers a newly initialized or started recorder, attaching the mic processor and WebRtcAudioDsp component.
        /// </summary>
        public void RegisterRecorder(Recorder recorder)
        {
            if (recorder == null) return;

            // A destroyed recorder never calls back, so a calibration running on it ends here.
            if (ActiveRecorder == null) IsCalibrating = false;

            // A recorder counts as new if it differs from the current one, was never set up, or
            // lost its processor or DSP. Otherwise only settings are reapplied.
            bool isNewRecorder = ActiveRecorder != recorder || !_initializedRecorders.Contains(recorder.GetInstanceID()) ||
                                 ActiveProcessor == null || ActiveDsp == null;
            // ActiveRecorder is replaced even on the early-return path, so a repeat call for the
            // same recorder only reapplies settings.
            ActiveRecorder = recorder;

            if (!isNewRecorder)
            {
                ApplySettingsToActiveRecorder();
                return;
            }

            _initializedRecorders.Add(recorder.GetInstanceID());

            bool sampleRateWasChanged = false;
            // Set Photon Voice recorder sampling rate to 48kHz for native RNNoise AI processing!
            if (recorder.SamplingRate != POpusCodec.Enums.SamplingRate.Sampling48000)
            {
                // Changing the rate marks the pipeline as changed, which leads to a restart below
                // while recording is on.
                recorder.SamplingRate = POpusCodec.Enums.SamplingRate.Sampling48000;
                sampleRateWasChanged = true;
                Plugin.Log.LogInfo("Set Photon Voice Recorder SamplingRate to 48000 Hz for native RNNoise AI.");
            }

            // Ensure processor is attached
            bool processorWasAdded = false;
            // Existing components are reused, so registering the same GameObject again never adds
            // duplicates.
            AirportMicProcessorComponent proc = recorder.gameObject.GetComponent<AirportMicProcessorComponent>();
            if (proc == null)
            {
                proc = recorder.gameObject.AddComponent<AirportMicProcessorComponent>();
                processorWasAdded = true;
            }
            ActiveProcessor = proc;

            // Ensure DSP is attached
            bool dspWasAdded = false;
            WebRtcAudioDsp dsp = recorder.gameObject.GetComponent<WebRtcAudioDsp>();
            if (dsp == null)
            {
                dsp = recorder.gameObject.AddComponent<WebRtcAudioDsp>();
                dspWasAdded = true;
            }
            ActiveDsp = dsp;

            ApplySettingsToActiveRecorder();

            // If we modified pipeline/sample rate while the recorder is recording, we must restart it so Photon can load new 48k setup
            if ((processorWasAdded || dspWasAdded || sampleRateWasChanged) && recorder.RecordingEnabled)
            {
                // A failed restart is only logged; the periodic scan later restarts the recorder
                // if recording is on and the processor is still not attached.
                try
                {
                    recorder.RestartRecording();
                    Plugin.Log.LogInfo("Restarted Photon Voice Recorder to activate RNNoise AI audio pipeline.");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not restart Recorder immediately: " + ex.Message);
                }
            }

            UpdateStatusMessage();
        }

        /// <summary>
        /// Fallback scanner for recorders the Harmony patches did not register.
        /// If our ActiveRecorder becomes null or has missing processor, look it up.
        /// </summary>
        private void EnsureActiveRecorder()
        {
            // Unity's overloaded null check treats a destroyed recorder or GameObject as null,
            // which sends control to the rescan below.
            if (ActiveRecorder != null && ActiveRecorder.gameObject != null)
            {
                if (ActiveProcessor == null || ActiveDsp == null)
                {
                    // A missing processor or DSP makes RegisterRecorder treat the recorder as new
                    // and rebuild the components.
                    RegisterRecorder(ActiveRecorder);
                }
                else if (ActiveRecorder.RecordingEnabled && !ActiveProcessor.IsProcessorAttached)
                {
                    // Recording is on but no processor has been created for a voice, so recording
                    // is restarted; errors are ignored and the check repeats on the next scan.
                    try
                    {
                        ActiveRecorder.RestartRecording();
                    }
                    catch { }
                }
                UpdateStatusMessage();
                return;
            }

            // ActiveRecorder is null or destroyed. Find scene recorder.
            ActiveRecorder = null;
            // All three references are cleared together, so ActiveProcessor and ActiveDsp never
            // point at a different recorder's objects.
            ActiveDsp = null;
            ActiveProcessor = null;

            // Look up active Recorders using FindObjectsByType
            Recorder[] recorders = UnityEngine.Object.FindObjectsByType<Recorder>(FindObjectsSortMode.None);
            if (recorders != null && recorders.Length > 0)
            {
                for (int i = 0; i < recorders.Length; i++)
                {
                    Recorder rec = recorders[i];
                    // The first active, enabled recorder found is taken; with
                    // FindObjectsSortMode.None, which one that is among several is not defined.
                    if (rec != null && rec.isActiveAndEnabled)
                    {
                        RegisterRecorder(rec);
                        return;
                    }
                }
            }

            // This is reached only when no usable recorder exists.
            StatusMessage = "Waiting for voice lobby...";
        }

        /// <summary>
        /// Applies current UI settings to active Recorder and WebRtcAudioDsp components.
        /// </summary>
        public void ApplySettingsToActiveRecorder()
        {
            // Without a recorder nothing is applied and the status message is left unchanged.
            if (ActiveRecorder == null) return;

            bool enabled = ModConfig.Enabled.Value;

            // 1. Configure DSP
            if (ActiveDsp != null)
            {
                try
                {
                    // The DSP is bypassed unless the mod is enabled and at least one of its four
                    // main features is on.
                    bool dspActive = enabled && (ModConfig.WebRtcNoiseSuppression.Value || 
                                                 ModConfig.VoiceActivityDetection.Value || 
                                                 ModConfig.AutoGainControl.Value || 
                                                 ModConfig.EchoCancellation.Value);

                    ActiveDsp.Bypass = !dspActive;
                    ActiveDsp.NoiseSuppression = enabled && ModConfig.WebRtcNoiseSuppression.Value;
                    // The high-pass filter depends on dspActive, so enabling it alone, with the
                    // other four features off, does not turn it on.
                    ActiveDsp.HighPass = dspActive && ModConfig.HighPassFilter.Value;
                    ActiveDsp.VAD = enabled && ModConfig.VoiceActivityDetection.Value;
                    ActiveDsp.AGC = enabled && ModConfig.AutoGainControl.Value;
                    // The AGC levels are written even while AGC is off, so they are already in
                    // place when it is enabled.
                    ActiveDsp.AgcCompressionGain = ModConfig.AgcCompressionGain.Value;
                    ActiveDsp.AgcTargetLevel = ModConfig.AgcTargetLevel.Value;
                    ActiveDsp.AEC = enabled && ModConfig.EchoCancellation.Value;
                    ActiveDsp.AecHighPass = enabled && ModConfig.EchoCancellation.Value;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Error applying WebRtcAudioDsp settings: " + ex.Message);
                }
            }

            // 2. Configure Recorder VAD / Gate
            if (!IsCalibrating)
            {
                // The gate is not written during calibration, which leaves the recorder's voice
                // detection to its calibration routine.
                bool gateActive = enabled && ModConfig.NoiseGateEnabled.Value;
                ActiveRecorder.VoiceDetection = gateActive;
                ActiveRecorder.VoiceDetectionThreshold = ModConfig.GateThreshold.Value;
                ActiveRecorder.VoiceDetectionDelayMs = ModConfig.GateHoldTimeMs.Value;
            }

            UpdateStatusMessage();
        }

        private void UpdateStatusMessage()
        {
            // An early return during calibration keeps the calibration or result message visible.
            if (IsCalibrating) return;
            if (ActiveRecorder == null)
            {
                StatusMessage = "Waiting for voice lobby...";
                return;
            }

            if (!ModConfig.Enabled.Value)
            {
                StatusMessage = "Bypassed (Original Mic Audio)";
                return;
            }

            if (ModConfig.AiNoiseSuppression.Value)
            {
                // The sample rate is shown with integer division, so 48000 is displayed as 48 kHz.
                if (ActiveProcessor != null && ActiveProcessor.IsAiActive)
                    StatusMessage = $"RNNoise AI ACTIVE ({ActiveProcessor.ActiveSampleRate / 1000} kHz) + Noise Gate";
                else
                {
                    StatusMessage = RnNoiseNative.IsAvailable ? "RNNoise ready — waiting for voice stream..." : $"RNNoise DLL error: {RnNoiseNative.LoadError}";
                }
            }
            else
            {
                StatusMessage = "AI off — Noise Gate + High-Pass active";
            }
        }

        /// <summary>
        /// Calibrate Noise Gate Threshold dynamically to the average environment noise floor.
        /// Stay quiet for 2 seconds during calibration.
        /// </summary>
        public void TriggerAutoCalibrate(int durationMs = 2000)
        {
            // Does nothing without a recorder or while a calibration is already running.
            if (ActiveRecorder == null || IsCalibrating) return;

            IsCalibrating = true;
            StatusMessage = "Calibrating... Stay quiet for 2 seconds!";
            Plugin.Log.LogInfo("Starting 2-second noise floor calibration...");

            try
            {
                // The callback clears IsCalibrating itself; if the call throws, the catch block
                // clears it instead.
                ActiveRecorder.VoiceDetectorCalibrate(durationMs, (float calibratedThreshold) =>
                {
                    IsCalibrating = false;

                    // Add a slightly higher safety margin (+0.004) and cap to reasonable bounds
                    float adjustedThreshold = Mathf.Clamp(calibratedThreshold * 1.15f + 0.004f, 0.005f, 0.25f);

                    // The threshold is raised by 15% plus 0.004 and clamped to 0.005–0.25. For
                    // example, raw 0.01 gives 0.0155, raw 0 gives 0.005, and raw 0.3 gives 0.349,
                    // clamped to 0.25. The mod and the gate are switched on so the new threshold
                    // takes effect.
                    ModConfig.Enabled.Value = true;
                    ModConfig.NoiseGateEnabled.Value = true;
                    ModConfig.GateThreshold.Value = adjustedThreshold;

                    StatusMessage = $"Calibrated! Gate threshold set to {adjustedThreshold:F3}";
                    Plugin.Log.LogInfo($"Noise gate calibrated: raw={calibratedThreshold:F4}, applied={adjustedThreshold:F4}");
                });
            }
            catch (Exception ex)
            {
                // Only an exception from starting the calibration arrives here, and it leaves no
                // calibration running.
                IsCalibrating = false;
                StatusMessage = "Calibration failed: " + ex.Message;
                Plugin.Log.LogError($"Calibration failed: {ex}");
            }
        }

        public void SetLoopbackTest(bool enabled)
        {
            // The flag is stored even without a recorder, but only the current recorder's echo
            // mode is changed here.
            LoopbackTestEnabled = enabled;
            if (ActiveRecorder != null)
            {
                ActiveRecorder.DebugEchoMode = enabled;
            }
        }

        public float GetRawPeakLevel()
        {
            if (ActiveRecorder?.LevelMeter != null)
            {
                // The recorder's level meter gives the input peak, clamped to 0–1 for display.
                return Mathf.Clamp01(ActiveRecorder.LevelMeter.CurrentPeakAmp);
            }
            return 0f;
        }

        public float GetPostDspPeakLevel()
        {
            if (ActiveProcessor != null)
            {
                // The peak measured after the processor, clamped to 0–1; it is 0 until a processor
                // has run.
                return Mathf.Clamp01(ActiveProcessor.LastProcessedPeak);
            }
            return 0f;
        }

        public float GetAiVadProbability()
        {
            if (ActiveProcessor != null)
            {
                return Mathf.Clamp01(ActiveProcessor.LastVadProbability);
            }
            return 0f;
        }

        public bool IsCurrentlyTransmitting()
        {
            // False whenever there is no active recorder.
            return ActiveRecorder != null && ActiveRecorder.IsCurrentlyTransmitting;
        }
    }
}
