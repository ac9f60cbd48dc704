/*
 * Scores and animates a skater's tricks by reacting to SkateController events and reading its
 * state every frame. Pressing a trick button in the air starts a timed flip or shove-it; a trick
 * that runs its full time adds an award to a pending list. A clean landing or a grind entry pays
 * that list into ScoreSystem, along with any big air or grab time, and the list is then cleared.
 * Grind and manual time accumulate per frame and pay when the grind or manual ends, while a bad
 * landing, bail or reset fails the combo. The same timers drive the deck spin, manual tilt, body
 * lean, crouch and bail tumble.
 */
using UnityEngine;

namespace Skate
{
    /// <summary>
    /// Air tricks (kickflip/heelflip/shove-it), manual, grind bonus, big air and
    /// grab — plus all the scoring reactions around the controller's events.
    ///
    /// On grind start, a flip trick that is at least halfway through
    /// auto-completes.
    /// </summary>
    [RequireComponent(typeof(SkateController))]
    public class TrickSystem : MonoBehaviour
    {
        /// <summary>
        /// None means no air trick is running; TrickActive, FinishTrick and the deck animation all
        /// key off it.
        /// </summary>
        public enum TrickKind { None, Kickflip, Heelflip, ShoveIt }

        [Header("Trick values")]
        public int kickflipPoints = 200;
        public int heelflipPoints = 200;
        public int shoveItPoints = 150;
        /// <summary>
        /// StartTrick uses this duration for both kickflip and heelflip; only the shove-it has its
        /// own.
        /// </summary>
        public float kickflipDuration = 0.55f;
        public float shoveItDuration = 0.6f;

        public int grabPointsPerSecond = 150;
        public float grabMinTime = 0.25f;
        public int grindBasePoints = 100;
        public int grindPointsPerSecond = 140;
        public int manualPointsPerSecond = 110;
        /// <summary>
        /// A manual shorter than this pays nothing when it ends.
        /// </summary>
        public float manualMinTime = 0.8f;

        public float bigAirMinTime = 1.1f;
        public int bigAirPointsPerSecond = 120;

        [Header("Visuals")]
        public Transform deck;
        public Transform body;
        [Tooltip("How far the body sinks on a bail / while grabbing. " +
                 "A character whose pivot is at its feet needs 0.")]
        public float bailDrop = 0.55f;
        /// <summary>
        /// While Grabbing, this is subtracted from the body's rest height, and the body eases
        /// toward that lowered target.
        /// </summary>
        public float grabDrop = 0.25f;

        SkateController _ctrl;
        ScoreSystem _score;

        /// <summary>
        /// Rest poses captured in Start; every animated offset is built from them, so a runtime
        /// change to the body or deck pose is overwritten.
        /// </summary>
        Vector3 _bodyBasePos;
        Quaternion _bodyBaseRot;
        Vector3 _deckBasePos;

        TrickKind _kind = TrickKind.None;
        /// <summary>
        /// _trickT counts up from zero, and FinishTrick runs once it reaches _trickDur.
        /// </summary>
        float _trickT, _trickDur;
        float _shoveDir = 1f;

        float _grabTime;
        float _grindTime;
        float _manualTime;
        /// <summary>
        /// A 0..1 blend eased at 6 per second, so the full manual tilt takes about 1/6 s.
        /// </summary>
        float _manualBlend;
        /// <summary>
        /// Bail tumble progress from 0 to 1; HandleBail zeroes it so each bail replays the tumble
        /// from its start.
        /// </summary>
        float _bailVisual;

        /// <summary>
        /// Awards earned during the current air, waiting to be paid; ResetAirTricks clears them
        /// whether or not they were paid.
        /// </summary>
        readonly System.Collections.Generic.List<
            System.Collections.Generic.KeyValuePair<string, int>> _pending =
                new System.Collections.Generic.List<
                    System.Collections.Generic.KeyValuePair<string, int>>();

        public bool TrickActive => _kind != TrickKind.None;
        public TrickKind CurrentTrick => _kind;
        public bool Grabbing { get; private set; }

        void Awake() => _ctrl = GetComponent<SkateController>();

        void Start()
        {
            _score = ScoreSystem.GetOrCreate();
            if (body != null)
            {
                _bodyBasePos = body.localPosition;
                _bodyBaseRot = body.localRotation;
            }
            if (deck != null)
                _deckBasePos = deck.localPosition;
        }

        void OnEnable()
        {
            if (_ctrl == null) _ctrl = GetComponent<SkateController>();
            // Each subscription is matched in OnDisable, so a disabled component stops scoring.
            _ctrl.OnLanded += HandleLanded;
            _ctrl.OnBail += HandleBail;
            _ctrl.OnTakeoff += HandleTakeoff;
            _ctrl.OnGrindStart += HandleGrindStart;
            _ctrl.OnGrindEnd += HandleGrindEnd;
            _ctrl.OnReset += HandleReset;
        }

        void OnDisable()
        {
            if (_ctrl == null) return;
            _ctrl.OnLanded -= HandleLanded;
            _ctrl.OnBail -= HandleBail;
            _ctrl.OnTakeoff -= HandleTakeoff;
            _ctrl.OnGrindStart -= HandleGrindStart;
            _ctrl.OnGrindEnd -= HandleGrindEnd;
            _ctrl.OnReset -= HandleReset;
        }

        // ------- events from the controller -------

        void HandleTakeoff()
        {
            // Leaving the ground clears leftovers from the previous air and ends any manual,
            // paying it if it lasted long enough.
            ResetAirTricks();
            EndManual();
        }

        void HandleLanded(LandingInfo info)
        {
            bool shouldBail = info.bad;
            // A trick still in _kind at touchdown never reached its duration, so it counts as a
            // bail.
            bool failedFlip = TrickActive; // airborne flip never finished
            Grabbing = false;

            if (_score != null && _score.Finished)
            {
                // The run is over — keep skating, forget the trick, score nothing.
                ResetAirTricks();
                return;
            }

            if (failedFlip || shouldBail)
            {
                _score?.FailCombo();
                _ctrl.Bail();
                ResetAirTricks();
                return;
            }

            // Example: 1.5 s of air × 120 = 180 points; less than 1.1 s pays nothing.
            if (info.airTime >= bigAirMinTime)
                _pending.Add(new System.Collections.Generic.KeyValuePair<string, int>(
                    "Big Air", Mathf.RoundToInt(info.airTime * bigAirPointsPerSecond)));

            // Example: a 0.5 s grab × 150 = 75 points.
            if (_grabTime >= grabMinTime)
                _pending.Add(new System.Collections.Generic.KeyValuePair<string, int>(
                    "Grab", Mathf.RoundToInt(_grabTime * grabPointsPerSecond)));

            // Paid in the order added: finished flips first, then Big Air, then Grab.
            foreach (var p in _pending)
                _score?.AddTrick(p.Key, p.Value);
            ResetAirTricks();
        }

        void HandleBail()
        {
            _score?.FailCombo();
            ResetAirTricks();
            // The manual is dropped with the failed combo, not paid into a new one.
            _manualTime = 0f;
            _grindTime = 0f;
            _bailVisual = 0f;
        }

        /// <summary>
        /// Grind entry pays the air like a landing, but it never bails and never pays Big Air; a
        /// trick less than half done is simply dropped by ResetAirTricks.
        /// </summary>
        void HandleGrindStart(Rail rail)
        {
            _grindTime = 0f;
            _grindRail = rail;
            // Flip tricks at least halfway through count as completed on grind entry.
            if (_kind != TrickKind.None && _trickT >= _trickDur * 0.5f)
                FinishTrick();
            if (_grabTime >= grabMinTime)
                _pending.Add(new System.Collections.Generic.KeyValuePair<string, int>(
                    "Grab", Mathf.RoundToInt(_grabTime * grabPointsPerSecond)));
            foreach (var p in _pending)
                _score?.AddTrick(p.Key, p.Value);
            ResetAirTricks();
        }

        void HandleGrindEnd()
        {
            // Grinds of 0.15 s or less pay nothing. Example: 1 s on a rail with multiplier 2 gives
            // (100 + 140) × 2 = 480.
            if (_grindTime > 0.15f)
            {
                // A named rail pays its own name and scales the award.
                string name = _grindRail != null && !string.IsNullOrEmpty(_grindRail.trickName)
                    ? _grindRail.trickName
                    : "Grind";
                float mult = _grindRail != null ? Mathf.Max(0.1f, _grindRail.pointsMultiplier) : 1f;
                _score?.AddTrick(name, Mathf.RoundToInt((grindBasePoints + _grindTime * grindPointsPerSecond) * mult));
            }
            _grindTime = 0f;
        }

        /// <summary>
        /// Set on grind start and left in place afterward; it is read only by HandleGrindEnd.
        /// </summary>
        Rail _grindRail;

        void HandleReset()
        {
            // Same as HandleBail, except that _bailVisual keeps its value.
            _score?.FailCombo();
            ResetAirTricks();
            // The manual is dropped with the failed combo, not paid into a new one.
            _manualTime = 0f;
            _grindTime = 0f;
        }

        void ResetAirTricks()
        {
            _kind = TrickKind.None;
            _trickT = 0f;
            _pending.Clear();
            _grabTime = 0f;
            Grabbing = false;
        }

        void EndManual()
        {
            // Example: a 2 s manual × 110 = 220 points.
            if (_manualTime >= manualMinTime)
                _score?.AddTrick("Manual", Mathf.RoundToInt(_manualTime * manualPointsPerSecond));
            _manualTime = 0f;
        }

        // ------- per-frame -------

        void Update()
        {
            float dt = Time.deltaTime;
            var input = _ctrl.Input;

            // Bail and any other state do no scoring work here.
            switch (_ctrl.State)
            {
                case SkateState.Air:
                    UpdateAir(input, dt);
                    break;
                case SkateState.Grind:
                    _grindTime += dt;
                    break;
                case SkateState.Ground:
                    UpdateManual(dt);
                    break;
            }

            // Mirrors the controller's bail state every frame.
            if (_score != null)
                _score.BailActive = _ctrl.State == SkateState.Bail;

            // Keep the combo held open while a line is still going.
            if (_score != null)
                _score.Hold(_ctrl.State == SkateState.Air || _ctrl.State == SkateState.Grind
                            || _ctrl.ManualActive || _ctrl.State == SkateState.Bail);

            // Visuals run every frame in every state, after the scoring updates.
            AnimateVisuals(dt);
        }

        void UpdateAir(SkateInput input, float dt)
        {
            // Only one trick at a time, so presses during a trick are ignored; if several are
            // pressed at once, kickflip wins over heelflip, and heelflip over shove-it.
            if (!TrickActive)
            {
                if (input.kickflipPressed) StartTrick(TrickKind.Kickflip);
                else if (input.heelflipPressed) StartTrick(TrickKind.Heelflip);
                else if (input.shoveitPressed)
                {
                    // Zero or a positive direction spins one way and a negative value the other.
                    _shoveDir = input.shoveitDir < 0f ? -1f : 1f;
                    StartTrick(TrickKind.ShoveIt);
                }
            }
            else
            {
                _trickT += dt;
                if (_trickT >= _trickDur) FinishTrick();
            }

            // Grab time only grows here, so it counts only while airborne.
            Grabbing = input.grabHeld;
            if (Grabbing) _grabTime += dt;
        }

        void UpdateManual(float dt)
        {
            if (_ctrl.ManualActive)
            {
                _manualTime += dt;
                return;
            }
            // The manual is paid on the first ground frame after ManualActive turns false.
            if (_manualTime > 0f) EndManual();
        }

        void StartTrick(TrickKind kind)
        {
            _kind = kind;
            _trickT = 0f;
            _trickDur = kind == TrickKind.ShoveIt ? shoveItDuration : kickflipDuration;
        }

        void FinishTrick()
        {
            switch (_kind)
            {
                case TrickKind.Kickflip:
                    _pending.Add(new System.Collections.Generic.KeyValuePair<string, int>("Kickflip", kickflipPoints));
                    break;
                case TrickKind.Heelflip:
                    _pending.Add(new System.Collections.Generic.KeyValuePair<string, int>("Heelflip", heelflipPoints));
                    break;
                case TrickKind.ShoveIt:
                    _pending.Add(new System.Collections.Generic.KeyValuePair<string, int>("Shove-it", shoveItPoints));
                    break;
            }
            // Clearing the kind lets another trick start later in the same air.
            _kind = TrickKind.None;
            _trickT = 0f;
        }

        // ------- visuals -------

        void AnimateVisuals(float dt)
        {
            // Deck: flips rotate the whole deck around its long axis, the
            // shove-it about its normal, and the manual lifts the tail.
            if (deck != null)
            {
                // SmoothStep eases the rotation in and out over the trick's length.
                float t = TrickActive ? Mathf.SmoothStep(0f, 1f, _trickT / _trickDur) : 0f;
                float flip = 0f, shoveAngle = 0f;
                // Kickflip and heelflip roll in opposite directions about the deck's z axis; the
                // shove-it turns it about y in the stored direction.
                if (_kind == TrickKind.Kickflip) flip = 360f * t;
                else if (_kind == TrickKind.Heelflip) flip = -360f * t;
                else if (_kind == TrickKind.ShoveIt) shoveAngle = 360f * t * _shoveDir;

                _manualBlend = Mathf.MoveTowards(_manualBlend, _ctrl.ManualActive ? 1f : 0f, dt * 6f);
                // At full blend the deck is pitched by -18 degrees and raised 5 cm.
                float manual = -18f * _manualBlend;

                // The rotation replaces the deck's local rotation outright rather than adding to
                // its rest rotation.
                deck.localRotation = Quaternion.Euler(manual, shoveAngle, flip);
                deck.localPosition = _deckBasePos + Vector3.up * (0.05f * _manualBlend);
            }

            // The deck is still animated when no body is assigned.
            if (body == null) return;

            // Body: on a bail it tips over, spins and slides to rest on the
            // ground; otherwise it crouches for a grab and leans into the turn.
            Quaternion baseRot = _bodyBaseRot;
            Vector3 basePos = _bodyBasePos;

            if (_ctrl.State == SkateState.Bail)
            {
                // Progress reaches 1 after 1.2 s. The tip finishes at k = 0.3 (0.36 s), and the
                // spin runs from k = 0.2 to 1.
                _bailVisual = Mathf.MoveTowards(_bailVisual, 1f, dt / 1.2f);
                float k = _bailVisual;
                // how far the tipping has got
                float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(k / 0.3f));
                // a spin that eases out towards the end
                float t = Mathf.Clamp01((k - 0.2f) / 0.8f);
                // The spin eases out: at t = 0.5 it has covered 0.75 of its 540 degrees.
                float spin = 1f - (1f - t) * (1f - t);
                // tip forward, then roll around the long axis
                Quaternion flip = Quaternion.Euler(0f, 0f, 540f * spin) * Quaternion.Euler(88f * up, 0f, 0f);

                // rotate about a point above the feet
                var pivot = new Vector3(0f, 0.9f, 0f);
                // A hop that peaks at 0.3 units when k = 0.15 and returns to zero at k = 0.3.
                float jump = Mathf.Sin(Mathf.PI * Mathf.Clamp01(k / 0.3f)) * 0.3f;
                // it slides forward while it tips, then comes to rest
                float slide = (1f - Mathf.Exp(-3f * k)) * 1.8f;

                // pivot - flip * pivot turns the body about a point 0.9 units above its base. A
                // 0.7 sink scaled by the tip, the hop, and a forward slide approaching 1.8 are
                // then added.
                basePos = _bodyBasePos + pivot - flip * pivot
                          + new Vector3(0f, jump - 0.7f * up, slide);
                baseRot = flip * _bodyBaseRot;

                // While bailing, the pose is set directly with no smoothing.
                body.localRotation = baseRot;
                body.localPosition = basePos;
            }
            else
            {
                // The tumble unwinds four times faster than it builds.
                _bailVisual = Mathf.MoveTowards(_bailVisual, 0f, dt * 4f);
                if (Grabbing) basePos += new Vector3(0f, -grabDrop, 0f);

                // lean into the current carve
                float steer = Mathf.Clamp(_ctrl.Input.steer, -1f, 1f);
                // Full steer leans the body 12 degrees, against the sign of the steer.
                Quaternion lean = Quaternion.Euler(0f, 0f, steer * -12f);
                // The factor 1 - exp(-14 dt) makes the easing independent of frame rate; at 60 fps
                // it moves about 21% of the remaining gap each frame.
                body.localRotation = Quaternion.Slerp(body.localRotation,
                                                      lean * _bodyBaseRot,
                                                      1f - Mathf.Exp(-14f * dt));
                body.localPosition = Vector3.Lerp(body.localPosition, basePos,
                                                  1f - Mathf.Exp(-14f * dt));
            }
        }
    }
}
