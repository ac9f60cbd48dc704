using UnityEngine;

namespace Skate.Motion
{
    /// <summary>
    /// Turns low-pass filtered phone motion into an input source for SkateController.
    ///
    ///   roll the phone sideways             -> steer
    ///   lean it forward                     -> push
    ///   lean it back past manualDeg         -> manual
    ///   a sharp upward jolt                 -> pop
    ///   after a pop, roll the edge          -> kickflip or heelflip
    ///   after a pop, turn it flat           -> shove-it
    ///
    /// All angles are measured against the phone's orientation at the moment the
    /// game starts (or when Recalibrate is called), so it works whatever way up the
    /// phone is placed.
    /// </summary>
    public class MotionGestureMapper : ISkateInputSource
    {
        // ----- tunables -----
        public float steerDeadDeg = 4f;
        public float steerFullDeg = 24f;
        public float pushDeadDeg = 5f;
        public float pushFullDeg = 20f;
        public float manualDeg = 18f;
        [Tooltip("Upward acceleration, in g, that counts as a pop.")]
        public float popG = 0.9f;
        [Tooltip("Smallest change of roll or yaw (degrees) after a pop that counts as a trick: below it nothing happens.")]
        public float trickDeadDeg = 2.5f;
        [Tooltip("Yaw slower than this (degrees per second) is hand drift and is not counted.")]
        public float yawRateDeadDeg = 4f;
        [Tooltip("Yaw counts this many times more than roll when the two compete: rolling the wrist is common, yawing is deliberate.")]
        public float yawWeight = 2.5f;
        [Tooltip("Seconds between the first clear movement and the choice, so roll and yaw can both show up and the bigger wins.")]
        public float decisionTime = 0.18f;
        [Tooltip("Seconds after a pop in which a trick can still be started.")]
        public float trickWindow = 1f;
        [Tooltip("Seconds right after the pop ignored, because the pop itself shakes the phone.")]
        public float trickSettle = 0.15f;
        public float popCooldown = 0.35f;

        public float smoothing = 14f;

        public int calibrationSamples = 30;

        public bool Calibrated { get; private set; }

        public string LastEvent { get; private set; } = "";

        public float RollDeg { get; private set; }
        public float PitchDeg { get; private set; }
        public float YawRateDeg { get; private set; }
        public float TwistDeg { get; private set; }

        /// <summary>Count of events (pops and tricks) so far.</summary>
        public int EventSeq { get; private set; }

        float _steer, _throttle;
        bool _manual;
        bool _pop, _kick, _heel, _shove;
        float _shoveDir = 1f;
        float _popCool;

        float _window;
        float _yawSum;
        float _rollBase;
        bool _settled;
        bool _trickDone;
        float _decide = -1f;

        void Event(string name)
        {
            LastEvent = name;
            EventSeq++;
        }

        int _calCount;
        Vector3 _calSum;
        Vector3 _neutral = new Vector3(0f, 0f, -1f);

        public void Recalibrate()
        {
            Calibrated = false;
            _calCount = 0;
            _calSum = Vector3.zero;
        }

        public void Feed(in MotionSample s, float dt)
        {
            Vector3 g = new Vector3(s.gx, s.gy, s.gz);
            // A gravity vector shorter than 0.1 has no direction. Such samples are dropped before
            // any work, so they count toward neither calibration nor the timers.
            if (g.sqrMagnitude < 0.01f) return;
            g.Normalize();

            if (!Calibrated)
            {
                _calSum += g;
                if (++_calCount >= calibrationSamples)
                {
                    // Neutral is the mean of the unit gravity vectors, renormalised.
                    _neutral = (_calSum / _calCount).normalized;
                    Calibrated = true;
                }
                return;
            }

            // Angles of gravity relative to the neutral pose, read after turning the neutral pose
            // onto flat (0, 0, -1), so a tilt reads both ways whichever way up the phone is held.
            Vector3 gn = Quaternion.FromToRotation(_neutral, new Vector3(0f, 0f, -1f)) * g;
            float roll = Mathf.Asin(Mathf.Clamp(gn.x, -1f, 1f));
            float pitch = Mathf.Asin(Mathf.Clamp(gn.y, -1f, 1f));
            RollDeg = roll * Mathf.Rad2Deg;
            PitchDeg = pitch * Mathf.Rad2Deg;

            // This keeps smoothing the same at any frame rate. With smoothing 14 and dt 0.016, k =
            // 1 - e^-0.224 ≈ 0.20. The Max keeps k above zero when dt is zero.
            float k = 1f - Mathf.Exp(-smoothing * Mathf.Max(dt, 0.001f));

            _steer = Mathf.Lerp(_steer, Axis(RollDeg, steerDeadDeg, steerFullDeg), k);
            // Clamp01 drops backward lean, so leaning back never gives throttle. Past manualDeg it
            // gives a manual instead.
            _throttle = Mathf.Lerp(_throttle, Mathf.Clamp01(Axis(PitchDeg, pushDeadDeg, pushFullDeg)), k);
            _manual = PitchDeg < -manualDeg;

            _popCool -= dt;
            _window -= dt;

            // The gyroscope gives how the phone is turning, about its own axes;
            // its component along gravity is how fast the nose swings flat.
            Vector3 W = new Vector3(s.rx, s.ry, s.rz);
            YawRateDeg = Vector3.Dot(W, -g) * Mathf.Rad2Deg;   // how fast the nose swings, around the gravity axis

            Vector3 A = new Vector3(s.ax, s.ay, s.az);
            float upward = Vector3.Dot(A, -g);    // toward the sky
            // popCooldown stops one jolt from firing several pops. Each pop restarts the trick
            // window and clears the last trick's state.
            if (upward > popG && _popCool <= 0f)
            {
                _pop = true;
                _popCool = popCooldown;
                _window = trickWindow;
                Event("pop");
                _yawSum = 0f;
                _trickDone = false;
                _settled = false;
            }

            // A pop arms a choice between a flick at the board and one across it.
            // Nothing fires until the wrist has clearly chosen one of the two, so
            // the player can rotate and flex and the bigger movement wins.
            if (_window > 0f && !_trickDone && trickWindow - _window > trickSettle)
            {
                if (!_settled)
                {
                    _settled = true;
                    _yawSum = 0f;
                    // Roll is measured from here, not from the pop, so the roll the pop shakes in
                    // is not counted.
                    _rollBase = RollDeg;
                    _decide = -1f;
                }

                // Slow yaw is hand drift and is ignored.
                if (Mathf.Abs(YawRateDeg) > yawRateDeadDeg)
                    _yawSum += YawRateDeg * dt;

                float rollDelta = RollDeg - _rollBase;
                TwistDeg = _yawSum;

                // A _decide of -1 means the timer has not started. It starts at the first roll or
                // yaw past trickDeadDeg.
                if (_decide < 0f && Mathf.Max(Mathf.Abs(rollDelta), Mathf.Abs(_yawSum)) > trickDeadDeg)
                    _decide = 0f;

                if (_decide >= 0f)
                {
                    _decide += dt;
                    if (_decide >= decisionTime)
                    {
                        _trickDone = true;
                        // Roll wins only at yawWeight times the yaw or more. With roll 10° and yaw
                        // 5°, 10 < 12.5, so it is a shove-it.
                        if (Mathf.Abs(rollDelta) >= Mathf.Abs(_yawSum) * yawWeight)
                        {
                            if (rollDelta > 0f) { _heel = true; Event("heelflip"); }
                            else                { _kick = true; Event("kickflip"); }
                        }
                        else
                        {
                            _shoveDir = _yawSum > 0f ? 1f : -1f;
                            _shove = true; Event("shove-it");
                        }
                    }
                }
            }
        }

        static float Axis(float deg, float dead, float full)
        {
            float a = Mathf.Abs(deg);
            if (a <= dead) return 0f;
            // full must exceed dead. Values run linearly from 0 at dead to ±1 at full: roll 14°
            // with 4/24 gives (14 - 4) / 20 = 0.5.
            return Mathf.Sign(deg) * Mathf.Clamp01((a - dead) / (full - dead));
        }

        public void Read(ref SkateInput input)
        {
            if (!Calibrated) return;

            // Steer is added to the other sources and clamped, while throttle takes the larger, so
            // the phone and other inputs combine.
            input.steer = Mathf.Clamp(input.steer + _steer, -1f, 1f);
            input.throttle = Mathf.Max(input.throttle, _throttle);
            if (_manual) input.manualHeld = true;

            if (_pop) input.jumpPressed = true;
            if (_kick) input.kickflipPressed = true;
            if (_heel) input.heelflipPressed = true;
            if (_shove) { input.shoveitPressed = true; input.shoveitDir = _shoveDir; }

            // One-shot flags are cleared here, so each pop or trick reaches only one Read.
            _pop = _kick = _heel = _shove = false;
        }
    }
}
