// Stand-in for Unity's audio (AudioClip with its samples, AudioSource, mixer groups): keeps what is set and tracks what would be playing; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public class AudioClip : Object
    {
        float[] m_data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool preloadAudioData => true;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;

        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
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
            Array.Copy(m_data, start, data, 0, Math.Min(data.Length, m_data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread, reverbZoneMix = 1f, panStereo;
        public bool loop, mute, playOnAwake = true, bypassEffects, bypassListenerEffects, bypassReverbZones, ignoreListenerPause, ignoreListenerVolume, spatialize;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        bool m_playing, m_paused;
        float m_start, m_oneShotUntil = float.NegativeInfinity, m_pausedAt;
        public AudioClip lastOneShot { get; private set; }

        float Seconds(AudioClip c) => c ? c.length / Math.Max(0.01f, Math.Abs(pitch)) : 0f;
        public bool isPlaying => !m_paused && isActiveAndEnabled && ((m_playing && clip && (loop || Time.time - m_start < Seconds(clip))) || Time.time < m_oneShotUntil);
        public float time
        {
            get => m_playing && clip ? (loop ? (Time.time - m_start) * pitch % Math.Max(1e-4f, clip.length) : Math.Min(clip.length, (Time.time - m_start) * pitch)) : 0f;
            set => m_start = Time.time - value / Math.Max(0.01f, pitch);
        }
        public int timeSamples { get => clip ? (int)(time * clip.frequency) : 0; set => time = clip ? (float)value / clip.frequency : 0; }
        public void Play() { if (!isActiveAndEnabled) return; m_playing = clip; m_paused = false; m_start = Time.time; }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { Play(); m_start += delay; }
        public void PlayScheduled(double time) => Play();
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip || !isActiveAndEnabled) return;
            lastOneShot = clip;
            m_oneShotUntil = Math.Max(m_oneShotUntil, Time.time + Seconds(clip));
        }
        public void Stop() { m_playing = false; m_paused = false; m_oneShotUntil = float.NegativeInfinity; }
        public void Pause() { if (m_playing) { m_paused = true; m_pausedAt = Time.time; } }
        public void UnPause() { if (m_paused) { m_paused = false; m_start += Time.time - m_pausedAt; } }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            var go = new GameObject("One shot audio"); go.transform.position = position;
            var s = go.AddComponent<AudioSource>(); s.clip = clip; s.volume = volume; s.spatialBlend = 1f; s.Play();
            Object.Destroy(go, clip ? clip.length : 0f);
        }
        internal override void Activated() { if (playOnAwake && clip && !m_playing) Play(); }
        internal override void Deactivated() => Stop();
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples);
    }

    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public class AudioReverbZone : Behaviour { public float minDistance = 10f, maxDistance = 15f; }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly System.Collections.Generic.Dictionary<string, float> m_floats = new();
        public AudioMixerGroup outputAudioMixerGroup;
        public bool SetFloat(string name, float value) { m_floats[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_floats.TryGetValue(name, out value);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => System.Array.Empty<AudioMixerGroup>();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
        public AudioMixerGroup() { }
        public AudioMixerGroup(string name) { this.name = name; }
    }
}
