using UnityEngine;

namespace Skate
{
    /// <summary>
    /// Hand-posed lean, knee and arm values for the skater, driven by the rider's state.
    ///
    /// The body is crouched and leaning forward while riding, gathered into a tuck in the air,
    /// braced with the arms out on a rail, and slung against the turn going round a corner.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class SkaterPose : MonoBehaviour
    {
        public SkateController controller;
        public TrickSystem tricks;
        public Animator animator;

        [Tooltip("Key poses. Empty = Resources/SkaterPoses.")]
        public SkaterPoseSet poses;

        [Header("Feel")]
        public float response = 10f;
        [Tooltip("Extra forward lean at full speed.")] public float speedLean = 0.3f;
        [Tooltip("Knee flex of the neutral stance, on top of the pose's bend.")] public float kneeBend = 0.12f;
        [Tooltip("How far the arms shake when the rail balance gets bad.")] public float railTremble = 0.22f;
        [Tooltip("How much the arms react to the speed of the rail balance moving.")] public float balanceVelocityArms = 0.9f;

        [Header("Feet")]
        [Tooltip("Where the middle of the feet sits across the deck (0 = the centre line).")] public float footCentreX;
        [Tooltip("Height of the sole of the feet above the Body origin (the deck top).")] public float footHeight = 0.15f;
        [Tooltip("How far the foot bones sit above the soles of the shoes.")] public float soleOffset = 0.04f;

        public PoseValues Current { get; private set; } = new PoseValues();
        public float Bend => Current.bend;
        public float LeftArm => Current.armLUp;
        public float RightArm => Current.armRUp;

        readonly System.Collections.Generic.Dictionary<string, int> _muscle = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// The first posed frame jumps straight to the target instead of easing in from the
        /// PoseValues defaults.
        /// </summary>
        bool _snap = true;
        /// <summary>
        /// While set, LateUpdate leaves the pose alone; Preview and Apply still pose.
        /// </summary>
        public bool driven;

        HumanPoseHandler _handler;
        HumanPose _pose;
        float[] _neutral;

        Transform _lf, _rf, _lt, _rt;
        float _steer, _airTime, _pop, _land;
        bool _wasAir;

        void Awake() { Setup(); }
        void OnEnable() { Hook(true); }
        void OnDisable() { Hook(false); }

        void Hook(bool on)
        {
            if (controller == null) controller = GetComponentInParent<SkateController>();
            if (controller == null) return;
            // Removing first means the calls from Setup and OnEnable never subscribe twice.
            // Removing a handler that is not attached does nothing.
            controller.OnTakeoff -= OnTakeoff;
            if (on) controller.OnTakeoff += OnTakeoff;
        }

        /// <summary>Takeoff: the body blends into the pop pose.</summary>
        void OnTakeoff() { _pop = 1f; }

        void Setup()
        {
            if (animator == null) animator = GetComponentInChildren<Animator>();
            if (controller == null) controller = GetComponentInParent<SkateController>();
            if (tricks == null) tricks = GetComponentInParent<TrickSystem>();
            if (poses == null) poses = SkaterPoseSet.Load();
            // Without a human avatar, _handler stays null, and LateUpdate and Apply retry Setup on
            // every call until it succeeds.
            if (animator == null || animator.avatar == null || !animator.avatar.isHuman) return;

            // The skater's body is posed through the humanoid muscle space: pose handlers work
            // in it directly, it is rotation-agnostic, and it keeps the skeleton's own shape.
            animator.enabled = false;
            _handler = new HumanPoseHandler(animator.avatar, animator.transform);
            _handler.GetHumanPose(ref _pose);
            // A copy taken once. Every D offset is measured from it, so writes to _pose.muscles
            // never drift the baseline.
            _neutral = (float[])_pose.muscles.Clone();

            string[] names = HumanTrait.MuscleName;
            // D and M skip any name that is not in this table.
            for (int i = 0; i < names.Length; i++) _muscle[names[i]] = i;

            // The foot bones: what stands on the board, so where the feet actually are.
            _lf = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            _rf = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            _lt = animator.GetBoneTransform(HumanBodyBones.LeftToes);
            _rt = animator.GetBoneTransform(HumanBodyBones.RightToes);

            Hook(true);
        }

        /// <summary>Pushes a deviation from the neutral pose through the muscle space.</summary>
        void D(string name, float delta)
        {
            if (!_muscle.TryGetValue(name, out int i)) return;
            // An absolute value from neutral, so deltas never accumulate from frame to frame. The
            // result is clamped to the muscle range of -1 to 1.
            _pose.muscles[i] = Mathf.Clamp(_neutral[i] + delta, -1f, 1f);
        }

        /// <summary>Replaces a muscle that the neutral pose does not use (shoulders).</summary>
        void M(string name, float v)
        {
            if (!_muscle.TryGetValue(name, out int i)) return;
            _pose.muscles[i] = Mathf.Clamp(v, -1f, 1f);
        }

        /// <summary>
        /// DefaultExecutionOrder(100) makes this run after default-order LateUpdates, so the pose
        /// it writes is applied last.
        /// </summary>
        void LateUpdate()
        {
            if (driven) return; // the timeline owns the pose

            // Set up late if the animator was not ready yet.
            if (_handler == null) { Setup(); if (_handler == null) return; }

            float dt = Time.deltaTime;
            // After takeoff, _pop falls from 1 to 0 in about 0.29 s. A full landing jolt fades in
            // about 0.42 s.
            _pop = Mathf.MoveTowards(_pop, 0f, dt * 3.5f);
            _land = Mathf.MoveTowards(_land, 0f, dt * 2.4f);

            // The target wanders as the rider does things (steering, landing); easing the output
            // towards it is what keeps a turn or a landing from snapping the limbs across.
            PoseValues target = Target(dt, out bool grind);

            // At response 10 and 60 fps this closes about 15% of the gap per frame.
            float blend = 1f - Mathf.Exp(-response * dt);
            // Arms reorganise much faster than the body carries the rider into a corner.
            float armBlend = 1f - Mathf.Exp(-(grind ? 34f : 22f) * dt);
            if (_snap) { blend = armBlend = 1f; _snap = false; }

            var c = Current;
            c.bend = Mathf.Lerp(c.bend, target.bend, blend);
            c.lean = Mathf.Lerp(c.lean, target.lean, blend);
            // Rail sway uses rate 16, so on default settings the body follows the balance faster
            // than the rest of the pose.
            c.sway = Mathf.Lerp(c.sway, target.sway, 1f - Mathf.Exp(-(grind ? 16f : response) * dt));
            c.legSpread = Mathf.Lerp(c.legSpread, target.legSpread, blend);
            c.forearm = Mathf.Lerp(c.forearm, target.forearm, armBlend);
            c.armLUp = Mathf.Lerp(c.armLUp, target.armLUp, armBlend);
            c.armRUp = Mathf.Lerp(c.armRUp, target.armRUp, armBlend);
            c.armLFront = Mathf.Lerp(c.armLFront, target.armLFront, armBlend);
            c.armRFront = Mathf.Lerp(c.armRFront, target.armRFront, armBlend);

            Apply();
        }

        PoseValues Target(float dt, out bool grind)
        {
            grind = false;
            var ps = poses;
            float steer = 0f, throttle = 0f, speed = 0f;
            float railBalance = 0f, change = 0f;

            if (controller != null)
            {
                steer = controller.Input.steer;
                throttle = controller.Input.throttle;
                // Pump speed is modest; it is the rider's running speed that reads.
                speed = Mathf.Clamp01(controller.ForwardSpeed / 12f);
                // Smoothed steer shapes the turn pose; raw steer drives the rail counter-balance.
                _steer = Mathf.Lerp(_steer, steer, 1f - Mathf.Exp(-6f * dt));
            }

            PoseValues target;
            bool airborne = false;

            // Without a controller, the ground pose is used with zero input.
            switch (controller != null ? controller.State : SkateState.Ground)
            {
                case SkateState.Air:
                {
                    airborne = true;
                    _airTime += dt;
                    _wasAir = true;
                    // Tuck in over the first part of the flight, or at once while grabbing.
                    float want = tricks != null && tricks.Grabbing ? 1f
                               : Mathf.SmoothStep(0f, 1f, (_airTime - 0.12f) / 0.35f);
                    target = PoseValues.Lerp(ps.airOpen, ps.airTuck, want);
                    break;
                }
                case SkateState.Grind:
                {
                    grind = true;
                    railBalance = Mathf.Clamp(controller.GrindBalance, -1f, 1f);
                    change = controller.BalanceVelocity; // the rail is moving the rider
                    // Negative balance blends towards grindLeft by |balance|; positive balance
                    // blends towards grindRight.
                    target = railBalance < 0f ? PoseValues.Lerp(ps.grindCenter, ps.grindLeft, -railBalance)
                                              : PoseValues.Lerp(ps.grindCenter, ps.grindRight, railBalance);
                    break;
                }
                case SkateState.Bail:
                    target = ps.bail;
                    break;
                default:
                {
                    // Leaning into the turn: the body goes down low and the arms come out to
                    // balance before the legs have had time to re-point the board.
                    var into = _steer < 0f ? ps.turnLeft : ps.turnRight;
                    float strength = Mathf.Abs(_steer);
                    // The lean goes with the speed: a fast rider carves deep, a slow one
                    // barely shifts off the centre line.
                    float effort = strength * (0.15f + 0.85f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.95f, speed)));
                    // At standstill the body takes half the stick; at full speed it takes all of
                    // it.
                    target = PoseValues.Lerp(ps.stand, into, strength * (0.5f + 0.5f * speed));
                    // The arms follow a committed carve, not every nudge of the stick.
                    var arms = PoseValues.Lerp(ps.stand, into, effort);
                    target.armLUp = arms.armLUp;
                    target.armRUp = arms.armRUp;
                    target.armLFront = arms.armLFront;
                    target.armRFront = arms.armRFront;
                    target.forearm = arms.forearm;
                    break;
                }
            }

            if (!airborne)
            {
                // The jolt of landing eases off rather than snapping back.
                if (_wasAir)
                {
                    // Landing strength grows with flight time: a 0.35 s flight gives 0.7, and 0.7
                    // s or more gives 1.
                    _land = Mathf.Clamp01(0.4f + (_airTime / 0.7f) * 0.6f);
                    _wasAir = false;
                }
                _airTime = 0f;
            }

            // The bail case returns the pose-set object itself, so it is copied before the edits
            // below would change the key pose.
            target = target.Clone();
            target.lean += speed * speedLean + throttle * 0.05f;
            if (controller != null && controller.ManualActive) target.lean -= 0.25f; // wheelie lean

            // The crouch comes up with the jump charge and the takeoff.
            float charge = controller != null ? controller.JumpCharge01 : 0f;
            // Any charge at all blends at least 35% towards the pop pose.
            if (charge > 0.001f) target = PoseValues.Lerp(target, ps.pop, Mathf.Max(0.35f, charge));
            if (_pop > 0.001f) target = PoseValues.Lerp(target, ps.pop, _pop);
            if (_land > 0.001f) target = PoseValues.Lerp(target, ps.landing, _land);

            if (grind)
            {
                // The shake grows faster and wider as the balance gets worse.
                float severity = Mathf.Clamp01(Mathf.Abs(railBalance) * 1.4f);
                // Frequency rises from 14 to 24 rad/s. Amplitude rises from 0.05 to 0.05 +
                // railTremble, reached at |balance| of about 0.71.
                float tremble = Mathf.Sin(Time.time * (14f + severity * 10f)) * (0.05f + railTremble * severity);
                // Capped at ±0.8 and applied with opposite signs, so one arm rises as the other
                // drops.
                float counter = Mathf.Clamp(change * balanceVelocityArms - steer * 0.35f, -0.8f, 0.8f);
                target.armLUp += counter + tremble;
                target.armRUp += -counter - tremble;
            }
            else if (!airborne)
            {
                // arms drift with the stride; in the air they hold still
                float sway = Mathf.Sin(Time.time * 1.7f) * 0.05f * speed;
                target.armLUp += sway;
                target.armRUp -= sway;
            }

            return target;
        }

        /// <summary>Applies a pose directly (from the preview editor) without smoothing.</summary>
        public void Preview(PoseValues v)
        {
            // Writes Current, so the next LateUpdate eases on from this pose unless driven is set.
            Current.CopyFrom(v);
            Apply();
        }

        public void Apply()
        {
            if (_handler == null) { Setup(); if (_handler == null) return; }
            var v = Current;
            // One deviation table, mirrored for the right.
            foreach (string side in new[] { "Left", "Right" })
            {
                bool left = side == "Left";
                D(side + " Upper Leg Front-Back", -v.bend * 0.55f);
                D(side + " Upper Leg In-Out", v.legSpread);
                // kneeBend applies even at bend 0, so the stance never locks the knees.
                D(side + " Lower Leg Stretch", -(kneeBend + v.bend * 0.8f));
                D(side + " Foot Up-Down", v.bend * 0.2f);
                float up = left ? v.armLUp : v.armRUp;
                // Below zero the arm moves from rest towards hanging down, above zero towards
                // fully raised.
                if (_muscle.TryGetValue(side + " Arm Down-Up", out int ai))
                {
                    float rest = _neutral[ai];
                    // -1 maps to -0.88, 0 to rest and +1 to fully raised. Example: rest 0.2 gives
                    // 0.2 - 1.08 = -0.88 at up = -1.
                    _pose.muscles[ai] = Mathf.Clamp(up < 0f
                        ? rest + up * (rest + 0.88f)
                        : rest + up * (1f - rest), -1f, 1f);
                }
                D(side + " Arm Front-Back", (left ? v.armLFront : v.armRFront) * 0.9f);
                D(side + " Forearm Stretch", v.forearm);
                // Shoulders come in with the arms, progressively, once the arm is raised high.
                M(side + " Shoulder Down-Up", Mathf.Clamp01(up - 0.4f) * 1.2f);
            }
            D("Spine Front-Back", -(0.08f + v.lean + v.bend * 0.2f));
            D("Chest Front-Back", -(0.05f + v.lean * 0.5f));
            D("Spine Left-Right", v.sway * 0.45f);
            D("Chest Left-Right", v.sway * 0.3f);

            // Bone positions read after this call reflect the new pose.
            _handler.SetHumanPose(ref _pose);

            // After posing, the body is set down until its feet sit on the board and shifted
            // sideways so the feet are centred across the deck.
            float low = float.MaxValue;
            float sideways = 0f;
            int feet = 0;
            foreach (var t in new[] { _lf, _rf, _lt, _rt })
            {
                if (t == null) continue;
                // Both feet and both toes are taken in this object's space; the lowest one sets
                // the drop.
                var p = transform.InverseTransformPoint(t.position);
                low = Mathf.Min(low, p.y);
                sideways += p.x;
                feet++;
            }
            if (low < float.MaxValue)
            {
                // Example: lowest bone at 0.30, soleOffset 0.04 and footHeight 0.15 give a drop of
                // 0.11. A negative drop raises the body.
                float drop = low - soleOffset - footHeight;
                // This moves the animator's transform, not this one, so the frame the feet are
                // measured in stays put.
                animator.transform.position -= transform.up * drop;
            }
            if (feet > 0)
            {
                // The mean x of the bones found is moved onto footCentreX.
                float across = sideways / feet - footCentreX;
                animator.transform.position -= transform.right * across;
            }
        }

    }

    /// <summary>
    /// One key stance: how deep the body is carrying itself, how far forward, and where each
    /// arm is. Values are normalised muscle deviations from the neutral pose.
    /// </summary>
    [System.Serializable]
    public class PoseValues
    {
        [Tooltip("Torso lean sideways, towards the left (+) or right (-) hip.")] public float sway;
        [Tooltip("Knee/hip flex (0 = standing, 1 = deep crouch).")] public float bend = 0.18f;
        [Tooltip("Torso lean forward (+) or back (-).")] public float lean = 0.1f;
        [Tooltip("Left arm: -1 down, 0 out to the side, +1 up.")] public float armLUp = -0.45f;
        [Tooltip("Right arm: -1 down, 0 out to the side, +1 up.")] public float armRUp = -0.45f;
        [Tooltip("Left arm forward (+) / back (-).")] public float armLFront = 0.1f;
        [Tooltip("Right arm forward (+) / back (-).")] public float armRFront = 0.1f;
        [Tooltip("Elbow bend (negative = bent).")] public float forearm = -0.35f;
        [Tooltip("How far apart the feet are.")] public float legSpread = 0.1f;

        public PoseValues() { }

        public PoseValues(float bend, float lean, float sway, float armLUp, float armRUp, float armLFront, float armRFront,
                          float forearm = -0.35f, float legSpread = 0.1f)
        {
            this.bend = bend; this.lean = lean; this.sway = sway;
            this.armLUp = armLUp; this.armRUp = armRUp;
            this.armLFront = armLFront; this.armRFront = armRFront;
            this.forearm = forearm; this.legSpread = legSpread;
        }

        /// <summary>
        /// A memberwise copy is a full copy, since every field is a float.
        /// </summary>
        public PoseValues Clone() => (PoseValues)MemberwiseClone();

        public void CopyFrom(PoseValues o)
        {
            bend = o.bend; lean = o.lean; sway = o.sway;
            armLUp = o.armLUp; armRUp = o.armRUp;
            armLFront = o.armLFront; armRFront = o.armRFront;
            forearm = o.forearm; legSpread = o.legSpread;
        }

        public static PoseValues Lerp(PoseValues a, PoseValues b, float t)
        {
            // Clamped, so a blend never overshoots either key pose.
            t = Mathf.Clamp01(t);
            return new PoseValues
            {
                bend = Mathf.Lerp(a.bend, b.bend, t),
                lean = Mathf.Lerp(a.lean, b.lean, t),
                sway = Mathf.Lerp(a.sway, b.sway, t),
                armLUp = Mathf.Lerp(a.armLUp, b.armLUp, t), armRUp = Mathf.Lerp(a.armRUp, b.armRUp, t),
                armLFront = Mathf.Lerp(a.armLFront, b.armLFront, t), armRFront = Mathf.Lerp(a.armRFront, b.armRFront, t),
                forearm = Mathf.Lerp(a.forearm, b.forearm, t), legSpread = Mathf.Lerp(a.legSpread, b.legSpread, t),
            };
        }

        /// <summary>Same pose seen in a mirror: both arm tables swap and the sway flips.</summary>
        public PoseValues Mirrored() => new PoseValues(bend, lean, -sway, armRUp, armLUp, armRFront, armLFront, forearm, legSpread);
    }
}
