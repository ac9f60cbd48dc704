/*
 * Runs one timed skating session: a countdown, a trick combo that builds up, and a total that
 * receives each combo once it is banked. AddTrick adds to the combo. Update counts idle time and
 * banks the combo after bankDelay unless Hold is set, then runs the countdown and calls Finish at
 * zero. Finish banks any leftover combo and records the best scores. Pausing sets Time.timeScale
 * to 0. Escape toggles pause, Q quits while paused, and Enter or R reloads the scene once
 * finished. Events let other code react to each step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Skate
{
    /// <summary>
    /// The session and its score. Timer counts down; tricks bank points
    /// toward a combo that pays out once you stop performing.
    /// </summary>
    public class ScoreSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; any later duplicate destroys its own GameObject.
        /// </summary>
        public static ScoreSystem Instance { get; private set; }

        /// <summary>True while the session is paused or over.</summary>
        public static bool InputLocked => Instance != null && (Instance.Finished || Instance.Paused);

        /// <summary>
        /// Copied into TimeLeft only in Awake, so changing it mid-session has no effect.
        /// </summary>
        [Min(10f)] public float sessionLength = 120f;

        /// <summary>Seconds of clean rolling before a combo is banked.</summary>
        [Tooltip("Seconds of clean rolling before a combo is banked.")]
        public float bankDelay = 0.9f;

        /// <summary>Share of the points a trick earns when it repeats the previous one in a combo.</summary>
        [Tooltip("A repeated trick in one combo is worth this much less each time.")]
        public const float RepeatValue = 0.2f;

        public int Total { get; private set; }
        public int ComboPoints { get; private set; }
        public int ComboCount { get; private set; }
        /// <summary>
        /// Points times trick count: tricks worth 100, 50 and 20 give 170 × 3 = 510.
        /// </summary>
        public int ComboScore => ComboPoints * Mathf.Max(1, ComboCount);
        public bool ComboLive => ComboCount > 0;
        public float TimeLeft { get; private set; }
        public bool Finished { get; private set; }
        public bool Paused { get; private set; }
        public int Best { get; private set; }
        public bool NewBest { get; private set; }
        public int BestCombo { get; private set; }
        /// <summary>
        /// Static, so it keeps its value through the scene reload that restarts a finished session,
        /// while Total starts again at zero.
        /// </summary>
        public static int SessionBest { get; private set; }
        public int HiScore => Mathf.Max(SessionBest, Total);

        const string BestKey = "skate.best";

        public bool Holding => _hold;

        /// <summary>Extra seconds a held combo may keep the session going past zero.</summary>
        public float overtimeMax = 6f;
        /// <summary>
        /// Set by other code; while true, a held combo gets no overtime.
        /// </summary>
        public bool BailActive;
        /// <summary>
        /// Overtime seconds used this session; they add up over every hold and are never reset.
        /// </summary>
        float _overtime;
        public bool Overtime { get; private set; }
        public float IdleTime => _idleTimer;

        public event Action<string, int> TrickAdded;
        public event Action<int, int> ComboBanked;
        public event Action<int> ComboLost;
        public event Action SessionFinished;

        /// <summary>
        /// Names of the current combo's tricks, in order; the repeat check reads it.
        /// </summary>
        readonly List<string> _names = new List<string>();
        float _idleTimer;
        bool _hold;

        // Hold-to-bank: a held combo doesn't bank until you let go.
        public void Hold(bool hold) { _hold = hold; }

        /// <summary>
        /// Falls back to a ScoreSystem already in the scene even if its Awake hasn't run yet, and
        /// otherwise creates one; AddComponent runs Awake at once, which sets Instance.
        /// </summary>
        public static ScoreSystem GetOrCreate()
        {
            if (Instance != null) return Instance;
            var existing = UnityEngine.Object.FindFirstObjectByType<ScoreSystem>();
            if (existing != null) return existing;
            var go = new GameObject("ScoreSystem");
            return go.AddComponent<ScoreSystem>();
        }

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            TimeLeft = sessionLength;
            Best = PlayerPrefs.GetInt(BestKey, 0);
            Time.timeScale = 1f; // left at 0 by a round that was quit frozen
        }

        void OnDestroy() { if (Instance == this) { Instance = null; Time.timeScale = 1f; } }

        public void AddTrick(string trickName, int points)
        {
            // Rejected tricks leave the idle timer alone, so they don't delay banking.
            if (Finished || points <= 0) return;
            // A trick that repeats the previous one in a combo is worth
            // less - Big Air and Grab are exempt and are skipped over.
            int seen = 0;
            // Only the most recent non-exempt trick is compared. Kickflip, Grab, Kickflip counts
            // as a repeat. Kickflip, Shuvit, Kickflip does not.
            if (trickName != "Big Air" && trickName != "Grab")
                for (int i = _names.Count - 1; i >= 0; i--)
                {
                    if (_names[i] == "Big Air" || _names[i] == "Grab") continue;
                    if (_names[i] == trickName) { seen = 1; break; }
                    break;
                }
            // Each repeat earns RepeatValue of its own points: 150 gives 30. The floor of 1 keeps
            // small tricks from earning 0, since 2 × 0.2 rounds to 0.
            int award = Mathf.Max(1, Mathf.RoundToInt(points * (seen > 0 ? RepeatValue : 1f)));
            _names.Add(trickName);
            ComboPoints += award;
            ComboCount++;
            _idleTimer = 0f;
            // Listeners receive the award after any repeat cut, not the raw points.
            TrickAdded?.Invoke(trickName, award);
        }

        public void SetPaused(bool paused)
        {
            if (Finished) return;
            Paused = paused;
            Time.timeScale = Paused ? 0f : 1f;
        }

        /// <summary>
        /// Reports the multiplied score that was lost; nothing reaches Total.
        /// </summary>
        public void FailCombo()
        {
            if (!ComboLive) return;
            int lost = ComboScore;
            ClearCombo();
            ComboLost?.Invoke(lost);
        }

        void Bank()
        {
            if (!ComboLive) return;
            // Read before ClearCombo zeroes ComboCount.
            int mult = Mathf.Max(1, ComboCount);
            int award = ComboScore;
            Total += award;
            if (award > BestCombo) BestCombo = award;
            ClearCombo();
            ComboBanked?.Invoke(award, mult);
        }

        void ClearCombo()
        {
            ComboPoints = 0;
            ComboCount = 0;
            _names.Clear();
            _idleTimer = 0f;
        }

        void Update()
        {
            var kb = Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame && !Finished)
                SetPaused(!Paused);

            if (Paused && kb != null && kb.qKey.wasPressedThisFrame)
            {
                Time.timeScale = 1f; // never leave the editor/next run frozen
                Application.Quit();
                return;
            }

            if (Finished)
            {
                if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.rKey.wasPressedThisFrame))
                    SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
                return;
            }
            if (Paused) return;

            if (ComboLive)
            {
                // A held combo never banks; it pays only after release or in Finish.
                if (_hold) _idleTimer = 0f;
                else
                {
                    _idleTimer += Time.deltaTime;
                    if (_idleTimer >= bankDelay) Bank();
                }
            }

            TimeLeft -= Time.deltaTime;
            if (TimeLeft <= 0f)
            {
                TimeLeft = 0f;
                // The clock stays at 0 while overtime runs. Letting go, bailing, or using up
                // overtimeMax ends the session on a later frame.
                if (_hold && !BailActive && _overtime < overtimeMax)
                {
                    Overtime = true;
                    _overtime += Time.deltaTime;
                    return;
                }
                Overtime = false;
                Finish();
            }
        }

        void Finish()
        {
            TimeLeft = 0f;
            Bank(); // session ends -> current combo pays
            Finished = true;
            if (Total > SessionBest) SessionBest = Total;
            // Strictly greater, so tying the stored best neither sets NewBest nor writes prefs.
            if (Total > Best)
            {
                Best = Total;
                NewBest = true;
                PlayerPrefs.SetInt(BestKey, Best);
                PlayerPrefs.Save();
            }
            SessionFinished?.Invoke();
        }
    }
}
