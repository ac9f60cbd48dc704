/*
 * Drives one rigidbody skater through four states (ground, air, grind and bail), with FixedUpdate
 * choosing one step per physics tick. Each tick first checks the kill height and the
 * forgiving-ramp stuck timer, then runs the bail or grind step; otherwise it raycasts for ground
 * and hands off to the ground or air mover before trying a grind and then a jump. Update merges
 * every registered input source into one SkateInput unless scripted input is set, masks it while
 * the score system locks input, and stamps jump presses so FixedUpdate can honour them later.
 * Shared timestamps (last grounded, jump press, ramp contact, upward touch) carry decisions across
 * ticks, and events report takeoff, landing, grind start and end, bail and reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Skate
{
    /// <summary>
    /// Arcade skateboarding movement.
    ///
    /// Two modes:
    ///   GROUND — snapped to whatever surface is below, no vertical physics,
    ///            direct velocity control. Feels like a vehicle, not a ball.
    ///   AIR    — normal gravity, nose tracks velocity. Lands by raycast, so
    ///            no fragile collision-event handling.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [DefaultExecutionOrder(-50)]
    public class SkateController : MonoBehaviour
    {
        // -- tuning -------------------------------------------------------
        [Header("Speed")]
        public float pushAcceleration = 9f;
        /// <summary>
        /// Pushing only adds speed while forward speed is below this. It is also the reference for
        /// speed01 in steering and for the grind wobble factor.
        /// </summary>
        public float maxSpeed = 14f;
        /// <summary>
        /// Metres per second of forward speed removed per second at full brake, moved toward zero
        /// so braking never reverses direction.
        /// </summary>
        public float brakeDeceleration = 14f;
        /// <summary>
        /// Applied as exp(-rollingDrag * dt), so 0.12 keeps about 89% of forward speed after one
        /// second of coasting.
        /// </summary>
        [Tooltip("Fraction of forward speed lost per second while rolling.")]
        public float rollingDrag = 0.12f;
        /// <summary>
        /// Exponential decay rate: at 9, a 0.02 s step keeps exp(-0.18), about 84%, of the sideways
        /// slip.
        /// </summary>
        [Tooltip("How fast sideways slip is removed. Higher = more planted.")]
        public float lateralGrip = 9f;

        [Header("Steering")]
        public float turnRateSlow = 150f;
        public float turnRateFast = 65f;

        [Header("Ollie")]
        [Tooltip("Jump speed of a plain tap of the jump button.")]
        public float ollieImpulse = 7.8f;
        /// <summary>
        /// Blended with ollieImpulse by a smoothstep of the charge fraction, so half a charge (0.35
        /// s) gives t = 0.5 and an impulse of 10.1.
        /// </summary>
        [Tooltip("Jump speed after holding the button for the full charge time.")]
        public float chargedImpulse = 12.4f;
        /// <summary>
        /// Also caps the stored charge, so holding longer adds nothing. JumpCharge01 and DoJump
        /// divide by at least 0.01, so zero here does not divide by zero.
        /// </summary>
        [Tooltip("Seconds of holding the jump button to reach the full charge.")]
        public float jumpChargeTime = 0.7f;
        [Tooltip("Extra push per second while crouching for a charged jump, and the top speed it can reach (x maxSpeed).")]
        public float chargePush = 8f;
        /// <summary>
        /// Multiplier on maxSpeed: with the defaults the charge push stops adding speed at 14 ×
        /// 1.25 = 17.5 m/s.
        /// </summary>
        public float chargeSpeedLimit = 1.25f;
        /// <summary>
        /// Scaled by the same smoothstep as the impulse and added along the flattened board
        /// heading, so a half charge adds 1.5 m/s.
        /// </summary>
        [Tooltip("Extra forward speed added on release of a fully charged jump.")]
        public float chargeLaunchBoost = 3f;
        /// <summary>
        /// Seconds after the last ground ray hit in which a jump still counts as grounded. DoJump
        /// resets the grounded time, so this window cannot give a second jump.
        /// </summary>
        public float coyoteTime = 0.1f;
        /// <summary>
        /// A press is remembered this long, so pressing just before landing still jumps. The same
        /// window lets a press end a grind with a jump.
        /// </summary>
        public float jumpBuffer = 0.12f;

        [Header("Ground")]
        public float rayOriginHeight = 0.35f;
        public float groundRayLength = 0.65f;
        /// <summary>
        /// ~0 sets every bit, so by default all layers are tested; trigger colliders are skipped by
        /// the raycast regardless.
        /// </summary>
        public LayerMask groundMask = ~0;
        /// <summary>
        /// Rate of the exponential slerp that lays the board on the surface: 1 - exp(-14 * 0.02)
        /// closes about 24% of the gap per 0.02 s step.
        /// </summary>
        public float alignSpeed = 14f;
        /// <summary>
        /// Acceleration pressed along the negative ground normal on every grounded step, added to
        /// whatever gravity the body already gets.
        /// </summary>
        public float stickForce = 8f;

        [Header("Air")]
        public float airTurnRate = 120f;
        /// <summary>
        /// AirMove adds only gravity × (multiplier − 1) as extra acceleration, so 1.6 adds 0.6 g on
        /// top of the body's own gravity.
        /// </summary>
        public float airGravityMultiplier = 1.6f;
        public float airLevelSpeed = 3f;
        [Tooltip("Nose-up angle (degrees) the board settles at while falling after a flat jump, so the back wheels land first.")]
        public float landingNoseUp = 9f;

        [Header("Ramps")]
        [Tooltip("After flying off a ramp the skater is pulled back to it, unless forward is held.")]
        public bool rampReturn = true;
        /// <summary>
        /// Acceleration against the flattened takeoff direction. It applies only while outward
        /// horizontal speed is above −rampReturnSpeed, so the pull stops once the skater heads back
        /// at 4 m/s.
        /// </summary>
        public float rampReturnAccel = 16f;
        public float rampReturnSpeed = 4f;
        /// <summary>
        /// Compared with the launch pitch, which BeginAir clamps to ±65°, so a value above 65 turns
        /// the pull-back off.
        /// </summary>
        [Tooltip("Smallest launch angle (degrees) at which a ramp pulls the skater back down onto itself.")]
        public float rampReturnMinPitch = 55f;
        /// <summary>
        /// At takeoff this, the minimum pitch, a ramp hit within 0.15 s and horizontal speed above
        /// 1 m/s must all hold.
        /// </summary>
        [Tooltip("Smallest upward speed (m/s) at which a ramp pulls the skater back.")]
        public float rampReturnMinRise = 5f;

        [Header("Manual")]
        public float manualMinSpeed = 2f;
        /// <summary>
        /// Added to rollingDrag in the same exponent, so at the defaults a manual loses about 24%
        /// of forward speed per second.
        /// </summary>
        public float manualExtraDrag = 0.15f;

        [Header("Grind")]
        [Tooltip("Distance from the skater to the top of a rail that still counts as 'on it'.")]
        public float grindReach = 1.6f;
        /// <summary>
        /// Floor for grind speed: entry speed is 95% of horizontal speed but never below this, and
        /// friction never drags it lower.
        /// </summary>
        public float grindMinSpeed = 3f;
        /// <summary>
        /// Metres per second lost per second along the rail, a linear loss rather than an
        /// exponential one.
        /// </summary>
        public float grindFriction = 0.6f;
        /// <summary>
        /// Checked against both rail headings, so a rail counts when travel is within this angle of
        /// either direction along it.
        /// </summary>
        [Tooltip("Max angle between travel direction and the rail to hop on.")]
        public float grindMaxAngle = 60f;
        /// <summary>
        /// With this on, releasing the grind button does not end a grind; with it off, release
        /// exits at once. Auto entry happens only in the air state.
        /// </summary>
        [Tooltip("Hop onto a rail automatically when airborne beside it, and stay on until the end or a jump. For controllers with no grind button; the phone controller turns this on while connected.")]
        public bool autoGrind = true;
        /// <summary>
        /// When off, GrindStep skips the balance update entirely, so balance never ends a grind.
        /// </summary>
        [Tooltip("Rails need balancing: left/right steering keeps the skater centred or he falls off.")]
        public bool grindBalance = true;
        /// <summary>
        /// Multiplied by a speed wobble factor, from 1.9 at standstill down to 0.65 at maxSpeed,
        /// before being used as the outward pull.
        /// </summary>
        [Tooltip("How fast the balance drifts away from centre (per second squared), growing with the offset.")]
        public float balanceInstability = 1.1f;
        /// <summary>
        /// With the default instability a centred board pulls only between about 0.36 and 1.05 per
        /// s², so full steer at 4.5 easily outweighs it near centre.
        /// </summary>
        [Tooltip("How strongly steering pulls the balance back (per second squared at full steer).")]
        public float balanceControl = 4.5f;
        /// <summary>
        /// A jump off a rail uses at least one second instead. The rail just left stays barred for
        /// a further 0.9 s beyond the cooldown.
        /// </summary>
        [Tooltip("Seconds after leaving a rail before any rail can be grabbed again.")]
        public float regrindCooldown = 0.2f;

        [Header("Landing and bail")]
        public float badUpAngle = 65f;
        /// <summary>
        /// Land folds the side angle into 0..90, so the default of 80 trips only when landing
        /// nearly sideways.
        /// </summary>
        public float badSideAngle = 80f;
        /// <summary>
        /// Seconds BailStep counts down before the skater is stood upright in the ground state.
        /// </summary>
        public float bailDuration = 1.7f;

        [Header("World")]
        public float killHeight = -15f;

        // -- state --------------------------------------------------------
        public SkateState State { get; private set; } = SkateState.Ground;
        /// <summary>
        /// True only in the ground state; coyote time does not count.
        /// </summary>
        public bool Grounded => State == SkateState.Ground;
        public bool ManualActive { get; private set; }
        /// <summary>
        /// Accumulated in FixedUpdate while airborne. Land copies it into LandingInfo before
        /// zeroing it.
        /// </summary>
        public float AirTime { get; private set; }
        /// <summary>
        /// Full 3D speed including vertical. ForwardSpeed below is the signed speed along the
        /// board, updated only by GroundMove.
        /// </summary>
        public float Speed => _rb != null ? _rb.linearVelocity.magnitude : 0f;
        public float ForwardSpeed { get; private set; }
        /// <summary>
        /// Set on grind entry and rail chaining; cleared by ExitGrind and Respawn.
        /// </summary>
        public Rail CurrentRail { get; private set; }
        public SkateInput Input => _input;

        // events
        public event System.Action OnTakeoff;
        /// <summary>
        /// Raised by Land once the state is Ground. A listener may call Bail, and Land checks the
        /// state afterwards so a bad landing does not bail twice.
        /// </summary>
        public event System.Action<LandingInfo> OnLanded;
        public event System.Action<Rail> OnGrindStart;
        public event System.Action OnGrindEnd;
        public event System.Action OnBail;
        public event System.Action OnReset;

        /// <summary>
        /// Each source gets the input written so far by ref, in the order added.
        /// </summary>
        private readonly List<ISkateInputSource> _sources = new List<ISkateInputSource>();
        private Rigidbody _rb;
        private SkateInput _input;
        /// <summary>
        /// True from a held jump press on the ground until release or leaving the ground; while
        /// true, GroundMove adds the charge push.
        /// </summary>
        private bool _charging;
        private float _charge;

        private Vector3 _groundNormal = Vector3.up;
        /// <summary>
        /// Times start at −10 so no coyote or buffer window is open at load.
        /// </summary>
        private float _lastGroundedTime = -10f;
        private float _lastJumpPressTime = -10f;
        private Ramp _groundRamp;
        /// <summary>
        /// Seconds spent pushing while nearly stopped on a forgiving ramp.
        /// </summary>
        private float _stuckT;
        /// <summary>
        /// Time of the last grind exit, used with the saved exit balance when a new grind starts
        /// within 4 s.
        /// </summary>
        private float _exitTime = -100f;
        /// <summary>
        /// Distance of the last ray hit from the ray origin, used to reject far hits while
        /// airborne.
        /// </summary>
        private float _groundDist;
        /// <summary>
        /// Time of the last collision contact whose normal points mostly up (y &gt; 0.3).
        /// </summary>
        private float _lastTouch;
        private float _exitBalance, _exitBalanceVel;
        /// <summary>
        /// Raw normal of the last ray hit; _groundNormal is a smoothed version of it.
        /// </summary>
        private Vector3 _hitNormal = Vector3.up;
        private float _lastRampTime = -10f;
        private bool _rampReturn;
        /// <summary>
        /// Unit horizontal velocity at takeoff, or zero when nearly stopped.
        /// </summary>
        private Vector3 _rampOut;
        private float _launchPitch;
        /// <summary>
        /// DetectGround reports no ground until this time, so a jump or grind exit is not caught as
        /// a landing straight away.
        /// </summary>
        private float _ignoreGroundUntil;
        private float _bailTimer;
        /// <summary>
        /// Frame of the last SetScriptedInput call, compared in LateUpdate.
        /// </summary>
        private int _scriptedFrame = -1;

        // grind
        private float _grindT;
        /// <summary>
        /// +1 moves the rail parameter from 0 toward 1 (start to end), −1 the other way; a
        /// parameter outside 0..1 means an end was passed.
        /// </summary>
        private float _grindDir;
        /// <summary>
        /// Metres per second along the rail, turned into parameter units by dividing by the rail
        /// length.
        /// </summary>
        private float _grindSpeed;

        /// <summary>Balance on a rail: 0 is centred. At ±1 the skater has fallen off.</summary>
        public float GrindBalance { get; private set; }
        public float BalanceVelocity => _balanceVel;
        private float _balanceVel;
        /// <summary>
        /// No grind can start before this time.
        /// </summary>
        private float _noGrindUntil;
        /// <summary>
        /// Rail most recently left; it stays barred a little longer than others.
        /// </summary>
        private Rail _lastRail;

        /// <summary>0..1 while crouching for a jump, for the charge bar.</summary>
        public float JumpCharge01 => _charging
            ? Mathf.Clamp01(_charge / Mathf.Max(0.01f, jumpChargeTime))
            : 0f;

        /// <summary>
        /// Ignores null and duplicates, so a source is read once per frame however often it is
        /// added.
        /// </summary>
        public void AddInputSource(ISkateInputSource s)
        {
            if (s != null && !_sources.Contains(s)) _sources.Add(s);
        }

        public void RemoveInputSource(ISkateInputSource s) => _sources.Remove(s);

        /// <summary>Lets test rigs drive the controller with scripted input.</summary>
        public bool scriptedInput;
        /// <summary>
        /// Once called, scriptedInput stays true, so polled sources are no longer read in Update.
        /// The frame stamp lets LateUpdate clear one-shot presses only on a later frame.
        /// </summary>
        public void SetScriptedInput(SkateInput input)
        {
            scriptedInput = true;
            _input = input;
            _scriptedFrame = Time.frameCount;
        }

        /// <summary>
        /// Rotation is frozen so physics never tips the body; all turning goes through
        /// MoveRotation. The spawn pose is recorded here, and the keyboard/gamepad source is always
        /// the first one read.
        /// </summary>
        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            if (GetComponent<SkateAudio>() == null) gameObject.AddComponent<SkateAudio>();
            _rb.constraints = RigidbodyConstraints.FreezeRotation;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            _spawnPos = transform.position;
            _spawnRot = transform.rotation;
            _sources.Add(new KeyboardGamepadSource());
        }

        private Vector3 _spawnPos;
        private Quaternion _spawnRot;

        private void Update()
        {
            if (!scriptedInput)
            {
                // A fresh input each frame, so presses from earlier frames do not linger for
                // polled sources.
                var got = new SkateInput();
                for (int i = 0; i < _sources.Count; i++) _sources[i].Read(ref got);
                _input = got;
            }

            // While the score system locks input the skater keeps rolling, but
            // his own controls do nothing.
            if (ScoreSystem.InputLocked)
            {
                _input.throttle = 0;
                _input.steer = 0;
                _input.jumpPressed = false;
                _input.grindHeld = false;
                _input.manualHeld = false;
            }

            // Presses are stamped rather than acted on, so TryJump and GrindStep in FixedUpdate
            // can honour them within the jump buffer even if no physics step ran this frame.
            if (_input.jumpPressed) _lastJumpPressTime = Time.time;
            if (_input.resetPressed) Respawn();
        }

        private void LateUpdate()
        {
            // A scripted source is provided fresh every fixed step, so consume its
            // one-shot presses once a tick has seen them. Polled sources refresh in
            // Update, so clearing there would eat the press before FixedUpdate saw it.
            if (scriptedInput && Time.frameCount > _scriptedFrame) _input.ClearPressed();
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;

            // Respawn resets state and pose, so nothing else runs this step.
            if (transform.position.y < killHeight) { Respawn(); return; }

            // Stuck on a forgiving ramp while pushing: respawn after two seconds.
            if (_groundRamp != null && _groundRamp.forgiving &&
                State == SkateState.Ground && _input.throttle > 0.3f && Speed < 0.5f)
                _stuckT += dt;
            else _stuckT = 0f;
            // At 0.02 s steps this takes just over 100 consecutive stuck steps; any step that
            // breaks the condition zeroes the timer.
            if (_stuckT > 2f)
            {
                _stuckT = 0f;
                Respawn();
                return;
            }

            // Bail and grind steps replace ground detection and movement, and return before the
            // grind and jump checks.
            if (State == SkateState.Bail) { BailStep(dt); return; }

            if (State == SkateState.Grind) { GrindStep(dt); return; }

            bool grounded = DetectGround();

            // While airborne, a ground hit well below the board without any recent
            // upward-facing contact is not a landing yet.
            if (grounded && State == SkateState.Air)
            {
                // The allowed gap grows on steep hits: flat ground (normal y = 1) allows 0.35, a
                // 60° slope (y = 0.5) allows 0.7. A hit beyond that plus 0.1 m with no upward
                // contact in the last 0.06 s is not a landing.
                float reach = 0.35f / Mathf.Max(0.35f, _hitNormal.y);
                if (_groundDist > reach + 0.1f && Time.time - _lastTouch > 0.06f)
                    grounded = false;
            }

            if (grounded)
            {
                // Land may call Bail, so the state is checked again before moving on the ground.
                if (State == SkateState.Air) Land();
                if (State == SkateState.Bail) return;   // bad landing already bailed
                State = SkateState.Ground;
                GroundMove(dt);
            }
            else
            {
                if (State == SkateState.Ground) BeginAir();
                AirTime += dt;
                AirMove(dt);
            }

            // A grind is tried after moving, and a successful grab skips the jump for this step.
            if (TryEnterGrind()) return;
            TryJump(dt);
        }

        // -- ground detection --------------------------------------------

        private bool DetectGround()
        {
            // The ray points straight down in world space, not along the board, so a tilted board
            // still looks for ground directly below.
            Vector3 origin = transform.position + Vector3.up * rayOriginHeight;
            if (Time.time < _ignoreGroundUntil ||
                !Physics.Raycast(origin, Vector3.down, out RaycastHit hit,
                    groundRayLength, groundMask, QueryTriggerInteraction.Ignore))
                return false;
            // The early return above leaves the stored distance and normals from the previous hit
            // untouched.
            _groundDist = hit.distance;

            _hitNormal = hit.normal;
            // A halfway slerp per hit smooths the normal across mesh edges; two hits close 75% of
            // a sudden change.
            _groundNormal = Vector3.Slerp(_groundNormal, hit.normal, 0.5f).normalized;
            _lastGroundedTime = Time.time;
            // The ramp is looked up on the hit collider or its parents; any ramp hit refreshes the
            // ramp time used by takeoff and landing rules.
            _groundRamp = hit.collider != null ? hit.collider.GetComponentInParent<Ramp>() : null;
            if (_groundRamp != null) _lastRampTime = Time.time;
            return true;
        }

        private void BeginAir()
        {
            State = SkateState.Air;
            AirTime = 0f;
            ManualActive = false;
            // Right after riding a ramp, the launch pitch is the steeper of the
            // board's pitch and the velocity's pitch; otherwise the board's own.
            Vector3 hv = Vector3.ProjectOnPlane(_rb.linearVelocity, Vector3.up);
            // Asin of forward.y gives the board's pitch in degrees, positive nose-up.
            float boardPitch = Mathf.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Climb angle of the velocity; the 0.01 floor keeps a straight-up velocity at about
            // 90° instead of dividing by zero.
            float velPitch = Mathf.Atan2(_rb.linearVelocity.y,
                Mathf.Max(0.01f, hv.magnitude)) * Mathf.Rad2Deg;
            bool recent = Time.time - _lastRampTime < 0.15f;
            // Leaving a ramp with the board at 40° but velocity climbing at 55° gives 55, which
            // meets the default ramp-return minimum.
            _launchPitch = Mathf.Clamp(recent ? Mathf.Max(boardPitch, velPitch) : boardPitch,
                -65f, 65f);
            _rampReturn = rampReturn && Time.time - _lastRampTime < 0.15f &&
                _launchPitch >= rampReturnMinPitch &&
                _rb.linearVelocity.y > rampReturnMinRise && hv.magnitude > 1f;
            // A zero vector here disables the pull-back force in AirMove.
            _rampOut = hv.sqrMagnitude > 0.01f ? hv.normalized : Vector3.zero;
            OnTakeoff?.Invoke();
        }

        private void Land()
        {
            Vector3 v = Vector3.ProjectOnPlane(_rb.linearVelocity, Vector3.up);
            float sideAngle = 0f;
            // Below 2 m/s of horizontal speed the side angle stays 0, as the travel direction is
            // too short to compare.
            if (v.magnitude > 2f)
            {
                sideAngle = Vector3.Angle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), v);
                // Riding backwards counts as aligned: 170° folds to 10°.
                if (sideAngle > 90f) sideAngle = 180f - sideAngle;
            }

            var info = new LandingInfo
            {
                airTime = AirTime,
                upAngle = Vector3.Angle(transform.up, _groundNormal),
                sideAngle = sideAngle,
                speed = _rb.linearVelocity.magnitude,
            };
            // The forgiving ramp's underside: constant, broad contact.
            info.bad = info.upAngle > badUpAngle || info.sideAngle > badSideAngle;
            // Each later rule overwrites the earlier result: a forgiving ramp clears it, other
            // ramps judge the side angle alone, then a hop under 0.35 s or a landing within 0.4 s
            // of ramp contact is judged by side angle alone, even on a forgiving ramp, and a
            // finished run clears it.
            if (_groundRamp != null && _groundRamp.forgiving)
                info.bad = false;
            else if (_groundRamp != null)
                info.bad = info.sideAngle > badSideAngle;
            // A mere hop over a bump is always clean — only a real launch or
            // riding a ramp can give a bad landing.
            if (AirTime < 0.35f || Time.time - _lastRampTime < 0.4f)
                info.bad = info.sideAngle > badSideAngle;
            if (ScoreSystem.Instance != null && ScoreSystem.Instance.Finished)
                info.bad = false;

            State = SkateState.Ground;
            // Clearing here keeps a later flight from inheriting this flight's pull-back.
            _rampReturn = false;
            OnLanded?.Invoke(info);
            if (info.bad && State != SkateState.Bail) Bail();
            AirTime = 0f;
        }

        // -- ground movement ---------------------------------------------

        private void GroundMove(float dt)
        {
            // Board direction projected onto the surface.
            Vector3 dir = Vector3.ProjectOnPlane(transform.forward, _groundNormal).normalized;
            // Fallback when the board points along the normal, so the direction is never zero.
            if (dir.sqrMagnitude < 0.0001f)
                dir = Vector3.ProjectOnPlane(Vector3.forward, _groundNormal).normalized;

            Vector3 vel = _rb.linearVelocity;
            // Velocity is split into the part along the normal, kept as is, the forward part along
            // the board and the sideways slip; only the last two are shaped.
            Vector3 normalComp = _groundNormal * Vector3.Dot(vel, _groundNormal);
            Vector3 planar = vel - normalComp;

            float fwd = Vector3.Dot(planar, dir);
            Vector3 lat = planar - dir * fwd;

            ManualActive = _input.manualHeld && Mathf.Abs(fwd) > manualMinSpeed;

            float speed01 = Mathf.Clamp01(Mathf.Abs(fwd) / maxSpeed);
            float turnRate = Mathf.Lerp(turnRateSlow, turnRateFast, speed01);
            if (ManualActive) turnRate *= 0.7f;
            // Steering is weaker while standing still.
            float steerPower = Mathf.Clamp01(Mathf.Abs(fwd) / 1.5f) * 0.6f + 0.4f;
            float yaw = _input.steer * turnRate * steerPower * dt;

            // The same yaw turns the travel direction here and the body rotation below, so
            // velocity and nose stay together.
            dir = Quaternion.AngleAxis(yaw, _groundNormal) * dir;

            // Throttle only adds while below maxSpeed; rolling backwards, a push first slows the
            // board.
            if (_input.throttle > 0 && fwd < maxSpeed) fwd += pushAcceleration * _input.throttle * dt;
            // Crouching for a jump also digs in and drives, so you lean forward
            // into the speed your charged jump will take off with.
            if (_charging && fwd < maxSpeed * chargeSpeedLimit) fwd += chargePush * dt;
            // MoveTowards stops at zero, so braking halts but never reverses.
            if (_input.brake > 0) fwd = Mathf.MoveTowards(fwd, 0f, brakeDeceleration * _input.brake * dt);

            // Drag is exponential, so it scales with speed and never flips the sign.
            fwd *= Mathf.Exp(-(rollingDrag + (ManualActive ? manualExtraDrag : 0f)) * dt);
            lat *= Mathf.Exp(-lateralGrip * dt);

            // Rebuilt from the turned direction, so a turn redirects existing speed instead of
            // leaving it behind.
            _rb.linearVelocity = dir * fwd + lat + normalComp;
            _rb.AddForce(-_groundNormal * stickForce, ForceMode.Acceleration);

            // Signed, so a board rolling backwards reports a negative value.
            ForwardSpeed = fwd;

            // Nose follows our travel direction yawwise; roll and pitch are
            // laid flat against the surface so we don't tumble on slopes and
            // transitions. The turn has to be applied to the rotation cumulatively
            // — setting it from the body's own rotation each FixedUpdate would
            // snap it straight back to where a stationary rigidbody never moved.
            Quaternion turned = Quaternion.AngleAxis(yaw, _groundNormal) * _rb.rotation;
            // FromToRotation tilts the turned rotation's up onto the ground normal while keeping
            // its yaw; the slerp eases toward it at alignSpeed.
            Quaternion target = Quaternion.FromToRotation(turned * Vector3.up, _groundNormal) * turned;
            _rb.MoveRotation(Quaternion.Slerp(turned, target, 1f - Mathf.Exp(-alignSpeed * dt)));
        }

        // -- air movement ------------------------------------------------

        /// <summary>Extra gravity, ramp pull-back, air steering and pitch tracking
        /// while airborne.</summary>
        private void AirMove(float dt)
        {
            // Extra gravity first. The ramp pull-back below pushes against the takeoff direction
            // only while throttle is under 0.3.
            _rb.AddForce(Physics.gravity * (airGravityMultiplier - 1f), ForceMode.Acceleration);

            // Flown off a ramp at an angle: pull back to it unless going forward,
            // so the skater lands back on the ramp instead of flying off it.
            if (_rampReturn && _input.throttle < 0.3f &&
                _rampOut.sqrMagnitude > 0.01f &&
                Vector3.Dot(Vector3.ProjectOnPlane(_rb.linearVelocity, Vector3.up), _rampOut) > -rampReturnSpeed)
                _rb.AddForce(-_rampOut * rampReturnAccel, ForceMode.Acceleration);

            Quaternion rot = _rb.rotation;
            // Yaw is applied to the body's current rotation, so air turning accumulates across
            // steps.
            rot = Quaternion.AngleAxis(_input.steer * airTurnRate * dt, Vector3.up) * rot;

            Vector3 heading = Vector3.ProjectOnPlane(rot * Vector3.forward, Vector3.up);
            // Fallback when the nose points straight up or down: the flattened up vector serves as
            // heading.
            if (heading.sqrMagnitude < 0.0001f) heading = Vector3.ProjectOnPlane(rot * Vector3.up, Vector3.up);
            heading.Normalize();

            // A pitched launch tracks the velocity's angle, capped at the takeoff
            // angle; a flat one holds its pitch. Both ease nose-up while falling.
            float pitch = _launchPitch;
            // A launch of 6° or more nose-up without pull-back follows the velocity's climb angle,
            // clamped between 0 and the launch pitch. A near-flat launch keeps its pitch. A
            // nose-down launch or a pull-back flight holds the launch pitch with no nose-up
            // easing.
            if (_launchPitch >= 6f && !_rampReturn)
            {
                Vector3 v = _rb.linearVelocity;
                pitch = Mathf.Clamp(
                    Mathf.Atan2(v.y, Mathf.Max(0.01f, new Vector2(v.x, v.z).magnitude)) * Mathf.Rad2Deg,
                    0f, _launchPitch);
                pitch += landingNoseUp * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, -2.5f, v.y));
            }
            else if (Mathf.Abs(_launchPitch) < 6f)
            {
                pitch += landingNoseUp * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, -2.5f, _rb.linearVelocity.y));
            }
            // Rotating the heading by −pitch about up × heading, the board's right, raises the
            // nose for a positive pitch.
            Quaternion target = Quaternion.LookRotation(
                Quaternion.AngleAxis(-pitch, Vector3.Cross(Vector3.up, heading)) * heading,
                Vector3.up);
            // 1 - exp(-12 * 0.02) closes about 21% of the gap to the target pitch per 0.02 s step.
            rot = Quaternion.Slerp(rot, target, 1f - Mathf.Exp(-12f * dt));
            _rb.MoveRotation(rot);

            // The normal drifts 10% toward world up per air step, so a coyote-time jump or a
            // landing check uses a normal easing back to level.
            _groundNormal = Vector3.Slerp(_groundNormal, Vector3.up, 0.1f);
        }

        // -- jump --------------------------------------------------------

        private void TryJump(float dt)
        {
            // Coyote time lets a jump start in the air state shortly after leaving the ground.
            bool grounded = State == SkateState.Ground ||
                            Time.time - _lastGroundedTime <= coyoteTime;

            if (_charging)
            {
                // Leaving the ground mid-charge cancels it without jumping.
                if (!grounded) { _charging = false; _charge = 0f; return; }

                // Release while still grounded fires the jump with whatever charge was built.
                if (_input.jumpHeld)
                    _charge = Mathf.Min(_charge + dt, jumpChargeTime);
                else
                    DoJump();
            }
            else
            {
                bool wantsJump = Time.time - _lastJumpPressTime <= jumpBuffer;
                if (!wantsJump || !grounded) return;

                // Consumes the press so it cannot fire again on the next step.
                _lastJumpPressTime = -10f;
                // A press still held becomes a charge, and only from the ground state, not during
                // coyote time; otherwise the jump fires at once.
                if (_input.jumpHeld && State == SkateState.Ground)
                {
                    _charging = true;
                    _charge = 0f;
                }
                else
                {
                    DoJump();
                }
            }
        }

        private void DoJump()
        {
            // Smoothstep of the charge fraction blends tap and charged impulse.
            float t = _charging ? Mathf.Clamp01(_charge / Mathf.Max(0.01f, jumpChargeTime)) : 0f;
            // Smoothstep of the fraction: t = 0.25 becomes about 0.156, t = 1 stays 1.
            t = t * t * (3f - 2f * t);
            _charging = false;
            _charge = 0f;

            Vector3 v = _rb.linearVelocity;
            // Downward speed is dropped first, so a coyote jump while falling still gets the full
            // impulse.
            if (v.y < 0f) v.y = 0f;
            // The impulse follows the ground normal, so on a slope the jump leans out from the
            // surface.
            v += _groundNormal * Mathf.Lerp(ollieImpulse, chargedImpulse, t);

            // A fully charged jump also rockets the skater forward.
            Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            v += fwd * (chargeLaunchBoost * t);

            _rb.linearVelocity = v;
            _lastJumpPressTime = -10f;
            _lastGroundedTime = -10f;
            // Ground detection is off for 0.15 s so the ray, which still reaches the surface, does
            // not land the skater at once.
            _ignoreGroundUntil = Time.time + 0.15f;
            // During coyote time the state is already Air, so takeoff is not raised a second time.
            if (State == SkateState.Ground) BeginAir();
        }

        // -- grind ---------------------------------------------------------

        private bool TryEnterGrind()
        {
            // Needs the grind button, or auto grind while airborne, and the cooldown must be over.
            if (!(_input.grindHeld || (autoGrind && State == SkateState.Air)) ||
                Time.time < _noGrindUntil) return false;

            // Direction the board is moving, flattened.
            Vector3 travel = Vector3.ProjectOnPlane(_rb.linearVelocity, Vector3.up);
            float speed = travel.magnitude;
            // Below 1.5 m/s of horizontal speed there is no travel direction worth matching.
            if (speed < 1.5f) return false;

            Rail best = null;
            float reach = grindReach;
            float bestT = 0f;

            // Keeps the nearest qualifying rail: reach shrinks to each accepted distance, so later
            // rails must be closer still.
            foreach (var rail in Rail.All)
            {
                // The last rail stays barred 0.9 s longer than the others.
                if (rail == _lastRail && Time.time < _noGrindUntil + 0.9f) continue;
                if (rail.manualOnly && !_input.grindHeld) continue;

                // The returned value becomes the grind parameter, measured from a point 0.2 m
                // above the pivot.
                float t = rail.Project(transform.position + Vector3.up * 0.2f, out Vector3 proj);
                Vector3 top = proj + Vector3.up * rail.radius;
                // Distance is measured from the pivot to the rail's top, the point the skater will
                // ride on.
                float d = Vector3.Distance(transform.position, top);
                if (d >= reach) continue;

                Vector3 candidateDir = Vector3.ProjectOnPlane(rail.Direction, Vector3.up).normalized;
                if (candidateDir.sqrMagnitude < 1e-4f) continue;

                // Either heading may be taken, matching whichever way the skater
                // is moving along the rail.
                if (Vector3.Angle(travel, candidateDir) > grindMaxAngle &&
                    Vector3.Angle(travel, -candidateDir) > grindMaxAngle) continue;

                best = rail; reach = d; bestT = t;
            }

            if (best == null) return false;

            CurrentRail = best;
            _grindT = bestT;

            Vector3 railDir = Vector3.ProjectOnPlane(best.Direction, Vector3.up).normalized;
            // Travel with the rail direction rides from start to end; against it, the other way.
            _grindDir = Vector3.Dot(travel, railDir) >= 0f ? 1f : -1f;
            // Entering at 10 m/s gives 9.5; at 2 m/s the floor of 3 applies.
            _grindSpeed = Mathf.Max(speed * 0.95f, grindMinSpeed);

            State = SkateState.Grind;
            ManualActive = false;
            _rb.linearVelocity = Vector3.zero;
            // A kinematic body ignores forces, so GrindStep alone places it with MovePosition.
            _rb.isKinematic = true;

            // Right of the riding direction, used to turn sideways travel across the rail into
            // initial drift.
            Vector3 right = Vector3.Cross(Vector3.up,
                Vector3.ProjectOnPlane(best.Direction, Vector3.up) * _grindDir);
            // Grabbing the rail fresh gives an unstable board: start it drifting a
            // little to one side.
            GrindBalance = 0f;
            // The initial drift is up to ±0.15 from sideways travel across the rail, plus a random
            // ±0.15.
            _balanceVel = Mathf.Clamp(Vector3.Dot(travel.normalized, right), -1f, 1f) * 0.15f
                + (Random.value - 0.5f) * 0.3f;
            // A quick re-grind during a live combo keeps 80% of the previous exit balance, capped
            // at ±0.8, and 90% of its drift speed.
            if (Time.time - _exitTime < 4f && ScoreSystem.Instance != null &&
                ScoreSystem.Instance.ComboLive)
            {
                GrindBalance = Mathf.Clamp(_exitBalance * 0.8f, -0.8f, 0.8f);
                _balanceVel = _exitBalanceVel * 0.9f;
            }
            OnGrindStart?.Invoke(best);
            return true;
        }

        private void GrindStep(float dt)
        {
            Rail r = CurrentRail;
            // Without a rail the grind cannot continue, so it ends as a plain exit.
            if (r == null) { ExitGrind(false); return; }

            // Linear friction, never below the minimum grind speed.
            _grindSpeed = Mathf.Max(grindMinSpeed, _grindSpeed - grindFriction * dt);
            // 8 m/s on a 4 m rail advances the parameter by 0.04 in a 0.02 s step.
            _grindT += _grindDir * _grindSpeed * dt / Mathf.Max(0.01f, r.length);

            // The jump is checked before balance, so a buffered jump off the rail beats a fall on
            // the same step.
            if (Time.time - _lastJumpPressTime <= jumpBuffer) { ExitGrind(true); return; }

            // Balance: the offset pushes itself further out and steering works
            // against it. Past ±1 he's off.
            //
            // The instability grows as the ride slows: a fast grind barely
            // wobbles, a slow one tips over easily.
            if (grindBalance)
            {
                // At zero speed the wobble factor is 1.9; at maxSpeed it is 0.65.
                float speedWobble = Mathf.Lerp(1.9f, 0.65f, Mathf.Clamp01(_grindSpeed / maxSpeed));
                float unstable = balanceInstability * speedWobble;
                // The outward pull grows with the offset: at balance 0.5 it is unstable × 1.5, at
                // 0.9 it is unstable × 2.3.
                float pull = unstable * (0.5f + Mathf.Abs(GrindBalance) * 2f)
                    * (GrindBalance >= 0f ? 1f : -1f);
                // Near centre, drift the way the balance is already moving.
                if (Mathf.Abs(GrindBalance) < 0.02f)
                    pull = Mathf.Sign(_balanceVel == 0f ? 1f : _balanceVel) * unstable * 0.5f;
                // Full steer adds balanceControl, so the player steers against the drift.
                _balanceVel += (pull + _input.steer * balanceControl) * dt;
                // Light damping keeps the balance speed from growing without limit.
                _balanceVel *= Mathf.Exp(-0.8f * dt);
                GrindBalance += _balanceVel * dt;
                // Bail runs ExitGrind first, so the body is dynamic again before bailing.
                if (Mathf.Abs(GrindBalance) >= 1f) { Bail(); return; }
            }

            // Without auto grind, releasing the button ends the grind.
            if (!_input.grindHeld && !autoGrind) { ExitGrind(false); return; }
            // Passing either end tries to chain onto an adjoining rail before letting go.
            if (_grindT < 0f || _grindT > 1f)
            {
                if (!ChainToNextRail()) { ExitGrind(false); return; }
                r = CurrentRail;
            }

            // The body sits on the rail's top: the point at the parameter raised by the radius.
            Vector3 p = r.PointAt(_grindT) + Vector3.up * r.radius;
            Vector3 tan = Vector3.ProjectOnPlane(r.Direction * _grindDir, Vector3.up).normalized;
            _rb.MovePosition(p);
            // Skipped for a vertical rail, where the flattened tangent is near zero.
            if (tan.sqrMagnitude > 1e-4f)
                _rb.MoveRotation(Quaternion.LookRotation(tan, Vector3.up));
        }

        /// <summary>Carries a grind across the joint when the rail runs on into a
        /// neighbour, instead of kicking the skater off the end — like walking
        /// from one paving stone onto the next.</summary>
        private bool ChainToNextRail()
        {
            // Without a current rail there is nothing to chain from.
            Rail cur = CurrentRail;
            if (cur == null) return false;

            // How far off the end the skater has gone, in metres along travel.
            float overshoot = (_grindT > 1f ? _grindT - 1f : -_grindT) * cur.length;
            // The joint is the end the skater is moving toward.
            Vector3 joint = _grindDir > 0 ? cur.End : cur.Start;
            Vector3 heading = cur.Direction * _grindDir;

            Rail next = null;
            // Only rails with an end within 0.4 m of the joint count.
            float bestGap = 0.4f;   // beyond this it's not a joint, it's a different rail
            bool useStart = true;

            foreach (var r in Rail.All)
            {
                // Rails chain only to others of the same manual-only kind.
                if (r == cur || r.manualOnly != cur.manualOnly) continue;
                float gapToStart = Vector3.Distance(r.Start, joint);
                float gapToEnd = Vector3.Distance(r.End, joint);
                float gap = Mathf.Min(gapToStart, gapToEnd);
                if (gap >= bestGap) continue;

                // Whichever end of the candidate is nearer the joint is where the skater enters,
                // and travel runs away from that end.
                bool startIsJoint = gapToStart <= gapToEnd;
                Vector3 dir = startIsJoint ? r.Direction : -r.Direction;
                // Keep the heading roughly — a rail joined at a hard angle isn't
                // something to track round.
                if (Vector3.Angle(heading, dir) > 35f) continue;

                // Among candidates within the gap and the 35° limit, the smallest gap wins.
                next = r;
                bestGap = gap;
                useStart = startIsJoint;
            }

            if (next == null) return false;

            CurrentRail = next;
            _grindDir = useStart ? 1f : -1f;
            // Overshoot carries onto the new rail: 0.1 m past the end onto a 2 m rail starts 0.05
            // from the joint end, clamped to the rail.
            float fromJoint = Mathf.Clamp01(overshoot / Mathf.Max(0.01f, next.length));
            _grindT = useStart ? fromJoint : 1f - fromJoint;
            return true;
        }

        private void ExitGrind(bool withJump)
        {
            Rail r = CurrentRail;
            // Exits along the riding direction, or along the board when there is no rail.
            Vector3 exit = r != null ? r.Direction * _grindDir : transform.forward;

            _rb.isKinematic = false;
            Vector3 v = exit * _grindSpeed;
            // Downward speed is dropped, so leaving a descending rail does not dive.
            if (v.y < 0f) v.y = 0f;
            if (withJump) v += Vector3.up * (ollieImpulse * 1.05f);
            _rb.linearVelocity = v;
            // A plain exit nudges the body 0.4 m along the exit direction.
            if (!withJump && r != null) _rb.position += exit.normalized * 0.4f;

            _lastRail = r;
            // Zero launch pitch makes the flight use the flat-launch case, easing nose-up while
            // falling.
            _launchPitch = 0f;
            _noGrindUntil = Time.time + (withJump ? Mathf.Max(regrindCooldown, 1f) : regrindCooldown);
            // Saved for a quick re-grind in a live combo, which can inherit this balance.
            _exitBalance = GrindBalance;
            _exitBalanceVel = _balanceVel;
            _exitTime = Time.time;
            GrindBalance = 0f;
            CurrentRail = null;
            State = SkateState.Air;
            AirTime = 0f;
            _lastJumpPressTime = -10f;
            // Ground is ignored for 0.2 s so the rail's own surface is not taken as a landing.
            _ignoreGroundUntil = Time.time + 0.2f;
            OnGrindEnd?.Invoke();
        }

        // -- bail --------------------------------------------------------

        public void Bail()
        {
            // Re-entrant calls while already bailing do nothing.
            if (State == SkateState.Bail) return;
            // ExitGrind restores a dynamic body and raises the grind end before the bail; its air
            // state is then replaced.
            if (State == SkateState.Grind) ExitGrind(false);
            State = SkateState.Bail;
            ManualActive = false;
            _bailTimer = bailDuration;
            OnBail?.Invoke();
        }

        private void BailStep(float dt)
        {
            Vector3 v = _rb.linearVelocity;
            // Horizontal speed decays by exp(-3 dt), losing about 95% per second; vertical speed
            // is left alone.
            float d = Mathf.Exp(-3f * dt);
            v.x *= d; v.z *= d;
            _rb.linearVelocity = v;

            _bailTimer -= dt;
            if (_bailTimer > 0f) return;

            // Only the yaw survives the stand-up; pitch and roll are levelled.
            Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            _rb.MoveRotation(Quaternion.LookRotation(fwd.normalized, Vector3.up));
            // Ground is set directly, and clearing the ignore timer lets the next raycast decide
            // whether he is really on the ground.
            State = SkateState.Ground;
            _ignoreGroundUntil = 0f;
        }

        // -- collisions and respawn --------------------------------------

        private void OnCollisionStay(Collision c)
        {
            // One upward-facing contact is enough, so the loop stops at the first.
            for (int i = 0; i < c.contactCount; i++)
            {
                if (c.GetContact(i).normal.y > 0.3f) { _lastTouch = Time.time; break; }
            }
        }

        /// <summary>
        /// Entry contacts refresh the touch time the same way.
        /// </summary>
        private void OnCollisionEnter(Collision c) => OnCollisionStay(c);


        public void Respawn()
        {
            // Leave a grind first, so the body is not left kinematic and pinned
            // to the rail.
            if (State == SkateState.Grind) { _rb.isKinematic = false; CurrentRail = null; }
            // The body is made dynamic in every case.
            _rb.isKinematic = false;
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            // Both the rigidbody and the transform are set so each reports the spawn pose straight
            // away.
            _rb.position = _spawnPos;
            _rb.rotation = _spawnRot;
            transform.SetPositionAndRotation(_spawnPos, _spawnRot);
            State = SkateState.Ground;
            AirTime = 0f;
            // The ground normal restarts level, so the first ground step does not inherit a slope.
            _groundNormal = Vector3.up;
            ManualActive = false;
            OnReset?.Invoke();
        }

        /// <summary>Re-bases the respawn point.</summary>
        public void SetSpawn(Vector3 pos, Quaternion rot) { _spawnPos = pos; _spawnRot = rot; }
    }
}
