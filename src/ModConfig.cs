/*
 * Keeps every plug-in setting in a static BepInEx config entry, which Bind creates from the config
 * file and links to the single OnSettingsChanged event. Callers read and write each entry's Value
 * directly. The preset methods only assign several entries in a row. Bind must run before any
 * field or preset is used, because until then every field is null.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace AirportMicFix
{
    /// <summary>
    /// The plug-in's settings, bound from its BepInEx config file when the plug-in starts. The
    /// window's controls, the presets and the calibration write them; every change is saved to the
    /// file and raises OnSettingsChanged.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Each field is assigned only in Bind, so it is null until Bind has run.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> AiNoiseSuppression;
        public static ConfigEntry<float> AiStrength;
        public static ConfigEntry<bool> AiSpeechGateEnabled;
        public static ConfigEntry<float> AiSpeechGateThreshold;
        public static ConfigEntry<bool> HighPassFilter;
        public static ConfigEntry<bool> NoiseGateEnabled;
        public static ConfigEntry<float> GateThreshold;
        public static ConfigEntry<int> GateHoldTimeMs;
        public static ConfigEntry<float> MicGain;
        public static ConfigEntry<bool> SoftLimiterEnabled;
        public static ConfigEntry<float> LimiterCeiling;
        public static ConfigEntry<bool> EchoCancellation;
        public static ConfigEntry<bool> AutoGainControl;
        public static ConfigEntry<bool> WebRtcNoiseSuppression;
        public static ConfigEntry<bool> VoiceActivityDetection;
        public static ConfigEntry<int> AgcCompressionGain;
        public static ConfigEntry<int> AgcTargetLevel;
        public static ConfigEntry<bool> ShowHudIndicator;
        public static ConfigEntry<KeyCode> ToggleMenuKey;

        /// <summary>
        /// Raised on every change, so the manager reapplies the settings to the recorder and DSP.
        /// </summary>
        public static event Action OnSettingsChanged;

        /// <summary>
        /// Section and key together tie an entry to its saved line in the file. Renaming either one
        /// leaves the old value behind, and the default takes over. The ranges named in the
        /// descriptions are not passed on as limits, so a value read from the file arrives exactly
        /// as written.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = Bind(config, "General", "Enabled", true, "Master switch. Off sends the original mic audio untouched.");
            AiNoiseSuppression = Bind(config, "AI", "AiNoiseSuppression", true, "RNNoise neural noise suppression on the outgoing voice.");
            AiStrength = Bind(config, "AI", "AiStrength", 0.85f, "Mix of denoised and original audio (0 = original, 1 = fully denoised).");
            AiSpeechGateEnabled = Bind(config, "AI", "AiSpeechGateEnabled", false, "Fade the voice out while RNNoise hears no speech.");
            AiSpeechGateThreshold = Bind(config, "AI", "AiSpeechGateThreshold", 0.35f, "Speech probability (0.05 to 0.90) below which the AI speech gate mutes.");
            HighPassFilter = Bind(config, "Filters", "HighPassFilter", true, "85 Hz high-pass filter of the WebRTC DSP.");
            NoiseGateEnabled = Bind(config, "Gate", "NoiseGateEnabled", true, "Photon's noise gate: nothing is sent while the mic is below the threshold.");
            GateThreshold = Bind(config, "Gate", "GateThreshold", 0.02f, "Noise gate threshold, peak level from 0 to 0.25.");
            GateHoldTimeMs = Bind(config, "Gate", "GateHoldTimeMs", 400, "How long (50 to 1200 ms) the gate stays open after the voice drops.");
            MicGain = Bind(config, "Volume", "MicGain", 1.0f, "Gain on the outgoing voice (0.1 to 2.5).");
            SoftLimiterEnabled = Bind(config, "Volume", "SoftLimiterEnabled", true, "Soft limiter that smooths peaks instead of clipping.");
            LimiterCeiling = Bind(config, "Volume", "LimiterCeiling", 0.9f, "Limiter ceiling (0.25 to 1.0).");
            EchoCancellation = Bind(config, "WebRTC", "EchoCancellation", false, "Legacy WebRTC echo cancellation (only for speakers).");
            AutoGainControl = Bind(config, "WebRTC", "AutoGainControl", false, "Legacy WebRTC automatic gain control.");
            WebRtcNoiseSuppression = Bind(config, "WebRTC", "WebRtcNoiseSuppression", false, "Legacy WebRTC noise suppression, on top of RNNoise.");
            VoiceActivityDetection = Bind(config, "WebRTC", "VoiceActivityDetection", false, "Legacy WebRTC voice activity detection.");
            AgcCompressionGain = Bind(config, "WebRTC", "AgcCompressionGain", 9, "WebRTC AGC compression gain in dB.");
            AgcTargetLevel = Bind(config, "WebRTC", "AgcTargetLevel", 3, "WebRTC AGC target level in dBFS below full scale.");
            ShowHudIndicator = Bind(config, "UI", "ShowHudIndicator", true, "Show the mini mic/gate HUD while the window is closed.");
            ToggleMenuKey = Bind(config, "UI", "ToggleMenuKey", KeyCode.F8, "Key that opens and closes the settings window.");
        }

        /// <summary>
        /// Sender and event arguments are dropped, so handlers learn that some setting changed but
        /// not which one.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, description);
            // The ?. lets a change happen while nothing is subscribed without throwing.
            entry.SettingChanged += (sender, args) => OnSettingsChanged?.Invoke();
            return entry;
        }

        /// <summary>Loud constant background: everything at its strongest.</summary>
        public static void ApplyAirportPreset()
        {
            // Each assignment that changes a value raises OnSettingsChanged on its own. One preset
            // can therefore raise it up to nine times, and handlers run while later lines still
            // hold their old values. Gate hold, gain, limiter ceiling and the WebRTC and UI
            // settings keep whatever they held.
            Enabled.Value = true;
            AiNoiseSuppression.Value = true;
            AiStrength.Value = 1.0f;
            AiSpeechGateEnabled.Value = true;
            AiSpeechGateThreshold.Value = 0.5f;
            HighPassFilter.Value = true;
            NoiseGateEnabled.Value = true;
            GateThreshold.Value = 0.05f;
            SoftLimiterEnabled.Value = true;
        }

        /// <summary>The defaults for the audio settings.</summary>
        public static void ApplyBalancedPreset()
        {
            // Setting Enabled to true undoes the Bypass preset; Reset would give the same result,
            // since its default is true. The WebRTC switches, AGC levels and UI settings are not
            // reset.
            Enabled.Value = true;
            Reset(AiNoiseSuppression);
            Reset(AiStrength);
            Reset(AiSpeechGateEnabled);
            Reset(AiSpeechGateThreshold);
            Reset(HighPassFilter);
            Reset(NoiseGateEnabled);
            Reset(GateThreshold);
            Reset(GateHoldTimeMs);
            Reset(MicGain);
            Reset(SoftLimiterEnabled);
            Reset(LimiterCeiling);
        }

        /// <summary>A quiet room: mild suppression that keeps the voice natural.</summary>
        public static void ApplyLightPreset()
        {
            // Only six settings are written, and high-pass, gate hold, gain and limiter keep their
            // current values. So what Light produces depends on the presets or edits that came
            // before it.
            Enabled.Value = true;
            AiNoiseSuppression.Value = true;
            AiStrength.Value = 0.5f;
            AiSpeechGateEnabled.Value = false;
            NoiseGateEnabled.Value = true;
            GateThreshold.Value = 0.008f;
        }

        /// <summary>The original mic audio, untouched.</summary>
        public static void ApplyBypassPreset()
        {
            // Only the master switch changes, so all other settings survive. Turning Enabled back
            // on returns to the same processing as before.
            Enabled.Value = false;
        }

        /// <summary>
        /// DefaultValue is held as object, so it is cast back to T. The assignment goes through
        /// Value, so it behaves like any other change, and it does nothing when the entry already
        /// holds its default.
        /// </summary>
        private static void Reset<T>(ConfigEntry<T> entry)
        {
            entry.Value = (T)entry.DefaultValue;
        }
    }
}
