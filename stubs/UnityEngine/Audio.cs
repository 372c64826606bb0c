// Stand-in for UnityEngine.AudioClip / AudioSource (Unity engine): sample data held in memory, nothing heard; a playing streamed clip pulls its callback at its sample rate each frame.
using System;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        float[] buf;
        internal PCMReaderCallback reader;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency must be greater than zero");
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, buf = new float[lengthSamples * channels], reader = pcmreadercallback };
            if (!stream) pcmreadercallback?.Invoke(c.buf);
            return c;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            Array.Copy(data, 0, buf, offsetSamples * channels, Math.Min(data.Length, buf.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            Array.Copy(buf, offsetSamples * channels, data, 0, Math.Min(data.Length, buf.Length - offsetSamples * channels));
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        bool playing;
        float endAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying => playing && this && (loop || clip?.reader != null || Time.time < endAt);
        /// <summary>
        /// Stays where it is set in this stub, unlike Unity, where it advances with playback.
        /// </summary>
        public float time { get; set; }
        public void Play()
        {
            if (!clip) return;
            bool was = playing;
            // The end time ignores pitch, unlike Unity, where pitch changes playback speed and so
            // how long the clip lasts.
            playing = true; time = 0; endAt = Time.time + clip.length;
            if (was || clip.reader == null) return;
            // A streamed clip's callback is pulled as playback would: frequency x elapsed time samples a frame.
            float carry = 0;
            StandIn.Engine.pollers.Add(() =>
            {
                if (!playing || !this || !clip || clip.reader == null) return true;
                carry += clip.frequency * Time.unscaledDeltaTime;
                int n = (int)carry; carry -= n;
                if (n > 0) clip.reader(new float[n * clip.channels]);
                return false;
            });
        }
        public void Stop() => playing = false;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which plays the clip once on this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
    }
}
