// Stand-in for Photon Voice (Photon.Voice, .Unity, .PUN): a local voice that keeps its pre-processor list; no audio is sent.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Voice
{
    public interface IProcessor<T> : IDisposable { T[] Process(T[] buf); }

    public partial class VoiceInfo
    {
        public int SamplingRate { get; set; } = 48000;
        public int Channels { get; set; } = 1;
    }

    public partial class LocalVoice : IDisposable
    {
        public VoiceInfo Info { get; set; } = new VoiceInfo();
        public virtual void Dispose() { }
    }

    public partial class LocalVoiceFramed<T> : LocalVoice
    {
        public readonly List<IProcessor<T>> Processors = new List<IProcessor<T>>();
        /// <summary>
        /// Processors are only stored here, and nothing in this code calls Process. Photon Voice
        /// runs every pushed frame through them.
        /// </summary>
        public void AddPreProcessor(params IProcessor<T>[] processors) => Processors.InsertRange(0, processors);
        public void RemoveProcessor(IProcessor<T> processor) => Processors.Remove(processor);
    }

    public partial class LocalVoiceAudio<T> : LocalVoiceFramed<T> { }
    public partial class LocalVoiceAudioShort : LocalVoiceAudio<short> { }
}

namespace Photon.Voice.Unity
{
    public partial class Recorder : MonoBehaviour { public bool TransmitEnabled { get; set; } }
}

namespace Photon.Voice.PUN
{
    public partial class PhotonVoiceView : MonoBehaviour { }
}
