using System.Collections.Generic;
using UnityEngine;

namespace Skate
{
    /// <summary>
    /// Turns a rigged, baked skateboard model into something that can ride and spin.
    ///
    /// Analysis is done on the bounding boxes of the individual meshes rather than on the skeleton:
    ///
    ///   * The deck is the part with the largest bounding volume; its top is the highest point
    ///     near its middle.
    ///   * A wheel is a part that sits low and is large enough across and in height.
    ///   * Small parts close to a wheel (bearings, spacers) are folded into that wheel.
    ///
    /// Each wheel ends up on its own pivot at its own centre, so one axle angle serves all of them.
    /// </summary>
    public class SkateboardModel : MonoBehaviour
    {
        [Tooltip("Wheel radius in model units.")]
        public float wheelRadius = 0.05f;

        [Tooltip("Sign of the spin about the axle for forward rolling (flip if the wheels turn backwards).")]
        public float spinSign = -1f;

        public SkateController controller;

        readonly List<Transform> _wheels = new List<Transform>();
        float _angle;
        float _rate;

        /// <summary>Centre of the deck's bounds in this object's local space.</summary>
        public Vector3 DeckCenter { get; private set; }
        /// <summary>Height of the deck's top face in this object's local space.</summary>
        public float DeckTop { get; private set; }
        public int WheelCount => _wheels.Count;
        public float SpinAngle => _angle;

        void Awake() { Analyse(); }

        void Update()
        {
            if (_wheels.Count == 0) return;
            if (controller == null) controller = GetComponentInParent<SkateController>();

            float dt = Time.deltaTime;
            // Scale is floored so a zero scale cannot divide by zero in the ground case.
            float target = 0f, scale = Mathf.Max(0.0001f, transform.lossyScale.x);

            if (controller != null)
            {
                float v = controller.ForwardSpeed;
                switch (controller.State)
                {
                    // Rolling without slipping: angle rate is v / r in radians, turned into
                    // degrees per second. For example, v = 3, wheelRadius 0.05 and scale 1.15 give
                    // r = 0.0575, which is about 52 rad/s or 2990 deg/s.
                    case SkateState.Ground: target = (v / (wheelRadius * scale)) * Mathf.Rad2Deg; break;
                    case SkateState.Air:    target = _rate; break; // hold the spin through the air
                    case SkateState.Grind:  target = 0f; break;    // flat on the rail
                }
            }

            float rate = controller != null && controller.State == SkateState.Ground ? 14f : 0.8f;
            // Frame-rate independent easing that closes 1 - e^(-rate*dt) of the gap each frame. At
            // rate 14 and 60 fps that is about 21% per frame. At 0.8 in the air or on a rail the
            // spin changes only slowly.
            _rate = Mathf.Lerp(_rate, target, 1f - Mathf.Exp(-rate * dt));
            _angle += _rate * dt * spinSign;

            foreach (var w in _wheels)
                w.localRotation = Quaternion.AngleAxis(_angle, Vector3.forward);
        }

        /// <summary>Analyses the model and builds its wheel pivots. Safe to call more than once.</summary>
        public void Analyse()
        {
            // Once pivots exist, a second call returns at once, so wheels are never re-parented
            // twice. If no wheel was found, the next call analyses everything again.
            if (_wheels.Count > 0) return;

            var renderers = GetComponentsInChildren<MeshRenderer>();
            var items = new List<(MeshRenderer r, Bounds local)>();
            foreach (var r in renderers)
            {
                items.Add((r, LocalBounds(r)));
            }
            if (items.Count == 0) return;

            // Deck: the part with the largest bounding volume.
            int deck = 0;
            // Starts at zero, so if every part has zero volume the first renderer becomes the
            // deck.
            float best = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                float volume = items[i].local.size.x * items[i].local.size.y * items[i].local.size.z;
                if (volume > best) { best = volume; deck = i; }
            }
            DeckCenter = items[deck].local.center;
            DeckTop = FlatTop(items[deck].r, items[deck].local);

            // Wheels: low parts, large enough across and in height.
            var wheels = new List<int>();
            for (int i = 0; i < items.Count; i++)
            {
                if (i == deck) continue;
                var b = items[i].local;
                // Thresholds are in this object's local units, before any scale applied by the
                // owner. A part counts only if its centre is below 0.085 and it is wider and
                // taller than 0.085.
                if (b.center.y >= 0.085f) continue;
                if (b.size.x <= 0.085f || b.size.y <= 0.085f) continue;
                wheels.Add(i);
            }
            if (wheels.Count == 0) return;

            // The radius is taken from the first wheel's height alone. The 0.01 floor keeps the
            // speed-to-angle division in Update bounded.
            wheelRadius = Mathf.Max(0.01f, items[wheels[0]].local.size.y * 0.5f);

            // Fold small parts touching a wheel (bearings, spacers) into that wheel.
            var claimed = new HashSet<int>(wheels);
            foreach (int w in wheels)
            {
                var center = items[w].local.center;

                // The pivot sits at the wheel centre, so rotating it about local z spins the wheel
                // in place.
                var pivot = new GameObject("WheelPivot").transform;
                pivot.SetParent(transform, false);
                pivot.localPosition = center;

                // worldPositionStays true keeps the mesh where it was while it moves under the
                // pivot.
                items[w].r.transform.SetParent(pivot, true);

                for (int i = 0; i < items.Count; i++)
                {
                    // All wheels are in the set from the start, so no wheel folds into another. A
                    // part taken by one wheel is not taken again by a later one.
                    if (claimed.Contains(i)) continue;
                    var b = items[i].local;
                    bool small = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) < 0.09f;
                    // The tolerance is looser along z, the axle direction, than across x and y.
                    bool near = Mathf.Abs(b.center.x - center.x) < 0.03f &&
                                Mathf.Abs(b.center.y - center.y) < 0.03f &&
                                Mathf.Abs(b.center.z - center.z) < 0.07f;
                    if (small && near)
                    {
                        items[i].r.transform.SetParent(pivot, true);
                        claimed.Add(i);
                    }
                }
                _wheels.Add(pivot);
            }
        }

        /// <summary>
        /// The top surface of the deck, measured in this object's local space.
        /// The highest vertex near the middle of the slab; falls back to the bounding box
        /// when the mesh cannot be read.
        /// </summary>
        float FlatTop(MeshRenderer r, Bounds b)
        {
            var f = r.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) return b.max.y;
            // Vertices of a non-readable mesh cannot be read at runtime, so the top is estimated
            // at 55% of the box height.
            if (!f.sharedMesh.isReadable) return b.min.y + b.size.y * 0.55f;

            float top = float.MinValue;
            foreach (Vector3 v in f.sharedMesh.vertices)
            {
                var p = transform.InverseTransformPoint(r.transform.TransformPoint(v));
                // Only vertices within ±18% of the width and ±30% of the length around the centre
                // count. This measures the middle of the slab, not its ends.
                if (Mathf.Abs(p.x - b.center.x) < b.size.x * 0.18f &&
                    Mathf.Abs(p.z - b.center.z) < b.size.z * 0.3f)
                    top = Mathf.Max(top, p.y);
            }
            // If no vertex falls inside the window, the top of the box is used.
            return top > float.MinValue ? top : b.max.y;
        }

        /// <summary>Eight corners of a mesh's bounds, carried into this object's local space.</summary>
        Bounds LocalBounds(Renderer r)
        {
            var f = r.GetComponent<MeshFilter>();
            // Without a mesh, the box shrinks to a point at the renderer's origin.
            var bounds = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            Bounds acc = default;
            bool first = true;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z, giving all eight corners.
                // Carrying corners rather than the box handles any rotation or scale in between.
                // The result is an axis-aligned box in local space.
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = transform.InverseTransformPoint(r.transform.TransformPoint(corner));
                if (first) { acc = new Bounds(p, Vector3.zero); first = false; }
                else acc.Encapsulate(p);
            }
            return acc;
        }
    }
}
