using System.Collections.Generic;
using UnityEngine;

namespace Skate
{
    /// <summary>A grindable rail: a straight segment along its object's forward, centred on its position.</summary>
    public class Rail : MonoBehaviour
    {
        /// <summary>The rails that are currently enabled.</summary>
        public static System.Collections.Generic.IReadOnlyList<Rail> All => _all;

        /// <summary>Only grinds when the grind button is held: the skater never snaps onto it by himself while flying past (street barriers, parapets).</summary>
        [Tooltip("Only grinds when the grind button is held: the skater never snaps onto it by himself while flying past (street barriers, parapets).")]
        public bool manualOnly;

        /// <summary>
        /// Shared across scenes. Only enabled rails are in it, because OnEnable and OnDisable add
        /// and remove them.
        /// </summary>
        static readonly System.Collections.Generic.List<Rail> _all = new System.Collections.Generic.List<Rail>();
        void OnEnable() { _all.Add(this); }
        void OnDisable() { _all.Remove(this); }

        public Vector3 Direction => transform.forward;
        /// <summary>
        /// Half the length on each side of the position along forward. Length 6 gives 3 m each way.
        /// </summary>
        public Vector3 Start => transform.position - transform.forward * (length * 0.5f);
        public Vector3 End => transform.position + transform.forward * (length * 0.5f);

        public Vector3 PointAt(float t) => Vector3.Lerp(Start, End, t);

        /// <summary>t in [0,1] of the closest point to a world position.</summary>
        public float Project(Vector3 p, out Vector3 closest)
        {
            var a = Start;
            var ab = End - a;
            // Clamped, so points beyond either end map to that end. On a 6 m rail, a point 1.5 m
            // ahead of the centre gives t = 0.75.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            closest = a + ab * t;
            return t;
        }

        /// <summary>
        /// In world metres; the transform's scale is not applied.
        /// </summary>
        public float length = 6f;
        [Tooltip("Half-thickness: the skater rides this far above the centre line.")]
        public float radius = 0.05f;

        /// <summary>What the grind is called on the screen.</summary>
        [Tooltip("What the grind is called on the screen.")]
        public string trickName = "Grind";

        /// <summary>Points of this rail compared with an ordinary grind.</summary>
        [Tooltip("Points of this rail compared with an ordinary grind.")]
        public float pointsMultiplier = 1f;

        void OnDrawGizmos()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(Start, End);
        }
    }
}
