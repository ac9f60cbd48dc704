using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Skate
{
    /// <summary>Endless shuffled music: the menu loop first, then every skate track, never twice running.</summary>
    public class MusicPlayer : MonoBehaviour
    {
        /// <summary>The recording at 1.0 is far louder than interface music should be: SFX (trick points, impacts,
        /// the landing/breaking panel sounds) must always win.</summary>
        public const float MaxVolume = 0.5f;

        public static MusicPlayer Instance { get; private set; }
        public AudioClip Current => _src != null ? _src.clip : null;

        AudioClip[] _clips = System.Array.Empty<AudioClip>();
        AudioSource _src;
        readonly List<int> _bag = new List<int>();
        int _last = -1;
        float _startedAt;

        public static AudioClip[] AllTracks()
        {
            var all = Resources.LoadAll<AudioClip>("Music");
            // Sorted by name with an ordinal compare, so a track keeps the same index whatever
            // order the resources load in.
            System.Array.Sort(all, (a, b) => string.CompareOrdinal(a.name, b.name));
            return all;
        }

        /// <summary>"Artist - Title" -> (artist, title); no dash -> ("", whole name).</summary>
        public static void Split(AudioClip c, out string artist, out string title)
        {
            var n = c != null ? c.name : "";
            var i = n.IndexOf(" - ");
            // Requires i > 0, so a name that begins with " - " keeps the whole trimmed name as its
            // title. "A - B" gives ("A", "B").
            if (i > 0)
            {
                artist = n.Substring(0, i).Trim();
                title = n.Substring(i + 3).Trim();
            }
            else
            {
                artist = "";
                title = n.Trim();
            }
        }

        /// <summary>
        /// Runs after the first scene has loaded. The Instance check stops a second player from
        /// being created, and DontDestroyOnLoad keeps this one alive across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Instance) return;
            var go = new GameObject("Music");
            DontDestroyOnLoad(go);
            go.AddComponent<MusicPlayer>();
        }

        void Awake()
        {
            Instance = this;
            _clips = AllTracks();
            _src = gameObject.AddComponent<AudioSource>();
            _src.spatialBlend = 0f;
            _src.playOnAwake = false;
            _src.loop = false;
            // Keeps playing while AudioListener.pause is set. Pausing is left to ManualPaused and
            // the hold.
            _src.ignoreListenerPause = true;
            SceneManager.sceneLoaded += OnScene;
        }

        /// <summary>
        /// Its sceneLoaded subscription comes after the first scene has loaded, so Start handles
        /// that scene by hand.
        /// </summary>
        void Start() => OnScene(SceneManager.GetActiveScene(), LoadSceneMode.Single);

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnScene;
            if (Instance == this) Instance = null;
        }

        void OnScene(Scene s, LoadSceneMode mode)
        {
            // A hold never outlives its scene, so a panel that disappears with a scene change
            // can't leave the music frozen.
            _hold = false;
            if (s.name == MapCatalog.MenuScene)
            {
                if (_src.clip == null) Next(); // the menu keeps whatever was on until then
            }
            else Next();
        }

        /// <summary>While held (a reading panel is open in the park) the track stays where it was, paused.</summary>
        public void SetHold(bool hold) => _hold = hold;
        bool _hold;

        /// <summary>The player presses the music button in the park: freeze / resume, no auto-advance either way.</summary>
        public bool ManualPaused { get; private set; }
        public void TogglePause() => ManualPaused = !ManualPaused;

        public void Next()
        {
            if (_clips.Length == 0) return;
            // Each refill skips the track just played, so no track repeats across rounds. With 3
            // clips and _last = 2, the bag is {0, 1}. A single clip is allowed to repeat.
            if (_bag.Count == 0)
                for (int i = 0; i < _clips.Length; i++)
                    if (i != _last || _clips.Length == 1) _bag.Add(i);
            int pick = _bag[Random.Range(0, _bag.Count)];
            _bag.Remove(pick);
            _last = pick;
            _src.clip = _clips[pick];
            _src.time = 0f;
            _src.Play();
            // A new track always clears both the manual pause and the internal pause flag.
            _isPaused = false;
            ManualPaused = false;
            _startedAt = Time.unscaledTime;
        }

        bool _isPaused;

        void Update()
        {
            if (_src == null) return;
            // Set every frame, so the slider takes effect at once. A setting of 1 gives 0.5.
            _src.volume = GameSettings.MusicVolume * MaxVolume; // live as the pause-menu slider moves
            bool pause = ManualPaused || _hold;
            // Pauses and resumes only when the state changes. Auto-advance waits at least 2 s
            // after a track starts, so Next can't fire again on the frames straight after it.
            if (pause && !_isPaused) { _src.Pause(); _isPaused = true; }
            else if (!pause && _isPaused) { _src.UnPause(); _isPaused = false; }
            // Finished: never while paused (focus loss pauses the game too).
            if (!_isPaused && _clips.Length > 0 && !_src.isPlaying
                && Application.isFocused && Time.unscaledTime - _startedAt > 2f)
                Next();
        }
    }
}
