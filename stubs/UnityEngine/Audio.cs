// Stand-in for Unity's audio, written for the skate game: AudioClip (PCM samples, 16-bit PCM .wav
// loading), AudioSource (play, pause, loop and the clip's length run out in real time at the
// source's pitch; one-shots kept as a record), AudioLowPassFilter and AudioListener.pause. There
// is no sound device: the console's `sounds` command prints what would be heard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>Interleaved samples in -1..1, frames times channels.</summary>
    public class AudioClip : Object
    {
        float[] _data;
        /// <summary>Length in frames (samples per channel).</summary>
        public int samples { get; private set; }
        /// <summary>Channels interleaved in the data.</summary>
        public int channels { get; private set; }
        /// <summary>Frames per second.</summary>
        public int frequency { get; private set; }
        /// <summary>Length in seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>An empty (silent) clip of that many frames.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        /// <summary>Copies data in from frame offset on, as far as the clip reaches.</summary>
        public bool SetData(float[] data, int offset)
        {
            Array.Copy(data, 0, _data, offset * channels, Math.Min(data.Length, _data.Length - offset * channels));
            return true;
        }

        /// <summary>Copies the clip's data out from frame offset on, as far as data holds.</summary>
        public bool GetData(float[] data, int offset)
        {
            Array.Copy(_data, offset * channels, data, 0, Math.Min(data.Length, _data.Length - offset * channels));
            return true;
        }

        /// <summary>A clip from a RIFF WAVE file of 16-bit PCM; null for anything else (Resources names it).</summary>
        internal static AudioClip FromWav(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int channels = 0, rate = 0, bits = 0, format = 0;
            // Chunks follow the header, each an id, a length and a body padded to an even size.
            for (int at = 12; at + 8 <= b.Length; )
            {
                string id = Encoding.ASCII.GetString(b, at, 4);
                int size = BitConverter.ToInt32(b, at + 4);
                int body = at + 8;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data")
                {
                    if (format != 1 || bits != 16 || channels < 1) return null;
                    int count = Math.Min(size, b.Length - body) / 2;
                    var data = new float[count - count % channels];
                    for (int i = 0; i < data.Length; i++) data[i] = BitConverter.ToInt16(b, body + 2 * i) / 32768f;
                    var clip = Create("", data.Length / channels, channels, rate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                at = body + size + (size & 1);
            }
            return null;
        }
    }

    /// <summary>Plays a clip: its time runs on in real time at its pitch until the clip's end, unless looped or paused.</summary>
    public class AudioSource : Behaviour
    {
        /// <summary>Sources that were played since the world began, in the order they were first played.</summary>
        static readonly List<AudioSource> _played = new List<AudioSource>();
        /// <summary>One-shots since the last `sounds`: clip name and the volume they were played at.</summary>
        static readonly List<(string clip, float volume)> _oneShots = new List<(string, float)>();

        bool _playing, _paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        /// <summary>Position in the clip, in seconds.</summary>
        public float time { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        /// <summary>Keeps playing while AudioListener.pause is set.</summary>
        public bool ignoreListenerPause { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>Playing and neither paused, held by the listener's pause, nor switched off.</summary>
        public bool isPlaying => _playing && !_paused && !(AudioListener.pause && !ignoreListenerPause) && isActiveAndEnabled;

        /// <summary>Plays the clip from its time; a disabled source or one without a clip stays silent.</summary>
        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            _playing = true;
            _paused = false;
            if (!_played.Contains(this)) _played.Add(this);
        }

        /// <summary>Stops and rewinds.</summary>
        public void Stop() { _playing = _paused = false; time = 0f; }

        /// <summary>Holds the clip where it is.</summary>
        public void Pause() { if (_playing) _paused = true; }

        /// <summary>Goes on from where Pause held it.</summary>
        public void UnPause() { _paused = false; }

        /// <summary>Plays a clip over whatever the source plays, at the source's volume times volumeScale.</summary>
        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c == null || !isActiveAndEnabled) return;
            _oneShots.Add((c.name, volume * volumeScale));
        }

        /// <summary>Runs the clock of playing sources after each frame.</summary>
        static AudioSource()
        {
            // Frame 1 is the first of a new world (Engine.Reset): what the last one played is gone.
            Engine.BeforeFrame += () => { if (Time.frameCount == 1) { _played.Clear(); _oneShots.Clear(); } };
            Engine.AfterFrame += () => Advance(Time.unscaledDeltaTime);
        }

        /// <summary>Audio runs in real time, so timeScale does not slow it; pitch does.</summary>
        static void Advance(float dt)
        {
            _played.RemoveAll(s => s == null);
            foreach (var s in _played)
            {
                if (!s.isPlaying) continue;
                s.time += dt * s.pitch;
                float len = s.clip.length;
                if (s.time < len) continue;
                if (s.loop && len > 0f) s.time %= len;
                else s.Stop();
            }
        }

        /// <summary>What `sounds` prints: the one-shots since last asked, then each playing source.</summary>
        internal static string Report()
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            foreach (var (name, vol) in _oneShots)
                sb.AppendLine(string.Format(inv, "one-shot {0} volume {1:F2}", name, vol));
            _oneShots.Clear();
            foreach (var s in _played.Where(s => s != null && s.isPlaying))
                sb.AppendLine(string.Format(inv, "playing {0} volume {1:F2} pitch {2:F2}", s.clip.name, s.volume, s.pitch));
            return sb.Length > 0 ? sb.ToString() : "no sounds\n";
        }
    }

    /// <summary>Only holds its setting: nothing is filtered without a sound device.</summary>
    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class AudioListener : Behaviour
    {
        /// <summary>Pauses every source that does not ignoreListenerPause.</summary>
        public static bool pause { get; set; }
    }
}
