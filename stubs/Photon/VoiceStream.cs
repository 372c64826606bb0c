// Stand-in for Photon Voice's capture loop (Photon.Voice.Unity.Recorder): each frame a transmitting recorder takes one
// frame of microphone samples (what the host gives through StandIn.Voice.Say, else silence), runs the local voice's
// pre-processors on it and keeps what would be sent in StandIn.Voice.Sent.
using System.Collections.Generic;
using Photon.Voice;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public partial class Recorder
    {
        void Update() => StandIn.Voice.Tick(this);
    }
}

namespace StandIn
{
    public static class Voice
    {
        static readonly Queue<short> mic = new Queue<short>();
        public static readonly List<short> Sent = new List<short>();   // mono samples at the voice's rate, the last minute

        static int Rate => PlayerVoiceChat.instance && PlayerVoiceChat.instance.localVoice != null ? PlayerVoiceChat.instance.localVoice.Info.SamplingRate : 48000;

        // the microphone hears this text, in the stand-in speech code (AiServer.Speech)
        public static void Say(string text) { foreach (var s in AiServer.Speech(text, Rate)) mic.Enqueue(s); }

        // the texts spoken in what was sent
        public static string Heard() => AiServer.Hear(Sent.ToArray(), Rate);

        public static void Reset() { mic.Clear(); Sent.Clear(); }

        internal static void Tick(Photon.Voice.Unity.Recorder r)
        {
            var pv = r.GetComponent<PlayerVoiceChat>();
            var v = pv ? pv.localVoice as LocalVoiceAudioShort : null;
            if (v == null || !r.TransmitEnabled) return;
            int ch = System.Math.Max(1, v.Info.Channels);
            var buf = new short[(int)(v.Info.SamplingRate * Time.deltaTime) * ch];
            for (int i = 0; i < buf.Length; i += ch)
            {
                short s = mic.Count > 0 ? mic.Dequeue() : (short)0;
                for (int c = 0; c < ch; c++) buf[i + c] = s;
            }
            foreach (var p in v.Processors.ToArray()) buf = p.Process(buf);
            for (int i = 0; i < buf.Length; i += ch) Sent.Add(buf[i]);
            if (Sent.Count > v.Info.SamplingRate * 60) Sent.RemoveRange(0, Sent.Count - v.Info.SamplingRate * 60);
        }
    }
}
