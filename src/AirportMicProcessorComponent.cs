/*
 * Adds noise suppression, gain and a limiter to the local voice before it is sent, and records how
 * loud the result was. The component is attached to the recorder's GameObject. When a local voice
 * is created, it builds one processor matching the voice's sample type (16-bit or float) and adds
 * it to that voice as a post-processor. Each processor runs RNNoise in place on every frame, then
 * applies gain and a tanh or hard limit. It stores the frame's peak and exposes the RNNoise voice
 * probability, and the component passes both on. Settings are read on every frame, so a change
 * takes effect on the next one.
 */
using System;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace AirportMicFix
{
    /// <summary>
    /// Short (PCM16) processor: feeds mic frames through RNNoise (as float32 [-1..1],
    /// ML-denoised in place), then applies gain + tanh limiter and converts back to short.
    /// </summary>
    public sealed class AirportMicShortProcessor : IProcessor<short>, IDisposable
    {
        /// <summary>
        /// Each processor owns its own RNNoise stream, built at the voice's sample rate and
        /// released in Dispose.
        /// </summary>
        private readonly RnNoiseStreamProcessor _rnNoise;
        /// <summary>
        /// Scratch buffer reused across frames; it only ever grows, so a shorter frame reuses the
        /// larger array and only the first buf.Length entries are meaningful.
        /// </summary>
        private float[] _workBuf = Array.Empty<float>();

        /// <summary>
        /// Volatile so a thread other than the one running Process reads the latest stored peak.
        /// </summary>
        public volatile float LastPeakNormalized;
        public float LastVadProbability => _rnNoise?.LastVadProbability ?? 0f;
        public bool IsAiActive => _rnNoise != null && _rnNoise.IsNativeReady;

        public AirportMicShortProcessor(int sampleRate)
        {
            _rnNoise = new RnNoiseStreamProcessor(sampleRate);
        }

        public short[] Process(short[] buf)
        {
            // Null or empty frames are returned as they are, and the last peak is left untouched.
            if (buf == null || buf.Length == 0) return buf;

            // When the mod is disabled the audio passes through unchanged and only its peak is
            // measured; for example, a sample of -16384 gives 0.5.
            if (!ModConfig.Enabled.Value)
            {
                float rawPeak = 0f;
                for (int i = 0; i < buf.Length; i++)
                {
                    float f = Math.Abs(buf[i] / 32768f);
                    if (f > rawPeak) rawPeak = f;
                }
                LastPeakNormalized = rawPeak;
                return buf;
            }

            // 1) Convert shorts → floats in [-1..1] for RNNoise
            if (_workBuf.Length < buf.Length) _workBuf = new float[buf.Length];
            // Input is scaled by 1/32768, so -32768 maps to exactly -1.0; output is scaled by
            // 32767, so a value of 1.0 maps to the largest short.
            const float i16ToF = 1f / 32768f;
            const float fToI16 = 32767f;
            for (int i = 0; i < buf.Length; i++) _workBuf[i] = buf[i] * i16ToF;

            // 2) Native RNNoise neural denoise
            _rnNoise.ProcessInPlace(_workBuf, buf.Length);

            // 3) Gain + soft limiter, convert back in place
            float gain = ModConfig.MicGain.Value;
            bool limiterOn = ModConfig.SoftLimiterEnabled.Value;
            // The ceiling is kept within 0.2 to 1.0; this keeps the division in the tanh limiter
            // away from zero.
            float ceiling = UnityEngine.Mathf.Clamp(ModConfig.LimiterCeiling.Value, 0.2f, 1.0f);
            float peak = 0f;

            for (int i = 0; i < buf.Length; i++)
            {
                float f = _workBuf[i] * gain;
                if (limiterOn)
                {
                    // Soft limit: the output magnitude stays below the ceiling. For example,
                    // sample 0.5 with gain 2 gives 1.0; with ceiling 0.8, tanh(1.25) ≈ 0.848,
                    // times 0.8 gives ≈ 0.679.
                    f = (float)Math.Tanh(f / ceiling) * ceiling;
                }
                else
                {
                    // With the limiter off, samples are hard-clipped to the full range instead.
                    f = UnityEngine.Mathf.Clamp(f, -1.0f, 1.0f);
                }

                // For example, f = -1.0 gives -32767. The range checks below keep the cast to
                // short from wrapping.
                int i16 = (int)Math.Round(f * fToI16);
                if (i16 > 32767) i16 = 32767;
                else if (i16 < -32768) i16 = -32768;
                buf[i] = (short)i16;

                // The stored peak is taken from the limited float value, so it reflects what is
                // sent rather than the raw input.
                float absF = f < 0f ? -f : f;
                if (absF > peak) peak = absF;
            }
            LastPeakNormalized = peak;

            return buf;
        }

        public void Dispose()
        {
            _rnNoise?.Dispose();
        }
    }


    /// <summary>
    /// Float processor: neural RNNoise denoise + gain + limiter on native float32 audio.
    /// </summary>
    public sealed class AirportMicFloatProcessor : IProcessor<float>, IDisposable
    {
        private readonly RnNoiseStreamProcessor _rnNoise;

        public volatile float LastPeakNormalized;
        public float LastVadProbability => _rnNoise?.LastVadProbability ?? 0f;
        public bool IsAiActive => _rnNoise != null && _rnNoise.IsNativeReady;

        public AirportMicFloatProcessor(int sampleRate)
        {
            _rnNoise = new RnNoiseStreamProcessor(sampleRate);
        }

        public float[] Process(float[] buf)
        {
            if (buf == null || buf.Length == 0) return buf;

            // The float path mirrors the 16-bit one, but it works directly on the caller's buffer
            // with no conversion or scratch copy.
            if (!ModConfig.Enabled.Value)
            {
                float rawPeak = 0f;
                for (int i = 0; i < buf.Length; i++)
                {
                    float af = buf[i] < 0f ? -buf[i] : buf[i];
                    if (af > rawPeak) rawPeak = af;
                }
                LastPeakNormalized = rawPeak;
                return buf;
            }

            // RNNoise denoise directly in place (float32 native)
            _rnNoise.ProcessInPlace(buf, buf.Length);

            float gain = ModConfig.MicGain.Value;
            bool limiterOn = ModConfig.SoftLimiterEnabled.Value;
            float ceiling = UnityEngine.Mathf.Clamp(ModConfig.LimiterCeiling.Value, 0.2f, 1.0f);
            float peak = 0f;

            for (int i = 0; i < buf.Length; i++)
            {
                float f = buf[i] * gain;
                if (limiterOn)
                {
                    f = (float)Math.Tanh(f / ceiling) * ceiling;
                }
                else
                {
                    f = UnityEngine.Mathf.Clamp(f, -1.0f, 1.0f);
                }
                // The result is written back into the same array that is returned.
                buf[i] = f;
                float af = f < 0f ? -f : f;
                if (af > peak) peak = af;
            }
            LastPeakNormalized = peak;

            return buf;
        }

        public void Dispose()
        {
            _rnNoise?.Dispose();
        }
    }


    /// <summary>
    /// Registered on the recorder's GameObject. Attaches audio post-processor(s)
    /// to the local voice before it is sent.
    /// Uses RNNoise 48kHz neural denoise for AI noise suppression.
    /// </summary>
    public sealed class AirportMicProcessorComponent : MonoBehaviour
    {
        private AirportMicShortProcessor _shortProc;
        private AirportMicFloatProcessor _floatProc;

        public int ActiveSampleRate { get; private set; }
        public bool IsProcessorAttached => _shortProc != null || _floatProc != null;
        public bool IsAiActive => (_shortProc != null && _shortProc.IsAiActive) ||
                                  (_floatProc != null && _floatProc.IsAiActive);

        /// <summary>
        /// If both processors were somehow set, the 16-bit one takes priority; with none attached
        /// the value is 0.
        /// </summary>
        public float LastProcessedPeak
        {
            get
            {
                if (_shortProc != null) return _shortProc.LastPeakNormalized;
                if (_floatProc != null) return _floatProc.LastPeakNormalized;
                return 0f;
            }
        }

        public float LastVadProbability
        {
            get
            {
                if (_shortProc != null) return _shortProc.LastVadProbability;
                if (_floatProc != null) return _floatProc.LastVadProbability;
                return 0f;
            }
        }

        // Method name remains PhotonVoiceCreated for message-receiver compatibility
        private void PhotonVoiceCreated(PhotonVoiceCreatedParams p)
        {
            // With no voice in the parameters, the rate falls back to 48000.
            int rate = p.Voice?.Info.SamplingRate ?? 48000;
            ActiveSampleRate = rate;

            // The voice's sample type decides which processor is built. Any existing processors
            // are disposed first, so only one is held at a time.
            LocalVoiceAudioShort lvaShort = p.Voice as LocalVoiceAudioShort;
            if (lvaShort != null)
            {
                _shortProc?.Dispose();
                _floatProc?.Dispose();

                _shortProc = new AirportMicShortProcessor(rate);
                _floatProc = null;

                lvaShort.AddPostProcessor(_shortProc);
                Plugin.Log.LogInfo($"Attached RNNoise AI + Limiter to LocalVoiceAudioShort @ {rate} Hz (AI ready={_shortProc.IsAiActive}).");
            }
            else
            {
                // A voice that is neither type leaves the current processors as they are, although
                // ActiveSampleRate has already been updated.
                LocalVoiceAudioFloat lvaFloat = p.Voice as LocalVoiceAudioFloat;
                if (lvaFloat != null)
                {
                    _shortProc?.Dispose();
                    _floatProc?.Dispose();

                    _floatProc = new AirportMicFloatProcessor(rate);
                    _shortProc = null;

                    lvaFloat.AddPostProcessor(_floatProc);
                    Plugin.Log.LogInfo($"Attached RNNoise AI + Limiter to LocalVoiceAudioFloat @ {rate} Hz (AI ready={_floatProc.IsAiActive}).");
                }
            }
        }

        private void PhotonVoiceRemoved()
        {
            // Disposes both processors and clears them, so IsProcessorAttached reports false
            // afterwards; OnDestroy reuses this cleanup.
            _shortProc?.Dispose();
            _floatProc?.Dispose();
            _shortProc = null;
            _floatProc = null;
        }

        private void OnDestroy()
        {
            PhotonVoiceRemoved();
        }
    }
}
