// Stand-in for Photon Voice 2: a small working replacement, written from the plug-in's calls. The
// Recorder makes a local voice at its sampling rate, runs every captured frame through the level
// meter, the voice detector (noise gate), a running calibration and the voice's post-processors,
// and hands what it transmits to the host (FrameSent), and back as loopback while DebugEchoMode is
// on (FramePlayed). The microphone is the host: it pushes frames with PushFrame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using POpusCodec.Enums;
using UnityEngine;

namespace POpusCodec.Enums
{
    public enum SamplingRate
    {
        Sampling08000 = 8000,
        Sampling12000 = 12000,
        Sampling16000 = 16000,
        Sampling24000 = 24000,
        Sampling48000 = 48000
    }
}

namespace Photon.Voice
{
    public interface IProcessor<T>
    {
        T[] Process(T[] buf);
    }

    public sealed class VoiceInfo
    {
        public int SamplingRate { get; internal set; }
    }

    public abstract class LocalVoice
    {
        public VoiceInfo Info { get; } = new VoiceInfo();
    }

    public abstract class LocalVoiceAudio<T> : LocalVoice
    {
        private readonly List<IProcessor<T>> _postProcessors = new List<IProcessor<T>>();

        public void AddPostProcessor(params IProcessor<T>[] processors) => _postProcessors.AddRange(processors);

        /// <summary>Runs a frame through the post-processors in the order they were added.</summary>
        internal T[] Process(T[] frame)
        {
            foreach (IProcessor<T> p in _postProcessors) frame = p.Process(frame);
            return frame;
        }
    }

    public sealed class LocalVoiceAudioShort : LocalVoiceAudio<short> { }

    public sealed class LocalVoiceAudioFloat : LocalVoiceAudio<float> { }
}

namespace Photon.Voice.Unity
{
    public sealed class PhotonVoiceCreatedParams
    {
        public LocalVoice Voice { get; internal set; }
    }

    public sealed class LevelMeter
    {
        public float CurrentPeakAmp { get; internal set; }
    }

    public class Recorder : MonoBehaviour
    {
        // A new recorder starts below 48 kHz, as the game's does.
        public SamplingRate SamplingRate { get; set; } = SamplingRate.Sampling24000;
        /// <summary>The host's choice: the voice takes float frames instead of 16-bit ones.</summary>
        public bool FloatVoice { get; set; }
        public bool VoiceDetection { get; set; }
        public float VoiceDetectionThreshold { get; set; } = 0.01f;
        public int VoiceDetectionDelayMs { get; set; } = 500;
        public bool DebugEchoMode { get; set; }
        public LevelMeter LevelMeter { get; } = new LevelMeter();
        public bool IsCurrentlyTransmitting { get; private set; }

        /// <summary>What the network sends: each transmitted frame as the processors left it (short[] or float[]).</summary>
        public event Action<Array> FrameSent;
        /// <summary>What the player hears of their own voice while DebugEchoMode is on.</summary>
        public event Action<Array> FramePlayed;

        private LocalVoice _voice;
        private float _quietMs = float.PositiveInfinity;
        private Action<float> _onCalibrated;
        private float _calibrationLeftMs;
        private float _calibrationPeak;

        /// <summary>Setting it true starts recording without StartRecording, so no patch on that method sees it.</summary>
        public bool RecordingEnabled
        {
            get => _voice != null;
            set
            {
                if (value && _voice == null) CreateVoice();
                else if (!value) _voice = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRecording() => CreateVoice();

        public void RestartRecording()
        {
            if (_voice != null) gameObject.SendMessage("PhotonVoiceRemoved");
            _voice = null;
            StartRecording();
        }

        private void CreateVoice()
        {
            _voice = FloatVoice ? new LocalVoiceAudioFloat() : new LocalVoiceAudioShort();
            _voice.Info.SamplingRate = (int)SamplingRate;
            gameObject.SendMessage("PhotonVoiceCreated", new PhotonVoiceCreatedParams { Voice = _voice });
        }

        /// <summary>Measures the next durationMs of audio, then calls back once with the loudest peak in it.</summary>
        public void VoiceDetectorCalibrate(int durationMs, Action<float> onCalibrated)
        {
            _onCalibrated = onCalibrated;
            _calibrationLeftMs = durationMs;
            _calibrationPeak = 0f;
        }

        /// <summary>The microphone hands over one captured frame; it is dropped unless a voice of that sample type records.</summary>
        public void PushFrame(short[] frame) => Capture(frame, s => Math.Abs(s / 32768f));
        public void PushFrame(float[] frame) => Capture(frame, Math.Abs);

        private void Capture<T>(T[] frame, Func<T, float> level)
        {
            if (!(_voice is LocalVoiceAudio<T> voice)) return;

            float peak = 0f;
            foreach (T sample in frame) peak = Math.Max(peak, level(sample));
            LevelMeter.CurrentPeakAmp = peak;

            // The gate stays open while the level is above the threshold and for the hold time after.
            float frameMs = frame.Length * 1000f / voice.Info.SamplingRate;
            _quietMs = peak > VoiceDetectionThreshold ? 0f : _quietMs + frameMs;
            bool speech = !VoiceDetection || _quietMs <= VoiceDetectionDelayMs;

            if (_onCalibrated != null)
            {
                _calibrationPeak = Math.Max(_calibrationPeak, peak);
                _calibrationLeftMs -= frameMs;
                if (_calibrationLeftMs <= 0f)
                {
                    Action<float> done = _onCalibrated;
                    _onCalibrated = null;
                    done(_calibrationPeak);
                }
            }

            T[] processed = voice.Process(frame);
            IsCurrentlyTransmitting = speech;
            if (!speech) return;
            FrameSent?.Invoke(processed);
            if (DebugEchoMode) FramePlayed?.Invoke(processed);
        }
    }
}
