// Stand-in for Unity's audio, written for the skate game: AudioClip (PCM data, .wav loading),
// AudioSource, AudioLowPassFilter and AudioListener. There is no sound device. (First pass.)
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, _data, offset * channels, Math.Min(data.Length, _data.Length - offset * channels)); return true; }
        public bool GetData(float[] data, int offset) { Array.Copy(_data, offset * channels, data, 0, Math.Min(data.Length, _data.Length - offset * channels)); return true; }
        internal static AudioClip FromWav(byte[] bytes) => null;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float time { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        public void UnPause() { isPlaying = clip != null; }
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }
}
