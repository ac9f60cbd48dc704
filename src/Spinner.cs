using UnityEngine;
// A turntable toy: while the skater rolls through it, the ground-plane
// velocity crossed with the centre->contact lever spins it up, then friction
// slows it down again.
namespace Skate {

	public class Spinner : MonoBehaviour
	{
		public float gain = 40f;              // spin added per unit of lever x velocity
		public float maxDegreesPerSecond = 260f;
		public float damping = 0.6f;

		Bounds _b;
		float _w;

		void Start() { _b = ToyContact.WorldBounds(gameObject); }

		void Update()
		{
			float dt = Time.deltaTime;
			Vector3 p, v;
			if (ToyContact.Get(out p, out v) && ToyContact.Inside(_b, p, 0.4f, 1.2f))
			{
				// Lever arm crossed with velocity, taken about the world up axis.
				Vector3 r = p - _b.center; r.y = 0f;
				// Example: r = (1,0,0) and v = (0,0,2) give a cross product y of -2, so at gain 40
				// the spin changes by -80 degrees per second for each second of contact.
				_w += Vector3.Cross(r, v).y * gain * dt;
				_w = Mathf.Clamp(_w, -maxDegreesPerSecond, maxDegreesPerSecond);
			}
			_w *= Mathf.Exp(-damping * dt);               // frame-rate-independent friction
			// Below 0.2 degrees per second no rotation is applied, but _w keeps decaying.
			if (Mathf.Abs(_w) > 0.2f) transform.Rotate(Vector3.up, _w * dt, Space.World);
		}
	}

}
