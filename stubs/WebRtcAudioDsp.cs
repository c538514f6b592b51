// Stand-in for Photon Voice's WebRtcAudioDsp component: a plain stand-in that only holds its
// settings. The WebRTC audio processing library can't be had here and would outgrow its callers.
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class WebRtcAudioDsp : MonoBehaviour
    {
        public bool Bypass { get; set; }
        public bool NoiseSuppression { get; set; }
        public bool HighPass { get; set; }
        public bool VAD { get; set; }
        public bool AGC { get; set; }
        public int AgcCompressionGain { get; set; }
        public int AgcTargetLevel { get; set; }
        public bool AEC { get; set; }
        public bool AecHighPass { get; set; }
    }
}
