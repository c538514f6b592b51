// Stand-in for the game's NetworkVoiceHandler: a plain stand-in for the part of the host game that
// makes the local voice recorder. It keeps it in the private field m_LocalRecorder, made by the
// private InitNetworkVoice, as the plug-in's patch expects.
using System.Runtime.CompilerServices;
using Photon.Voice.Unity;
using UnityEngine;

public class NetworkVoiceHandler : MonoBehaviour
{
    private Recorder m_LocalRecorder;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitNetworkVoice()
    {
        m_LocalRecorder = new GameObject("LocalVoiceRecorder").AddComponent<Recorder>();
    }

    /// <summary>The host joins a voice lobby: the game sets up its voice, then starts recording.</summary>
    public Recorder JoinVoiceLobby()
    {
        InitNetworkVoice();
        m_LocalRecorder.StartRecording();
        return m_LocalRecorder;
    }
}
