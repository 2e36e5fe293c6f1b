// Stand-in for Unity's audio (AudioClip with its samples, AudioSource, mixer groups): keeps what is set and tracks what would be playing; nothing is heard.
using System;

namespace UnityEngine
{

    public class AudioClip : Object
    {
        float[] m_data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        /// <summary>
        /// The stream flag and the position callback are ignored in this stub, and the reader
        /// callback is called once here with the whole sample buffer.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
            pcmreadercallback?.Invoke(c.m_data);
            return c;
        }
        internal override Object CloneAsset() { var c = (AudioClip)base.CloneAsset(); c.m_data = (float[])m_data.Clone(); return c; }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data is null || offsetSamples < 0 || offsetSamples >= samples) return false;
            var start = offsetSamples * channels;
            Array.Copy(data, 0, m_data, start, Math.Min(data.Length, m_data.Length - start));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data is null || offsetSamples < 0 || offsetSamples >= samples) return false;
            var start = offsetSamples * channels;
            // A read that runs past the clip's end is cut short in this stub, unlike Unity, which
            // wraps around and reads the rest from the clip's start.
            Array.Copy(m_data, start, data, 0, Math.Min(data.Length, m_data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public bool loop, mute, playOnAwake = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        bool m_playing;
        float m_start, m_oneShotUntil = float.NegativeInfinity;
        public AudioClip lastOneShot { get; private set; }

        float Seconds(AudioClip c) => c ? c.length / Math.Max(0.01f, Math.Abs(pitch)) : 0f;
        public bool isPlaying => isActiveAndEnabled && ((m_playing && clip && (loop || Time.time - m_start < Seconds(clip))) || Time.time < m_oneShotUntil);
        public float time
        {
            get => m_playing && clip ? (loop ? (Time.time - m_start) * pitch % Math.Max(1e-4f, clip.length) : Math.Min(clip.length, (Time.time - m_start) * pitch)) : 0f;
            set => m_start = Time.time - value / Math.Max(0.01f, pitch);
        }
        public void Play() { if (!isActiveAndEnabled) return; m_playing = clip; m_start = Time.time; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip || !isActiveAndEnabled) return;
            lastOneShot = clip;
            m_oneShotUntil = Math.Max(m_oneShotUntil, Time.time + Seconds(clip));
        }
        public void Stop() { m_playing = false; m_oneShotUntil = float.NegativeInfinity; }
        internal override void Activated() { if (playOnAwake && clip && !m_playing) Play(); }
        internal override void Deactivated() => Stop();
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
        public AudioMixerGroup(string name) { this.name = name; }
    }
}
