// Host example: stands in for what runs around the plug-in, and no more. It does what BepInEx does
// (adds the Plugin component), what the game does (joins a voice lobby through NetworkVoiceHandler),
// what the microphone does (reads a raw 48 kHz mono 16-bit little-endian file, 20 ms a frame, one
// frame for each Unity frame), what the network does (writes what the recorder transmits, with
// silence for the frames the gate holds back) and what Unity does (the frame loop).
using System;
using System.IO;
using AirportMicFix;
using Photon.Voice.Unity;
using UnityEngine;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- in.raw out.raw");
    return 1;
}

const int FrameSamples = 960;
const float FrameSeconds = 0.02f;

byte[] input = File.ReadAllBytes(args[0]);

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Recorder recorder = new GameObject("NetworkVoice").AddComponent<NetworkVoiceHandler>().JoinVoiceLobby();

short[] sent = null;
recorder.FrameSent += frame => sent = (short[])frame;

using FileStream output = File.Create(args[1]);
int frames = (input.Length + FrameSamples * 2 - 1) / (FrameSamples * 2);
for (int i = 0; i < frames; i++)
{
    HostLoop.RunFrame(FrameSeconds);

    int bytes = Math.Min(FrameSamples * 2, input.Length - i * FrameSamples * 2);
    short[] frame = new short[FrameSamples];
    Buffer.BlockCopy(input, i * FrameSamples * 2, frame, 0, bytes);
    sent = null;
    recorder.PushFrame(frame);

    byte[] outBytes = new byte[FrameSamples * 2];
    if (sent != null) Buffer.BlockCopy(sent, 0, outBytes, 0, outBytes.Length);
    output.Write(outBytes, 0, bytes);

    if ((i + 1) % 50 == 0) Console.WriteLine($"[{(i + 1) / 50} s] Status: {MicFilterManager.Instance.StatusMessage}");
}
Console.WriteLine($"Status: {MicFilterManager.Instance.StatusMessage}");
return 0;
