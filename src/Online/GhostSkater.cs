using System.Collections.Generic;
using UnityEngine;

namespace Skate.Online
{
    /// <summary>
    /// Another player's skater. It has no Rigidbody and no controller: it just
    /// replays the states the owning machine sent, a little in the past, so
    /// motion between packets comes from the recording rather than from
    /// guessing.
    ///
    /// Applying a state sets the root transform and the Deck/Body local
    /// transforms, feeds the pose, and spins the wheels from the sent speed.
    /// </summary>
    public class GhostSkater : MonoBehaviour
    {
        const float MinDelay = 0.3f;
        const float MaxDelay = 1.5f;
        const float MaxExtrapolation = 0.4f;

        /// <summary>A point just above the skater's head.</summary>
        public Vector3 HeadPosition => transform.position + Vector3.up * 2.15f;
        public float LastUpdate { get; private set; }
        public string PlayerName { get; private set; } = "";
        public float Delay => _delay;

        readonly PoseValues _cur = new PoseValues();
        readonly List<Snap> _buf = new List<Snap>();

        Transform _deck;
        Transform _body;
        SkaterPose _pose;
        Transform[] _wheels;
        float _wheelRadius;
        float _spinSign;

        // Clock sync: stamps are the owner's clock, arrivals are ours. The offset
        // follows the smallest delay seen, creeping up slowly.
        float _offset = float.NaN;
        float _delay = 0.4f;
        float _lastSenderTime = float.NegativeInfinity;

        struct Snap
        {
            public float t;
            public WorldState s;
        }

        // ------------------------------------------------------------------

        public class Template : MonoBehaviour
        {
            public float wheelRadiusWorld = 0.06f;
            public float spinSign = -1f;
        }

        /// <summary>
        /// An inactive copy of the skater's deck and body. The board model and
        /// all colliders are removed; only the look stays, and the wheel radius
        /// and spin direction are kept on the template.
        /// </summary>
        public static GameObject MakeTemplate(Transform skater)
        {
            var go = new GameObject("GhostTemplate");
            // Inactive, so the copied components do not run on the template itself.
            go.SetActive(false);
            var t = go.AddComponent<Template>();

            foreach (var n in new[] { "Deck", "Body" })
            {
                var p = skater.Find(n);
                if (p == null) continue;
                var copy = Object.Instantiate(p.gameObject, go.transform);
                copy.name = n;
                copy.transform.localPosition = p.localPosition;
                copy.transform.localRotation = p.localRotation;
                copy.transform.localScale = p.localScale;

                var model = copy.GetComponentInChildren<SkateboardModel>(true);
                if (model != null)
                {
                    // The world radius is the model radius times its x scale, floored at 0.01 so
                    // the spin calculation never divides by zero.
                    t.wheelRadiusWorld = Mathf.Max(0.01f,
                        model.wheelRadius * model.transform.lossyScale.x);
                    t.spinSign = model.spinSign;
                    Object.Destroy(model);
                }
                foreach (var c in copy.GetComponentsInChildren<Collider>(true))
                    Object.Destroy(c);
            }
            return go;
        }

        public static GhostSkater Build(GameObject template, string playerName)
        {
            var go = Object.Instantiate(template);
            go.name = "Ghost " + playerName;
            var g = go.AddComponent<GhostSkater>();

            var t = go.GetComponent<Template>();
            g._wheelRadius = t != null ? t.wheelRadiusWorld : 0.06f;
            g._spinSign = t != null ? t.spinSign : -1f;
            // The Template component is only a carrier of values and is removed from the ghost.
            // The fallbacks match its defaults.
            if (t != null) Object.Destroy(t);

            // The pose is fed from received states, not from a controller.
            g._pose = go.GetComponentInChildren<SkaterPose>(true);
            if (g._pose != null)
            {
                // Cut off from any controller, so the pose moves only through Preview.
                g._pose.controller = null;
                g._pose.tricks = null;
                g._pose.driven = true;
            }
            g._deck = go.transform.Find("Deck");
            g._body = go.transform.Find("Body");

            var wheels = new List<Transform>();
            foreach (var t2 in go.GetComponentsInChildren<Transform>(true))
                if (t2.name == "WheelPivot") wheels.Add(t2);
            g._wheels = wheels.ToArray();

            g.PlayerName = playerName;
            // The copy starts inactive like the template and is switched on only after it is fully
            // set up.
            go.SetActive(true);
            return g;
        }

        // ------------------------------------------------------------------

        public void Push(in WorldState s)
        {
            // Only stamps newer than the last accepted one get in, so _buf stays sorted by sender
            // time, which Pick and the trimming rely on.
            if (s.time <= _lastSenderTime) return; // duplicate or out of order
            _lastSenderTime = s.time;

            float now = Time.unscaledTime;
            LastUpdate = now;
            PlayerName = s.name;

            // This mixes clock difference and latency; _offset keeps the smallest value as the
            // baseline, and the excess over it counts as jitter.
            float delay = now - s.time;
            if (float.IsNaN(_offset)) _offset = delay;
            else
            {
                // Creep the baseline up: an estimate that can only fall would be
                // pinned forever by the quickest packet that ever arrived.
                _offset = Mathf.Min(delay, _offset + 0.002f);
            }

            float jit = Mathf.Max(0f, delay - _offset);
            // A spike raises jitter at once, while quiet packets pull it back only 5% of the way
            // each.
            _jitter = Mathf.Max(jit, Mathf.Lerp(_jitter, jit, 0.05f));

            _buf.Add(new Snap { t = s.time, s = s });
            // At most 120 samples are kept; the oldest go first.
            if (_buf.Count > 120) _buf.RemoveRange(0, _buf.Count - 120);
        }

        void LateUpdate()
        {
            if (_buf.Count == 0) return;

            float dt = Time.unscaledDeltaTime;

            // Play back a little behind so there are usually both ends of a gap
            // to interpolate between. The delay follows the measured jitter,
            // growing quickly and shrinking slowly.
            float target = Mathf.Clamp(0.15f + 2.5f * _jitter, MinDelay, MaxDelay);
            // For example, 0.1 s of jitter gives a target of 0.15 + 0.25 = 0.4 s, always clamped
            // to 0.3–1.5 s. The delay grows by 0.6 s per second and shrinks by 0.06.
            _delay = Mathf.MoveTowards(_delay, target,
                (target > _delay ? 0.6f : 0.06f) * dt);

            // The playhead is on the sender's clock, so it compares directly with the stamps.
            float playT = Time.unscaledTime - _offset - _delay;

            // Drop samples well behind the playhead, keeping one to blend from.
            while (_buf.Count > 3 && _buf[1].t < playT - 0.5f) _buf.RemoveAt(0);

            ApplyState(Pick(playT), dt);
        }

        WorldState Pick(float playT)
        {
            int last = _buf.Count - 1;
            // A playhead before the first sample holds that first sample.
            if (playT <= _buf[0].t) return _buf[0].s;

            if (playT >= _buf[last].t)
            {
                // Ran out of buffer: carry on along the last known velocity for
                // a short while rather than freezing.
                var s = _buf[last].s;
                // Velocity comes from the last two samples and is applied for at most
                // MaxExtrapolation (0.4 s). It is skipped at 40 units per second or more, and when
                // the two samples share a stamp.
                if (last > 0)
                {
                    float span = _buf[last].t - _buf[last - 1].t;
                    var v = span > 0.001f ? (s.pos - _buf[last - 1].s.pos) / span : Vector3.zero;
                    // Don't extrapolate implausible speeds.
                    if (v.magnitude < 40f)
                        s.pos += v * Mathf.Min(playT - _buf[last].t, MaxExtrapolation);
                }
                return s;
            }

            int i = 0;
            while (i + 1 < _buf.Count && _buf[i + 1].t <= playT) i++;
            var a = _buf[i];
            var b = _buf[i + 1];
            // The divisor is floored so two samples with equal stamps cannot divide by zero.
            // Below, a jump of more than 12 units (144 squared) is treated as a teleport.
            float k = Mathf.Clamp01((playT - a.t) / Mathf.Max(0.0001f, b.t - a.t));

            // A teleport (e.g. a reset) has no in-between; switch at the midpoint
            // rather than sliding across the gap.
            if ((b.s.pos - a.s.pos).sqrMagnitude > 144f)
                return k < 0.5f ? a.s : b.s;

            return Blend(in a.s, in b.s, k);
        }

        static WorldState Blend(in WorldState a, in WorldState b, float k)
        {
            // Fields not blended here come whole from the nearer sample.
            var r = k < 0.5f ? a : b;
            r.pos = Vector3.Lerp(a.pos, b.pos, k);
            r.rot = Quaternion.Slerp(a.rot, b.rot, k);
            r.deckPos = Vector3.Lerp(a.deckPos, b.deckPos, k);
            r.deckRot = Quaternion.Slerp(a.deckRot, b.deckRot, k);
            r.bodyPos = Vector3.Lerp(a.bodyPos, b.bodyPos, k);
            r.bodyRot = Quaternion.Slerp(a.bodyRot, b.bodyRot, k);
            r.pose = PoseValues.Lerp(a.pose, b.pose, k);
            r.speed = Mathf.Lerp(a.speed, b.speed, k);
            return r;
        }

        void ApplyState(in WorldState s, float dt)
        {
            transform.SetPositionAndRotation(s.pos, s.rot);
            if (_deck != null) _deck.SetLocalPositionAndRotation(s.deckPos, s.deckRot);
            if (_body != null) _body.SetLocalPositionAndRotation(s.bodyPos, s.bodyRot);

            // Wheels are not part of the state, so spin them from the speed.
            if (_wheels != null && _wheels.Length > 0)
            {
                // Degrees per second = speed / radius in radians: 6 / 0.06 = 100 rad/s, about
                // 5730°/s. In the air the wheels keep their angle.
                float deg = s.grounded ? (s.speed / _wheelRadius) * Mathf.Rad2Deg : 0f;
                _wheelAngle += deg * dt * _spinSign;
                var rot = Quaternion.AngleAxis(_wheelAngle, Vector3.forward);
                foreach (var w in _wheels)
                    if (w != null) w.localRotation = rot;
            }

            if (_pose != null && s.pose != null)
            {
                // The pose is copied into one reused PoseValues rather than handing over the
                // buffered one.
                _cur.CopyFrom(s.pose);
                _pose.Preview(_cur);
            }
        }

        float _wheelAngle;
        float _jitter;
    }
}
