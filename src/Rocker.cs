using UnityEngine;

namespace Skate
{
    /// <summary>An unstable object: a spring that leans it to the side the skater/car/ball touches it, then rocks
    /// back through dead centre and settles. The base rocks about a horizontal axis across its long side.</summary>
    public class Rocker : MonoBehaviour
    {
        public float maxDegrees = 12f;
        public float stiffness = 26f;
        public float damping = 3.2f;

        Quaternion _rest;
        Vector3 _axis;   // lean axis (world, horizontal, across the base's length)
        Vector3 _along;  // the base's long axis (world, horizontal)
        Bounds _b;
        float _angle, _speed;

        void Start()
        {
            // Rest rotation and bounds are taken once. Later moves or turns of the object are not
            // picked up.
            _rest = transform.rotation;
            _b = ToyContact.WorldBounds(gameObject);
            // The long axis is the larger of the world-bounds X and Z. The lean axis is the
            // horizontal perpendicular to it.
            _along = _b.size.x >= _b.size.z ? Vector3.right : Vector3.forward;
            _axis = Vector3.Cross(Vector3.up, _along);
        }

        void Update()
        {
            // dt is capped at 0.033 s to keep the spring stable through frame hitches.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            float target = 0f;
            if (ToyContact.Get(out var pos, out var vel) && ToyContact.Inside(_b, pos, 0.2f, 1.6f))
            {
                float half = Mathf.Max(0.01f, _b.size.x >= _b.size.z ? _b.extents.x : _b.extents.z);
                // -1 at one end of the long axis, 0 at the centre, 1 at the other end. A touch 0.5
                // m out on a 1 m half gives 0.5, which is 6°.
                float side = Mathf.Clamp(Vector3.Dot(pos - _b.center, _along) / half, -1f, 1f);
                target = side * maxDegrees;
                _speed += side * Mathf.Min(vel.magnitude, 10f) * 6f * dt * 10f; // a push along the base adds a little spin
            }
            // A damped spring towards the target. The angle is clamped to ±1.4 × maxDegrees, which
            // is 16.8° by default.
            _speed += (stiffness * (target - _angle) - damping * _speed) * dt;
            _angle = Mathf.Clamp(_angle + _speed * dt, -maxDegrees * 1.4f, maxDegrees * 1.4f);
            transform.rotation = Quaternion.AngleAxis(_angle, _axis) * _rest;
        }
    }
}
