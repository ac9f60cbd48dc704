using UnityEngine;

namespace Skate
{
    /// <summary>
    /// One wind for the whole valley. Every listed plant is swayed from the same
    /// gust strength, so tall grass and bushes and the big tree all lean together,
    /// which makes a gust read as weather rather than a box of independently
    /// squirming bushes.
    /// </summary>
    public class WindField : MonoBehaviour
    {
        public Transform[] plants;

        Quaternion[] _base;
        float[] _phase;
        Transform _cam;

        void Start()
        {
            // A missing list is treated as empty. _base and _phase are sized here, so the list
            // must not grow after Start.
            if (plants == null) plants = new Transform[0];

            _base = new Quaternion[plants.Length];
            _phase = new float[plants.Length];
            for (int i = 0; i < plants.Length; i++)
            {
                if (plants[i] == null) continue;
                _base[i] = plants[i].localRotation;
                // A per-plant phase derived from where it already is, so a stand of grass
                // ripples rather than nodding in unison while the whole stand shares one wind.
                Vector3 p = plants[i].position;
                // Plants standing near each other get close phases, so the sway rolls across the
                // ground as a wave.
                _phase[i] = p.x * 0.37f + p.z * 0.53f;
            }
        }

        void Update()
        {
            // Skip anything beyond 80 m of the camera.
            const float cullSqr = 80f * 80f;

            // The camera is cached once found; until a main camera exists, nothing moves.
            if (_cam == null)
            {
                var cam = Camera.main;
                if (cam == null) return;
                _cam = cam.transform;
            }

            Vector3 eye = _cam.position;
            float t = Time.time;
            // One shared gust, so the whole valley leans together. Calm
            // ~0.2, full wind ~1.0.
            float wind = 0.6f + 0.4f * Mathf.Sin(t * 0.35f);

            for (int i = 0; i < plants.Length; i++)
            {
                var plant = plants[i];
                if (plant == null) continue;

                Vector3 dp = plant.position - eye;
                // Only horizontal distance counts, compared squared to avoid a square root. A
                // culled plant keeps whatever rotation it last had.
                if (dp.x * dp.x + dp.z * dp.z > cullSqr) continue;

                // Pitch with the gust, roll a touch across it.
                float a = Mathf.Sin(t * 1.7f + _phase[i]) * 4.5f * wind;
                float b = Mathf.Cos(t * 1.3f + _phase[i] * 0.7f) * 3f * wind;
                // Rotating from the stored base each frame keeps offsets from adding up. At full
                // wind the sway is at most 4.5° of pitch and 3° of roll.
                plant.localRotation = _base[i] * Quaternion.Euler(a, 0f, b);
            }
        }
    }
}
