using System;
using UnityEngine;

namespace AirportMicFix
{
    /// <summary>
    /// Streams voice frames of any length through RNNoise's fixed 480-sample frames, with one frame
    /// of latency, and mixes the result by the AI settings. Without the native library or at a rate
    /// other than 48 kHz it leaves audio untouched.
    /// </summary>
    public sealed class RnNoiseStreamProcessor : IDisposable
    {
        private const int RequiredRate = 48000;
        private const float I16Scale = 32768f;
        // Per-sample gate ramps: about 5 ms to open, so speech onsets are kept, and 20 ms to close,
        // so the fade to silence makes no click.
        private const float GateOpenStep = 1f / 240f;
        private const float GateCloseStep = 1f / 960f;

        /// <summary>Process runs on the audio thread and Dispose on the main thread.</summary>
        private readonly object _lock = new object();
        private IntPtr _state;
        private readonly int _frameSize;
        private readonly float[] _in;
        private readonly float[] _denoised;
        private readonly float[] _out;
        private int _pos;
        private float _gateGain = 1f;

        public volatile float LastVadProbability;
        public bool IsNativeReady => _state != IntPtr.Zero;

        public RnNoiseStreamProcessor(int sampleRate)
        {
            // MicFilterManager loaded the library once at start.
            if (!RnNoiseNative.IsAvailable || sampleRate != RequiredRate) return;

            _state = RnNoiseNative.rnnoise_create(IntPtr.Zero);
            _frameSize = RnNoiseNative.rnnoise_get_frame_size();
            _in = new float[_frameSize];
            _denoised = new float[_frameSize];
            _out = new float[_frameSize];
        }

        /// <summary>
        /// Denoises the first count samples of buf ([-1, 1]) in place. Each output sample is the
        /// processed sample from one RNNoise frame earlier, so the sample count never changes.
        /// </summary>
        public void ProcessInPlace(float[] buf, int count)
        {
            if (!ModConfig.AiNoiseSuppression.Value) return;
            lock (_lock)
            {
                if (_state == IntPtr.Zero) return;
                for (int i = 0; i < count; i++)
                {
                    float x = buf[i];
                    buf[i] = _out[_pos];
                    _in[_pos] = x * I16Scale;
                    if (++_pos == _frameSize)
                    {
                        ProcessFrame();
                        _pos = 0;
                    }
                }
            }
        }

        private void ProcessFrame()
        {
            float vad = RnNoiseNative.rnnoise_process_frame(_state, _denoised, _in);
            LastVadProbability = vad;

            float strength = Mathf.Clamp01(ModConfig.AiStrength.Value);
            bool gateOn = ModConfig.AiSpeechGateEnabled.Value;
            float gateTarget = gateOn && vad < ModConfig.AiSpeechGateThreshold.Value ? 0f : 1f;

            for (int i = 0; i < _frameSize; i++)
            {
                if (_gateGain < gateTarget) _gateGain = Math.Min(gateTarget, _gateGain + GateOpenStep);
                else if (_gateGain > gateTarget) _gateGain = Math.Max(gateTarget, _gateGain - GateCloseStep);

                float mixed = _in[i] + (_denoised[i] - _in[i]) * strength;
                _out[i] = mixed / I16Scale * _gateGain;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_state == IntPtr.Zero) return;
                RnNoiseNative.rnnoise_destroy(_state);
                _state = IntPtr.Zero;
            }
        }
    }
}
