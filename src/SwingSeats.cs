using UnityEngine;
// A simple pendulum hanging from a pivot: the skater entering its footprint
// gives it one push along the swing direction, then it rocks and settles.
namespace Skate {

	public class SwingSeats : MonoBehaviour
	{
		public Vector3 barAxis = Vector3.right;  // world axis the bar hangs along
		public Vector3 pivot;                    // world-space point it hangs from
		public float maxAngle = 0.55f;           // radians

		Quaternion _rest;
		Vector3 _restPos;
		Bounds _b;
		float _angle, _omega;
		bool _inside; // push only once, on entry — not again during the same dwell

		void Start()
		{
			_rest = transform.rotation;
			_restPos = transform.position;
			_b = ToyContact.WorldBounds(gameObject);
		}

		void Update()
		{
			// A bounded step keeps a long frame from throwing the pendulum.
			float dt = Mathf.Min(Time.deltaTime, 0.033f);

			Vector3 p, v;
			// The swing reacts to the skater from a wider area than the spinner does (margin 0.5,
			// reach 1.5).
			bool inside = ToyContact.Get(out p, out v) && ToyContact.Inside(_b, p, 0.5f, 1.5f);
			if (inside && !_inside)
			{
				// The push is the skater's velocity along the swing direction.
				Vector3 along = Vector3.Cross(Vector3.up, barAxis).normalized;
				// The speed along the swing is capped at ±8, so one push adds at most 1.28 rad/s.
				_omega += Mathf.Clamp(Vector3.Dot(v, along), -8f, 8f) * 0.16f;
			}
			_inside = inside;

			// Restoring term 7·sin(angle) and damping 0.9·omega; omega is updated first and the
			// new value then moves the angle.
			_omega += (-7f * Mathf.Sin(_angle) - 0.9f * _omega) * dt;
			_omega = Mathf.Clamp(_omega, -2.2f, 2.2f);
			_angle = Mathf.Clamp(_angle + _omega * dt, -maxAngle, maxAngle);
			// At an end stop the swing bounces back at 30% of its speed instead of stopping dead.
			if (Mathf.Abs(_angle) >= maxAngle) _omega *= -0.3f; // soft end stops

			// Hang about the explicit pivot, not about the object's own origin.
			var r = Quaternion.AngleAxis(_angle * Mathf.Rad2Deg, barAxis);
			// Each frame this overwrites the pose from the rest pose captured in Start, so any
			// other change to the transform does not last.
			transform.SetPositionAndRotation(pivot + r * (_restPos - pivot), r * _rest);
		}
	}

	public static class ToyContact
	{
		static SkateController _s;
		static Vector3 _prev, _vel;
		// Measured once a frame, so every toy sees the same skater velocity.
		static int _frame = -1;
		public static bool Get(out Vector3 pos, out Vector3 vel)
		{
			// While no SkateController exists, the scene is searched again on every call.
			if (_s == null) _s = Object.FindFirstObjectByType<SkateController>();
			if (_s == null) { pos = vel = Vector3.zero; return false; }
			pos = _s.transform.position;
			if (_frame != Time.frameCount)
			{
				// The floor avoids dividing by zero when a frame reports zero deltaTime.
				float dt = Mathf.Max(Time.deltaTime, 0.0001f);
				// On the first measurement there is no previous position, so velocity starts at
				// zero; later jumps are capped at 30 m/s.
				_vel = _frame < 0 ? Vector3.zero
					: Vector3.ClampMagnitude((pos - _prev) / dt, 30f);
				_prev = pos;
				_frame = Time.frameCount;
			}
			vel = _vel;
			return true;
		}

		// Combined world bounds of a prop.
		public static Bounds WorldBounds(GameObject go)
		{
			// Seeded from the root transform, then grown by every renderer.
			var b = new Bounds(go.transform.position, Vector3.zero);
			// Seeding from the root position keeps the origin inside the box; with no renderers
			// the box has zero size there.
			foreach (var r in go.GetComponentsInChildren<Renderer>()) b.Encapsulate(r.bounds);
			return b;
		}
		// Footprint plus a margin, from just below the base up to reach above the top.
		public static bool Inside(Bounds b, Vector3 p, float margin, float reach)
			=> p.x > b.min.x - margin && p.x < b.max.x + margin
			&& p.z > b.min.z - margin && p.z < b.max.z + margin
			&& p.y > b.min.y - 0.3f && p.y < b.max.y + reach;
	}

}
