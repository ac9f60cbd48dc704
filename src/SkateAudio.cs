using UnityEngine;
using Skate.Online;

namespace Skate
{
    /// <summary>
    /// Event-driven foley. Rolling and grind hiss are continuous loops
    /// driven by speed; push, ollie, landing, grind touches and bails are
    /// one-shots (samples in Resources/Sfx, synth fallback when
    /// they're missing).
    /// </summary>
    [RequireComponent(typeof(SkateController))]
    public class SkateAudio : MonoBehaviour
    {
        SkateController _sc;
        AudioSource _rollSrc, _grindSrc, _oneShot;

        const int Rate = 32000;
        /// <summary>
        /// Clips are static and shared by every instance; Build fills them once.
        /// </summary>
        static AudioClip _roll, _push, _ollie, _land, _grind, _grindEnd, _bail;

        // Set when the recorded roll and landing samples were found.
        static bool _realRoll;

        float _peakY;
        float _nextPush;
        float _rollVol, _grindVol;
        /// <summary>
        /// Starting far in the past keeps the first takeoff from being suppressed by the 0.5 s
        /// window.
        /// </summary>
        float _lastJumpSound = -10f; // one sound per ollie
        bool _grinding;
        bool _prevJump;

        void Awake()
        {
            _sc = GetComponent<SkateController>();
            Build();
            _rollSrc = Loop(_roll, true);
            _grindSrc = Loop(_grind);
            _oneShot = gameObject.AddComponent<AudioSource>();
            _oneShot.spatialBlend = 0f;
            _oneShot.playOnAwake = false;
        }

        void OnEnable()
        {
            _sc = GetComponent<SkateController>();
            _sc.OnTakeoff += Takeoff;
            _sc.OnLanded += Landed;
            _sc.OnGrindStart += GrindStart;
            _sc.OnGrindEnd += GrindEnd;
            _sc.OnBail += Bailed;
        }

        void OnDisable()
        {
            if (_sc == null) return;
            _sc.OnTakeoff -= Takeoff;
            _sc.OnLanded -= Landed;
            _sc.OnGrindStart -= GrindStart;
            _sc.OnGrindEnd -= GrindEnd;
            _sc.OnBail -= Bailed;
        }

        AudioSource Loop(AudioClip c, bool soft = false)
        {
            var go = gameObject;
            if (soft)
            {
                // Its own object so the roll's low-pass doesn't dull the
                // other sources.
                go = new GameObject("RollAudio");
                go.transform.SetParent(transform, false);
            }
            var src = go.AddComponent<AudioSource>();
            if (soft)
            {
                var lp = go.AddComponent<AudioLowPassFilter>();
                if (lp != null) lp.cutoffFrequency = 2200f;
            }
            // A missing clip still returns a disabled source, so Update can set volume and pitch
            // without null checks.
            if (c == null) { src.enabled = false; return src; }
            src.clip = c; src.loop = true; src.volume = 0f;
            src.spatialBlend = 0f; src.playOnAwake = false;
            src.Play();
            return src;
        }

        /// <summary>
        /// Zero while paused at timescale 0, which mutes the loops and any one-shot started then.
        /// </summary>
        float Master => Time.timeScale < 0.01f ? 0f : GameSettings.SfxVolume;

        void Shot(AudioClip c, float vol, float pitch = 1f)
        {
            if (c == null) return;
            _oneShot.pitch = pitch;
            _oneShot.PlayOneShot(c, vol * Master);
        }

        void JumpSound()
        {
            _lastJumpSound = Time.time;
            // The recorded set has no ollie sample, so the landing plays quietly as the pop.
            if (_realRoll) Shot(_land, 0.30f, Random.Range(0.97f, 1.05f));
            else Shot(_ollie, 0.7f, Random.Range(0.95f, 1.08f));
        }

        /// <summary>
        /// Update already plays the jump sound on the button press; this covers takeoffs without a
        /// fresh press, once per 0.5 s.
        /// </summary>
        void Takeoff() { if (Time.time - _lastJumpSound > 0.5f) JumpSound(); }

        void Landed(LandingInfo i)
        {
            // Drop from the highest point since leaving the ground; 3.5 units or more is full
            // loudness. A 1.75-unit drop gives a SmoothStep of 0.5 and a volume of about 0.54.
            float drop = Mathf.Max(0f, _peakY - transform.position.y);
            float norm = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(drop / 3.5f));
            Shot(_land, Mathf.Lerp(0.08f, 1f, norm), Random.Range(0.94f, 1.05f));
        }

        void GrindStart(Rail r) { _grinding = true; Shot(_grindEnd, 0.5f, 0.8f); }
        void GrindEnd() { _grinding = false; Shot(_grindEnd, 0.4f, 1.1f); }
        void Bailed()
        {
            _grinding = false;
            Shot(_bail, 1f, _realRoll ? Random.Range(0.6f, 0.72f) : Random.Range(0.92f, 1.05f));
        }

        void Update()
        {
            if (_sc.Grounded) _peakY = transform.position.y;
            else _peakY = Mathf.Max(_peakY, transform.position.y);

            bool jump = _sc.Input.jumpPressed || _sc.Input.jumpHeld;
            // Plays only on the press edge, while grounded and not paused.
            if (jump && !_prevJump && _sc.Grounded && Time.timeScale > 0.01f) JumpSound();
            _prevJump = jump;

            float master = Master;
            // Unscaled time keeps the fades independent of timescale changes.
            float dt = Time.unscaledDeltaTime;

            // Rolling hiss: on the ground and moving, a little quieter in a manual.
            bool rolling = _sc.Grounded && !_grinding;
            float spd = Mathf.Abs(_sc.ForwardSpeed);
            // Max(1, …) keeps a zero maxSpeed from dividing by zero; sn stays in 0..1.
            float sn = Mathf.Clamp01(spd / Mathf.Max(1f, _sc.maxSpeed));
            float rollTarget = rolling && spd > 0.4f
                ? Mathf.Lerp(0.04f, 0.2f, sn) * (_sc.ManualActive ? 0.8f : 1f)
                : 0f;
            // Fades at 3 per second, so the 0.2 roll ceiling is reached in about 0.07 s.
            _rollVol = Mathf.MoveTowards(_rollVol, rollTarget, dt * 3f);
            _rollSrc.volume = _rollVol * master;
            _rollSrc.pitch = Mathf.Lerp(0.7f, 1.25f, sn);

            // Grind truck: a steady hiss + squeal while on the rail
            float gTarget = _grinding ? 0.4f : 0f;
            _grindVol = Mathf.MoveTowards(_grindVol, gTarget, dt * (_grinding ? 8f : 5f));
            _grindSrc.volume = _grindVol * master;
            _grindSrc.pitch = Mathf.Lerp(0.85f, 1.3f, Mathf.Clamp01(_sc.Speed / Mathf.Max(1f, _sc.maxSpeed)))
                * (_realRoll ? 1.35f : 1f);

            // Push ticks at the speed-matched cadence
            if (_sc.Grounded && _sc.Input.throttle > 0.1f && spd < _sc.maxSpeed * 0.8f && Time.time >= _nextPush)
            {
                // Pushes come every 0.85 s from a standstill down to every 0.5 s at top speed, and
                // stop above 80% of maxSpeed.
                _nextPush = Time.time + Mathf.Lerp(0.85f, 0.5f, sn);
                Shot(_push, 0.55f, Random.Range(0.9f, 1.1f));
            }
        }

        // The file's own quiet lead-in before the thump: cut to the hit
        static AudioClip TrimLead(AudioClip c)
        {
            // Samples are interleaved per channel, so frame i, channel k is at d[i * ch + k].
            int ch = c.channels, n = c.samples;
            var d = new float[n * ch];
            c.GetData(d, 0);
            float peak = 0f;
            for (int i = 0; i < d.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(d[i]));
            int start = 0;
            for (int i = 0; i < n; i++)
            {
                bool on = false;
                for (int k = 0; k < ch; k++)
                    if (Mathf.Abs(d[i * ch + k]) > peak * 0.06f) { on = true; break; }
                // The first frame louder than 6% of the peak marks the hit. For a silent clip, no
                // frame passes, so start stays 0 and nothing is cut.
                if (on) { start = i; break; }
            }
            // Keeps 10 ms before the hit, e.g. 480 frames at 48 kHz, and never cuts before frame
            // 0.
            int keep = Mathf.Max(0, start - c.frequency / 100); // keep 10ms of breath
            var d2 = new float[(n - keep) * ch];
            System.Array.Copy(d, keep * ch, d2, 0, d2.Length);
            var t = AudioClip.Create("land_trim", n - keep, ch, c.frequency, false);
            t.SetData(d2, 0);
            return t;
        }

        // Synthesis helpers
        static float Noise(ref uint st)
        {
            // Fixed seeds make each synthesised sound identical on every run. The top 24 bits
            // scaled by 2^-23 and shifted by −1 give a value in [−1, 1).
            st = st * 1664525u + 1013904223u;
            return ((st >> 8) / 8388608f) - 1f;
        }

        static AudioClip Make(string name, float[] d, bool loop)
        {
            // Mono at the 32 kHz synth rate, one sample per array element.
            var c = AudioClip.Create(name, d.Length, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }

        // Real curated sample for `name` when present, procedural otherwise
        static AudioClip Get(string name, System.Func<AudioClip> synth)
        {
            var f = Resources.Load<AudioClip>("Sfx/" + name);
            return f != null ? f : synth();
        }

        static void Build()
        {
            // After a first Build, _roll is always non-null, since the synth fallback always
            // returns a clip.
            if (_roll != null) return;
            // Recorded samples first: the roll loop also serves as the
            // grind drag, and the landing doubles as the bail.
            var r1 = Resources.Load<AudioClip>("Sfx/roll1");
            var land = Resources.Load<AudioClip>("Sfx/land");
            // Both samples are needed for the recorded set; with either missing, every sound takes
            // the per-file path, where a found land file is used untrimmed.
            if (r1 != null && land != null)
            {
                _roll = r1;   // the hiss, under every kind of roll
                _land = TrimLead(land);
                _grind = r1;  // a dragging board is the same rubber on dust
                _bail = land;
                _realRoll = true;
                return;
            }

            // Otherwise each sound loads its own file from Resources/Sfx and
            // falls back to synthesis when that file is missing.

            // Rolling hiss: soft twice-lowpassed noise with a slow
            // pressure swell, so the loop has presence without fatigue
            _roll = Get("roll", () => {
                // 64000 samples is 2 s at 32 kHz. The swell (7 cycles) and wobble (60 cycles) both
                // fit whole cycles into the loop, so the wrap has no jump.
                int len = 64000;
                var d = new float[len];
                uint st = 12345;
                float prev = 0f, lp = 0f;
                var raw = new float[len];
                for (int i = 0; i < len; i++) raw[i] = Noise(ref st);
                // two passes so the first covers the second's filter ramp-up
                for (int pass = 0; pass < 2; pass++)
                    for (int i = 0; i < len; i++)
                    {
                        // Filter state carries from the first pass into the second, so the kept
                        // pass starts already settled.
                        lp += (raw[i] - lp) * 0.22f;
                        prev += (lp - prev) * 0.35f;
                        if (pass == 1) // keep only the seam-safe pass
                            d[i] = prev * 2.2f
                                * (0.8f + 0.2f * Mathf.Sin(i * Mathf.PI * 2f * 7f / len))
                                + Mathf.Sin(i * Mathf.PI * 2f * 60f / len) * 0.05f; // wobble, whole cycle
                    }
                return Make("roll", d, true);
            });

            // Push: filtered grit thump + a low sub thump
            _push = Get("push", () => {
                // 0.3 s at 32 kHz.
                int len = 9600;
                var d = new float[len];
                uint st = 777;
                float lp = 0f;
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)Rate;
                    float n = Noise(ref st);
                    lp += (n - lp) * 0.35f;
                    // About 17 ms of attack, then exponential decay.
                    float env = Mathf.Exp(-t * 9f) * Mathf.Clamp01(t * 60f);
                    float grit = lp * env;
                    // The sub comes in at 50 ms over a 12.5 ms ramp, after the grit.
                    float sub = Mathf.Sin(Mathf.PI * 2f * (95f - 40f * t) * t) * Mathf.Exp(-t * 16f) * 0.5f * Mathf.Clamp01((t - 0.05f) * 80f);
                    d[i] = grit * 1.4f + sub;
                }
                return Make("push", d, false);
            });

            // Ollie: quick pitched pop, sharper than a push
            _ollie = Get("ollie", () => {
                // 0.22 s at 32 kHz.
                int len = 7040;
                var d = new float[len];
                uint st = 4242;
                float lp = 0f;
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)Rate;
                    float n = Noise(ref st);
                    lp += (n - lp) * 0.7f;
                    float snap = lp * Mathf.Exp(-t * 90f);
                    float pop = Mathf.Sin(Mathf.PI * 2f * (210f - 700f * t) * t) * Mathf.Exp(-t * 28f) * 0.8f;
                    d[i] = Mathf.Clamp(snap * 0.9f + pop, -1f, 1f) * 0.9f;
                }
                return Make("ollie", d, false);
            });

            // Landing: hit + board ring + rumble
            _land = Get("land", () => {
                // 0.4 s at 32 kHz.
                int len = 12800;
                var d = new float[len];
                uint st = 99;
                float lp = 0f;
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)Rate;
                    float n = Noise(ref st);
                    lp += (n - lp) * 0.3f;
                    float thud = Mathf.Sin(Mathf.PI * 2f * (120f - 220f * t) * t) * Mathf.Exp(-t * 14f);
                    float board = lp * Mathf.Exp(-t * 18f) * (0.6f + 0.4f * Mathf.Sin(t * Mathf.PI * 2f * 38f));
                    d[i] = Mathf.Clamp(thud * 0.9f + board * 0.8f, -1f, 1f);
                }
                return Make("land", d, false);
            });

            // Grind loop: high-passed noise modulated a few times per second,
            // plus an oscillator whine - loops seamlessly (integer periods)
            _grind = Get("grind", () => {
                // One second of samples, so the 740, 1480 and 2210 Hz tones and the 9 Hz wobble
                // each complete whole cycles.
                int len = Rate;
                var d = new float[len];
                uint st = 31337;
                float hp = 0f, prev = 0f;
                for (int i = 0; i < len; i++)
                {
                    float n = Noise(ref st);
                    hp = 0.82f * (hp + n - prev); // one-pole high-pass
                    prev = n;
                    float band = hp;
                    float squeal = Mathf.Sin(i * Mathf.PI * 2f * 1480f / len) * 0.22f
                        + Mathf.Sin(i * Mathf.PI * 2f * 2210f / len) * 0.14f
                        + Mathf.Sin(i * Mathf.PI * 2f * 740f / len) * 0.12f;
                    float wob = 0.75f + 0.25f * Mathf.Sin(i * Mathf.PI * 2f * 9f / len);
                    d[i] = (band * 0.55f + squeal) * wob * 0.8f;
                }
                // seam: blend the first ~20ms into the end so the wrap doesn't click
                int blend = 640;
                for (int i = 0; i < blend; i++)
                {
                    float w = i / (float)blend;
                    d[i] = Mathf.Lerp(d[len - blend + i] * (1f - w) + d[i] * w, d[i], w);
                }
                return Make("grind", d, true);
            });

            // Grind end: short resonant ring-off
            _grindEnd = Get("grindEnd", () => {
                // 0.25 s at 32 kHz.
                int len = 8000;
                var d = new float[len];
                uint st = 5;
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)Rate;
                    float tone = (Mathf.Sin(Mathf.PI * 2f * 1760f * t) + 0.5f * Mathf.Sin(Mathf.PI * 2f * 2640f * t)) * Mathf.Exp(-t * 22f);
                    float scrape = Noise(ref st) * Mathf.Exp(-t * 120f);
                    d[i] = tone * 0.35f + scrape * 0.5f;
                }
                return Make("grindEnd", d, false);
            });

            // Bail: low wobble thump + a short klonk + scuffle
            _bail = Get("bail", () => {
                // 0.9 s at 32 kHz; the scuffle starts at 120 ms and is gated at 22 Hz.
                int len = 28800;
                var d = new float[len];
                uint st = 8080;
                float lp = 0f;
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)Rate;
                    float n = Noise(ref st);
                    lp += (n - lp) * 0.25f;
                    float thump = Mathf.Sin(Mathf.PI * 2f * (75f - 60f * t) * t) * Mathf.Exp(-t * 9f);
                    float scuffle = 0f;
                    if (t > 0.12f)
                    {
                        float s = t - 0.12f;
                        scuffle = lp * Mathf.Exp(-s * 5f) * (Mathf.Sin(s * Mathf.PI * 2f * 22f) > 0.2f ? 1f : 0.25f) * 0.9f;
                    }
                    float klonk = lp * Mathf.Exp(-t * 40f) * 1.3f;
                    d[i] = Mathf.Clamp(thump * 1.1f + scuffle + klonk, -1f, 1f);
                }
                return Make("bail", d, false);
            });
        }
    }
}
