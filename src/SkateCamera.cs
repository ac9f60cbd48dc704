using UnityEngine;

namespace Skate
{
    /// <summary>
    /// Chase camera: follows behind the skater, looking at them from slightly above.
    ///
    /// The view swings around as the skater turns (rather than sitting directly behind). It follows
    /// the skater's own velocity when they're moving, and falls back to their forward direction once
    /// they've slowed or stopped. A constant sideways angle keeps the camera off to one side, so the
    /// skater's body stays visible instead of blocking the lens.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class SkateCamera : MonoBehaviour
    {
        public Transform target;
        public float distance = 5.5f;       // behind the skater
        public float height = 2.2f;         // above the ground
        public float lookHeight = 1f;       // look-at target, up the skater's body
        [Tooltip("Swings the camera towards the skater's right side (degrees), for a three-quarter view of the body. 0 = straight behind.")]
        public float sideAngle = 30f;

        [Tooltip("How quickly the camera swings around behind the skater.")]
        public float yawSmoothing = 3.5f;
        public float positionSmoothing = 10f;
        public float baseFov = 62f;
        public float maxFovBoost = 14f;
        public float maxSpeedForFov = 14f;

        Camera _cam;
        Rigidbody _targetBody;
        Vector3 _heading = Vector3.forward;   // smoothed "behind the skater" direction

        void Awake()
        {
            _cam = GetComponent<Camera>();
        }

        public void SetTarget(Transform t)
        {
            target = t;
            _targetBody = t != null ? t.GetComponent<Rigidbody>() : null;
            if (t != null)
            {
                _heading = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
                if (_heading.sqrMagnitude < 0.01f) _heading = Vector3.forward;
            }
        }
        void LateUpdate()
        {
            if (target == null) return;
            // Also covers a target assigned directly rather than through SetTarget.
            if (_targetBody == null) _targetBody = target.GetComponent<Rigidbody>();

            float dt = Time.deltaTime;

            // Swing the view towards wherever the skater is actually going; once they stop/slow,
            // settle onto wherever they're facing instead.
            Vector3 vel = Vector3.ProjectOnPlane(_targetBody != null ? _targetBody.linearVelocity : Vector3.zero, Vector3.up);
            // Below 2 units/s the velocity direction is too unsteady to follow, so facing is used
            // instead.
            Vector3 desired = vel.magnitude > 2f
                ? vel.normalized
                : Vector3.ProjectOnPlane(target.forward, Vector3.up).normalized;
            // A skater facing straight up or down projects to a zero vector, so the last heading
            // is kept instead of being replaced by zero.
            if (desired.sqrMagnitude > 0.01f)
            {
                // 1 - exp(-k*dt) gives the same smoothing at any frame rate; at yawSmoothing 3.5
                // and 60 fps the heading moves about 5.7% of the way each frame.
                _heading = Vector3.Slerp(_heading, desired, 1f - Mathf.Exp(-yawSmoothing * dt)).normalized;
            }

            Vector3 lookTarget = target.position + Vector3.up * lookHeight;
            // Offset behind the skater, swung out to one side, and slightly above, so the camera
            // clears both their body and their legs/board.
            Vector3 rawPos = target.position
                           + Quaternion.AngleAxis(-sideAngle, Vector3.up) * (-_heading * distance)
                           + Vector3.up * height;

            transform.position = Vector3.Lerp(transform.position, rawPos, 1f - Mathf.Exp(-positionSmoothing * dt));
            // Aims from the smoothed position, not rawPos, so the skater stays centred while the
            // camera lags.
            transform.rotation = Quaternion.LookRotation(lookTarget - transform.position, Vector3.up);

            // Widen FOV with speed for a sense of motion.
            float speed = vel.magnitude;
            // At speed 7 this gives 62 + 14 * 0.5 = 69 degrees; at 14 or more it stays at 76.
            float targetFov = baseFov + maxFovBoost * Mathf.Clamp01(speed / maxSpeedForFov);
            _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, targetFov, 1f - Mathf.Exp(-4f * dt));
        }
    }
}
