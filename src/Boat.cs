using UnityEngine;

namespace Skate
{
    /// <summary>Harbour ferry that shuttles between two waypoints. It sets off from a
    /// random point on its route and TURNS SMOOTHLY at each end, slowing down and banking
    /// into the turn.</summary>
    public class Boat : MonoBehaviour {
        /// <summary>
        /// Only the x and z of a and b steer the boat; its height always comes from where it was
        /// placed.
        /// </summary>
        public Vector3 a, b;
        public float speed = 3f, yawOffset = 180f;
        float _phase, _baseY;
        bool _toB = true;

        float _heading;       // current travel direction, degrees
        float _turnRate;      // how fast it can swing round
        Vector3 _pos;         // its own position, so nothing fights the motion
        bool _turning;

        Quaternion _fix;

        /// <summary>
        /// Turn rate is speed × 14 in degrees per second, held to 25..90. Speed 3 gives 42°/s,
        /// speed 1 is raised to 25°/s and speed 10 is capped at 90°/s.
        /// </summary>
        void Start()
        {
            // The authored local rotation is multiplied back in after the computed one, so the
            // model's own orientation survives.
            _fix = transform.localRotation;
            _baseY = transform.position.y;
            // A random phase in about 0..2π per boat keeps several boats from bobbing and rolling
            // in step.
            _phase = Random.value * 6.28f;

            // A RANDOM START POINT between its two waypoints, heading along the a->b line.
            _pos = Vector3.Lerp(a, b, Random.value * 0.6f + 0.2f);
            // Atan2(x, z) makes 0° point along +Z, which matches the Sin/Cos direction vector
            // built in Update.
            _heading = Mathf.Atan2((b - a).x, (b - a).z) * Mathf.Rad2Deg;   // the a->b direction

            // TURN RATE DERIVED FROM THE SPEED — it's always on screen, so a fixed rate
            // looks snappy (fast) or like a drift (slow). A turn takes about the same time
            // whatever the speed; capped so a slow boat doesn't dawdle across a bend.
            _turnRate = Mathf.Clamp(speed * 14f, 25f, 90f);
        }

        void Update()
        {
            float dt = Time.deltaTime;

            // --- reach the current waypoint, then head for the other one ---
            Vector3 goal = (_toB ? b : a) - _pos; goal.y = 0f;
            float   dist = goal.magnitude;

            // A turn starts within Max(3, speed × 1.2): at speed 3 that is 3.6 units out. The
            // !_turning check stops _toB flipping back while the boat is still inside that radius.
            if (!_turning && dist < Mathf.Max(3f, speed * 1.2f))
            { _turning = true; _toB = !_toB; }

            // --- steer at the new waypoint ---
            Vector3 to  = (_toB ? b : a) - _pos; to.y = 0f;
            float target = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;

            // A turn ends once the heading is within 12° of the waypoint bearing. Until then speed
            // is 45%, so 3 becomes 1.35 units/s.
            if (_turning)
            {
                // TURN HARD to reach the waypoint…
                _heading = Mathf.MoveTowardsAngle(_heading, target, _turnRate * dt);
                // …and once it has come round, go back to motoring straight.
                if (Mathf.Abs(Mathf.DeltaAngle(_heading, target)) < 12f) _turning = false;
            }
            else
            {
                // Going straight, it trims its heading gently back onto the waypoint — so it
                // mostly holds a straight line between turning points, never random twitching.
                _heading = Mathf.MoveTowardsAngle(_heading, target, _turnRate * 0.5f * dt);
            }

            // SLOW DOWN HARD through a turn — even a small vessel drops power to go round.
            float spd = _turning ? speed * 0.45f : speed;

            // A heading of 0 moves along +Z and 90 moves along +X.
            Vector3 dir = new Vector3(Mathf.Sin(_heading * Mathf.Deg2Rad), 0f,
                                      Mathf.Cos(_heading * Mathf.Deg2Rad));
            _pos += dir * spd * dt;
            // Bob gently on the water at the height it was placed.
            Vector3 pos = _pos;
            // _pos never carries the bob, so the ±0.05 offset can't build up from frame to frame.
            pos.y = _baseY + Mathf.Sin(Time.time * 1.4f + _phase) * 0.05f;

            // BANK into the turn, and give a small bow/stern pitch — reads as a real hull.
            float t = Time.time + _phase;
            // Bank is at most 30 × 0.15 = 4.5°, leaning against the remaining turn, and it is 0
            // when running straight.
            float bank  = _turning ? -Mathf.Clamp(Mathf.DeltaAngle(_heading, target), -30f, 30f) * 0.15f : 0f;
            float pitch = Mathf.Sin(t * 1.1f) * 1.5f;
            transform.SetPositionAndRotation(pos,
                Quaternion.Euler(pitch, _heading + yawOffset, Mathf.Sin(t * 0.9f) * 2.2f + bank) * _fix);
        }
    }
}
