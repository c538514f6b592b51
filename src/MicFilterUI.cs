/*
 * Draws an in-game IMGUI panel and an optional small HUD for the microphone filter, and reads and
 * writes the shared ModConfig entries and the MicFilterManager singleton. Update runs every frame:
 * it handles the toggle and Escape keys and eases the displayed mic level and speech probability
 * toward the manager's current values. OnGUI draws only the HUD while the panel is closed, or the
 * draggable window while it is open. The window's controls write their changes straight back into
 * ModConfig or call the manager. Opening the panel saves the cursor state and closing it restores
 * that state, and the bar and background textures are created on the first GUI pass and destroyed
 * with the component.
 */
using UnityEngine;

namespace AirportMicFix
{
    public sealed partial class MicFilterUI : MonoBehaviour
    {
        /// <summary>
        /// Holds the window's position and size. GUI.Window returns the moved rectangle each pass
        /// and it is stored back here, so a drag persists between frames.
        /// </summary>
        private Rect _windowRect = new Rect(40, 40, 440, 660);
        private bool _isOpen;
        private Vector2 _scrollPos;
        /// <summary>
        /// Both smoothed values are written only in Update and read by the bar-drawing code. The
        /// bars therefore move at a steady rate however often OnGUI runs.
        /// </summary>
        private float _smoothedLevel;
        private float _smoothedVad;
        private bool _showAdvancedWebRtc;

        /// <summary>
        /// Cursor state captured by OpenMenu and put back by CloseMenu. Until the menu is first
        /// opened these hold the field defaults, which are CursorLockMode.None and hidden.
        /// </summary>
        private CursorLockMode _prevLockMode;
        private bool _prevCursorVisible;

        private Texture2D _bgTex;
        private Texture2D _barBgTex;
        private Texture2D _barGreenTex;
        private Texture2D _barYellowTex;
        private Texture2D _barRedTex;
        private Texture2D _barBlueTex;
        private Texture2D _thresholdTex;

        private GUIStyle _headerStyle;
        private GUIStyle _sectionStyle;
        private GUIStyle _statusStyle;
        private GUIStyle _smallLabelStyle;
        /// <summary>
        /// Guards InitStyles so the textures and styles are built once rather than on every GUI
        /// pass.
        /// </summary>
        private bool _stylesInit;

        private void Update()
        {
            if (Input.GetKeyDown(ModConfig.ToggleMenuKey.Value))
            {
                ToggleMenu();
            }

            if (_isOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseMenu();
            }

            MicFilterManager mgr = MicFilterManager.Instance;
            // The meter follows whichever of the raw and post-DSP peaks is louder, and falls to
            // zero when no manager exists.
            float rawTarget = mgr != null ? Mathf.Max(mgr.GetRawPeakLevel(), mgr.GetPostDspPeakLevel()) : 0f;
            // Attack is fast and release is slow. At 60 fps (dt ≈ 0.0167) a rise covers about 42%
            // of the gap per frame and a fall about 13%. Mathf.Lerp clamps t to 1, so below about
            // 25 fps a rise jumps straight to the target.
            float smoothingSpeed = rawTarget > _smoothedLevel ? 25f : 8f;
            _smoothedLevel = Mathf.Lerp(_smoothedLevel, rawTarget, Time.unscaledDeltaTime * smoothingSpeed);

            float vadTarget = mgr != null ? mgr.GetAiVadProbability() : 0f;
            // The speech probability uses one rate in both directions, covering about 25% of the
            // gap per frame at 60 fps.
            _smoothedVad = Mathf.Lerp(_smoothedVad, vadTarget, Time.unscaledDeltaTime * 15f);
        }

        private void ToggleMenu()
        {
            if (_isOpen)
            {
                CloseMenu();
            }
            else
            {
                OpenMenu();
            }
        }

        private void OpenMenu()
        {
            _isOpen = true;
            // The state must be saved before it is changed, or CloseMenu would restore the
            // unlocked, visible cursor.
            _prevLockMode = Cursor.lockState;
            _prevCursorVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void CloseMenu()
        {
            _isOpen = false;
            // Closing the panel also stops the mic loopback test, which matches the toggle label's
            // "auto-off on close".
            if (MicFilterManager.Instance != null && MicFilterManager.Instance.LoopbackTestEnabled)
            {
                MicFilterManager.Instance.SetLoopbackTest(false);
            }
            Cursor.lockState = _prevLockMode;
            Cursor.visible = _prevCursorVisible;
        }

        private void OnDestroy()
        {
            DestroyTex(ref _bgTex);
            DestroyTex(ref _barBgTex);
            DestroyTex(ref _barGreenTex);
            DestroyTex(ref _barYellowTex);
            DestroyTex(ref _barRedTex);
            DestroyTex(ref _barBlueTex);
            DestroyTex(ref _thresholdTex);
        }

        private void InitStyles()
        {
            // GUI.skin can only be read inside OnGUI, so this runs from OnGUI rather than from
            // Awake or Start.
            if (_stylesInit) return;

            // Each colour is a 1x1 texture that GUI.DrawTexture stretches to fill any rectangle.
            _bgTex = MakeTex(new Color(0.10f, 0.11f, 0.14f, 0.96f));
            _barBgTex = MakeTex(new Color(0.18f, 0.19f, 0.24f, 1f));
            _barGreenTex = MakeTex(new Color(0.22f, 0.82f, 0.45f, 1f));
            _barYellowTex = MakeTex(new Color(0.95f, 0.76f, 0.20f, 1f));
            _barRedTex = MakeTex(new Color(0.92f, 0.28f, 0.28f, 1f));
            _barBlueTex = MakeTex(new Color(0.28f, 0.68f, 1.0f, 1f));
            _thresholdTex = MakeTex(new Color(1f, 0.35f, 0.15f, 1f));

            // Each style copies the current skin's label style, then overrides the font size,
            // weight or text colour.
            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.95f, 0.96f, 0.98f) }
            };

            _sectionStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.45f, 0.82f, 1f) }
            };

            _statusStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                wordWrap = true,
                normal = { textColor = new Color(0.82f, 0.88f, 0.94f) }
            };

            _smallLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                normal = { textColor = new Color(0.75f, 0.78f, 0.84f) }
            };

            _stylesInit = true;
        }

        private static Texture2D MakeTex(Color color)
        {
            // Mipmaps are off because a single pixel has nothing to reduce. Apply uploads the
            // pixel set by SetPixel so that drawing shows it.
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Frees a texture that MakeTex made and clears the field. The textures are made on the
        /// first GUI pass, so a window that never drew has none to free.
        /// </summary>
        private static void DestroyTex(ref Texture2D tex)
        {
            if (tex == null) return;
            Destroy(tex);
            tex = null;
        }

        private void OnGUI()
        {
            // Runs before the open check because DrawMiniHud also needs _bgTex and the small label
            // style.
            InitStyles();

            if (!_isOpen)
            {
                if (ModConfig.ShowHudIndicator.Value)
                {
                    DrawMiniHud();
                }
                return;
            }

            // The cursor is unlocked again on every pass while the window is open, so it stays
            // usable even if something else locks it in between.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            Color oldBg = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.14f, 0.16f, 0.20f, 0.98f);
            // The fixed ID lets IMGUI recognise this window from frame to frame. The title shows
            // the plugin version and the key bound to toggle the menu.
            _windowRect = GUI.Window(948213, _windowRect, DrawWindow, $"AirportMicFix v{Plugin.PluginVersion} (RNNoise AI)  [{ModConfig.ToggleMenuKey.Value}]");
            GUI.backgroundColor = oldBg;
        }

        private void DrawMiniHud()
        {
            MicFilterManager mgr = MicFilterManager.Instance;
            // With no manager or no active recorder, nothing is drawn, not even the background
            // box.
            if (mgr == null || mgr.ActiveRecorder == null) return;

            // This places a 185x30 box 16 px from the left edge and 16 px above the bottom of the
            // screen.
            Rect hudRect = new Rect(16, Screen.height - 46, 185f, 30f);
            GUI.DrawTexture(hudRect, _bgTex);

            bool txActive = mgr.IsCurrentlyTransmitting();
            Color statusDotColor = txActive ? new Color(0.22f, 0.82f, 0.45f) : new Color(0.55f, 0.58f, 0.65f);
            
            Color oldCol = GUI.color;
            GUI.color = statusDotColor;
            GUI.Label(new Rect(hudRect.x + 8, hudRect.y + 5, 76, 20), txActive ? "AI MIC LIVE" : "GATED", _smallLabelStyle);
            GUI.color = oldCol;

            Rect barRect = new Rect(hudRect.x + 86f, hudRect.y + 9f, 88f, 12f);
            // The HUD shows the gate line whenever the gate setting is on. The larger meter also
            // requires the master switch, so the two can differ. Passing -1 hides the marker.
            float gateMark = ModConfig.NoiseGateEnabled.Value ? ModConfig.GateThreshold.Value : -1f;
            DrawLevelBar(barRect, _smoothedLevel, gateMark, 0.35f);
        }

        private void DrawWindow(int id)
        {
            MicFilterManager mgr = MicFilterManager.Instance;

            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            
            // Every control follows the same pattern: it shows the current config value and writes
            // it back only when the user changes it.
            bool newEnabled = GUILayout.Toggle(ModConfig.Enabled.Value, " Mod Enabled (Master Switch)");
            if (newEnabled != ModConfig.Enabled.Value)
            {
                ModConfig.Enabled.Value = newEnabled;
            }

            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(60f)))
            {
                CloseMenu();
            }
            GUILayout.EndHorizontal();

            // Until the manager exists, a placeholder status is shown and the controls below fall
            // back to their disabled or default states.
            GUILayout.Label(mgr != null ? $"Status: {mgr.StatusMessage}" : "Status: Initializing...", _statusStyle);
            GUILayout.Space(6f);

            DrawMeterSection(mgr);
            GUILayout.Space(8f);

            // The settings scroll inside the remaining height, while the header, status and meters
            // stay fixed above them.
            _scrollPos = GUILayout.BeginScrollView(_scrollPos, GUILayout.ExpandHeight(true));

            GUILayout.Label("Quick Presets", _sectionStyle);
            GUILayout.BeginHorizontal();
            // Each preset is applied inside ModConfig. The controls below read the config again on
            // the next pass, so they show the preset's values right away.
            if (GUILayout.Button("Airport / Jet")) ModConfig.ApplyAirportPreset();
            if (GUILayout.Button("Balanced")) ModConfig.ApplyBalancedPreset();
            if (GUILayout.Button("Light")) ModConfig.ApplyLightPreset();
            if (GUILayout.Button("Bypass")) ModConfig.ApplyBypassPreset();
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);

            GUILayout.Label("AI Noise Suppression (RNNoise Neural Network)", _sectionStyle);
            bool newAiNs = GUILayout.Toggle(ModConfig.AiNoiseSuppression.Value, " Enable AI Noise Suppression (kills airport WHILE talking!)");
            if (newAiNs != ModConfig.AiNoiseSuppression.Value) ModConfig.AiNoiseSuppression.Value = newAiNs;

            if (ModConfig.AiNoiseSuppression.Value)
            {
                GUILayout.Label($"AI Suppression Strength: {Mathf.RoundToInt(ModConfig.AiStrength.Value * 100f)}%", _smallLabelStyle);
                float newStr = GUILayout.HorizontalSlider(ModConfig.AiStrength.Value, 0f, 1f);
                // A slider value is written only when it differs from the stored value by more
                // than 0.01. As a result, a drag must move past that step before anything changes.
                // For example, going from 50% to 50.5% writes nothing.
                if (Mathf.Abs(newStr - ModConfig.AiStrength.Value) > 0.01f) ModConfig.AiStrength.Value = newStr;

                bool newSpeechGate = GUILayout.Toggle(ModConfig.AiSpeechGateEnabled.Value, " AI Speech Gate (smoothly mutes non-speech noise)");
                if (newSpeechGate != ModConfig.AiSpeechGateEnabled.Value) ModConfig.AiSpeechGateEnabled.Value = newSpeechGate;

                if (ModConfig.AiSpeechGateEnabled.Value)
                {
                    GUILayout.Label($"AI Speech Confidence Threshold: {Mathf.RoundToInt(ModConfig.AiSpeechGateThreshold.Value * 100f)}% (orange line on AI bar)", _smallLabelStyle);
                    // The range 0.05 to 0.90 matches what the orange marker on the 0-to-1 AI bar
                    // can show.
                    float newVadThr = GUILayout.HorizontalSlider(ModConfig.AiSpeechGateThreshold.Value, 0.05f, 0.90f);
                    if (Mathf.Abs(newVadThr - ModConfig.AiSpeechGateThreshold.Value) > 0.01f) ModConfig.AiSpeechGateThreshold.Value = newVadThr;
                }
            }

            bool newHp = GUILayout.Toggle(ModConfig.HighPassFilter.Value, " 85 Hz High-Pass Filter (cuts low rumble / wind / breathing)");
            if (newHp != ModConfig.HighPassFilter.Value) ModConfig.HighPassFilter.Value = newHp;

            GUILayout.Space(10f);

            GUILayout.Label("Noise Gate (Blocks Idle Noise)", _sectionStyle);
            bool newGate = GUILayout.Toggle(ModConfig.NoiseGateEnabled.Value, " Enable Photon Noise Gate");
            if (newGate != ModConfig.NoiseGateEnabled.Value) ModConfig.NoiseGateEnabled.Value = newGate;

            GUILayout.Label($"Gate Threshold: {ModConfig.GateThreshold.Value:F3}  (orange line on mic meter)", _smallLabelStyle);
            // The slider tops out at 0.25, and the meter scale is 0.35. The highest gate line
            // therefore sits at about 71% of the bar width.
            float newThreshold = GUILayout.HorizontalSlider(ModConfig.GateThreshold.Value, 0.000f, 0.250f);
            if (Mathf.Abs(newThreshold - ModConfig.GateThreshold.Value) > 0.0005f) ModConfig.GateThreshold.Value = newThreshold;

            GUILayout.Label($"Gate Hold Time: {ModConfig.GateHoldTimeMs.Value} ms  (prevents cutting off words)", _smallLabelStyle);
            // The int setting is passed to the float slider and rounded back, so the hold time
            // moves in whole milliseconds from 50 to 1200.
            int newHold = Mathf.RoundToInt(GUILayout.HorizontalSlider(ModConfig.GateHoldTimeMs.Value, 50, 1200));
            if (newHold != ModConfig.GateHoldTimeMs.Value) ModConfig.GateHoldTimeMs.Value = newHold;

            GUILayout.Space(4f);
            // The calibrate button is disabled while there is no recorder or while a calibration
            // is running, so it cannot be started twice. Its label switches to show the
            // calibration in progress.
            GUI.enabled = mgr != null && mgr.ActiveRecorder != null && !mgr.IsCalibrating;
            if (GUILayout.Button(mgr != null && mgr.IsCalibrating ? "Calibrating... Stay Quiet (2s)" : "Auto-Calibrate Noise Floor (Stay Quiet 2s)"))
            {
                mgr?.TriggerAutoCalibrate(2000);
            }
            // GUI.enabled is global IMGUI state. Resetting it here keeps every control after the
            // button clickable.
            GUI.enabled = true;

            GUILayout.Space(10f);

            GUILayout.Label("Volume & Anti-Earrape Limiter", _sectionStyle);
            GUILayout.Label($"Mic Gain: {ModConfig.MicGain.Value:F2}x", _smallLabelStyle);
            float newGain = GUILayout.HorizontalSlider(ModConfig.MicGain.Value, 0.1f, 2.5f);
            if (Mathf.Abs(newGain - ModConfig.MicGain.Value) > 0.01f) ModConfig.MicGain.Value = newGain;

            bool newLimiter = GUILayout.Toggle(ModConfig.SoftLimiterEnabled.Value, " Anti-Earrape Soft Limiter (smooths screaming peaks)");
            if (newLimiter != ModConfig.SoftLimiterEnabled.Value) ModConfig.SoftLimiterEnabled.Value = newLimiter;

            if (ModConfig.SoftLimiterEnabled.Value)
            {
                GUILayout.Label($"Limiter Max Ceiling: {Mathf.RoundToInt(ModConfig.LimiterCeiling.Value * 100f)}%", _smallLabelStyle);
                float newCeiling = GUILayout.HorizontalSlider(ModConfig.LimiterCeiling.Value, 0.25f, 1.0f);
                if (Mathf.Abs(newCeiling - ModConfig.LimiterCeiling.Value) > 0.01f) ModConfig.LimiterCeiling.Value = newCeiling;
            }

            GUILayout.Space(10f);

            // This expander state lives only in this component and is not saved to the config.
            if (GUILayout.Button(_showAdvancedWebRtc ? "▼ Advanced / Legacy WebRTC DSP (Optional)" : "► Advanced / Legacy WebRTC DSP (Optional)"))
            {
                _showAdvancedWebRtc = !_showAdvancedWebRtc;
            }

            if (_showAdvancedWebRtc)
            {
                bool newAec = GUILayout.Toggle(ModConfig.EchoCancellation.Value, " Echo Cancellation (AEC - only for speakers)");
                if (newAec != ModConfig.EchoCancellation.Value) ModConfig.EchoCancellation.Value = newAec;

                bool newAgc = GUILayout.Toggle(ModConfig.AutoGainControl.Value, " Auto Gain Control (AGC - warning: can boost noise)");
                if (newAgc != ModConfig.AutoGainControl.Value) ModConfig.AutoGainControl.Value = newAgc;

                bool newWebRtcNs = GUILayout.Toggle(ModConfig.WebRtcNoiseSuppression.Value, " Stack Legacy WebRTC Noise Suppression");
                if (newWebRtcNs != ModConfig.WebRtcNoiseSuppression.Value) ModConfig.WebRtcNoiseSuppression.Value = newWebRtcNs;
            }

            GUILayout.Space(10f);

            GUILayout.Label("Testing & HUD", _sectionStyle);
            // The loopback toggle is greyed out until a recorder is active. The null check on the
            // next line still guards the call.
            GUI.enabled = mgr != null && mgr.ActiveRecorder != null;
            // The toggle is driven from the manager's live state rather than from config, so
            // turning it off in CloseMenu also shows here.
            bool newLoop = GUILayout.Toggle(mgr != null && mgr.LoopbackTestEnabled, " Test My Mic (Hear Yourself Live - auto-off on close)");
            if (mgr != null && newLoop != mgr.LoopbackTestEnabled)
            {
                mgr.SetLoopbackTest(newLoop);
            }
            GUI.enabled = true;

            bool newHud = GUILayout.Toggle(ModConfig.ShowHudIndicator.Value, " Show mini Mic/Gate HUD in bottom-left");
            if (newHud != ModConfig.ShowHudIndicator.Value) ModConfig.ShowHudIndicator.Value = newHud;

            GUILayout.EndScrollView();

            // The top 24 px across the whole window width act as a drag handle. The call comes
            // last so that the controls above get mouse events first.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        private void DrawMeterSection(MicFilterManager mgr)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Live Mic Level", _headerStyle);
            GUILayout.FlexibleSpace();

            string statusText;
            Color statusColor;
            // The status checks run in priority order: no recorder, then calibrating, then
            // transmitting, and otherwise gated.
            if (mgr == null || mgr.ActiveRecorder == null)
            {
                statusText = "NO LOBBY";
                statusColor = new Color(0.65f, 0.65f, 0.70f);
            }
            else if (mgr.IsCalibrating)
            {
                statusText = "CALIBRATING...";
                statusColor = new Color(0.95f, 0.78f, 0.20f);
            }
            else if (mgr.IsCurrentlyTransmitting())
            {
                statusText = "TRANSMITTING";
                statusColor = new Color(0.25f, 0.88f, 0.45f);
            }
            else
            {
                statusText = "GATED (MUTED)";
                statusColor = new Color(0.60f, 0.65f, 0.72f);
            }

            Color oldCol = GUI.color;
            GUI.color = statusColor;
            GUILayout.Label(statusText, _headerStyle);
            GUI.color = oldCol;
            GUILayout.EndHorizontal();

            // Reserves an 18 px tall row that stretches to the layout's width, giving the meter a
            // fixed rectangle to draw into.
            Rect barRect = GUILayoutUtility.GetRect(10f, 18f, GUILayout.ExpandWidth(true));
            // The gate line is shown only when both the master switch and the gate are on.
            float mainGateMark = ModConfig.Enabled.Value && ModConfig.NoiseGateEnabled.Value ? ModConfig.GateThreshold.Value : -1f;
            DrawLevelBar(barRect, _smoothedLevel, mainGateMark, 0.35f);

            if (ModConfig.Enabled.Value && ModConfig.AiNoiseSuppression.Value)
            {
                GUILayout.Space(4f);
                GUILayout.BeginHorizontal();
                GUILayout.Label("AI Speech Detection (RNNoise)", _smallLabelStyle);
                GUILayout.FlexibleSpace();
                GUILayout.Label($"{Mathf.RoundToInt(_smoothedVad * 100f)}%", _smallLabelStyle);
                GUILayout.EndHorizontal();

                Rect vadBarRect = GUILayoutUtility.GetRect(10f, 12f, GUILayout.ExpandWidth(true));
                float vadGateMark = ModConfig.AiSpeechGateEnabled.Value ? ModConfig.AiSpeechGateThreshold.Value : -1f;
                // The speech probability already lies between 0 and 1, so it is drawn on a scale
                // of 1.0 in a single blue colour.
                DrawLevelBar(vadBarRect, _smoothedVad, vadGateMark, 1.0f, isBlueBar: true);
            }
        }

        private void DrawLevelBar(Rect rect, float value, float thresholdMarker, float maxScale, bool isBlueBar = false)
        {
            GUI.DrawTexture(rect, _barBgTex);

            // For example, a value of 0.2 on a 0.35 scale gives a fill of 0.571. Values above the
            // scale are clamped to a full bar, and negative values give an empty one.
            float normalized = Mathf.Clamp01(value / maxScale);
            float fillW = rect.width * normalized;
            // The fill is skipped when it would be almost zero width, leaving only the background.
            if (normalized > 0.001f)
            {
                // Meter bars change colour by fill: green up to 55%, yellow above 55%, and red
                // above 85%. With the 0.35 scale, a level of 0.3 (fill 0.857) is red.
                Texture2D fillTex = isBlueBar ? _barBlueTex : (normalized > 0.85f ? _barRedTex : (normalized > 0.55f ? _barYellowTex : _barGreenTex));
                GUI.DrawTexture(new Rect(rect.x, rect.y, fillW, rect.height), fillTex);
            }

            // A negative marker means "no threshold", which is how callers hide the line.
            if (thresholdMarker >= 0f)
            {
                float markNorm = Mathf.Clamp01(thresholdMarker / maxScale);
                float markX = rect.x + (rect.width * markNorm);
                // The marker is 3 px wide, centred on the threshold, and extends 2 px above and
                // below the bar. For example, a 0.05 gate on the 88 px HUD bar sits about 12.6 px
                // from the left.
                GUI.DrawTexture(new Rect(markX - 1f, rect.y - 2f, 3f, rect.height + 4f), _thresholdTex);
            }
        }
    }
}
