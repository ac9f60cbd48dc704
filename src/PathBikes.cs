using System.Collections.Generic;
using UnityEngine;

namespace Skate
{
    /// <summary>Motos on roads with no collider underneath: a centreline polyline per lane says where the road is,
    /// and the bike follows whatever ground lies under it. Bikes vanish behind you and ghost in from ahead, so there
    /// are always a few; a bike that can't find its road is hidden, never placed in a wall.</summary>
    public class PathBikes : MonoBehaviour
    {
        /// <summary>A lane's centreline polyline.</summary>
        [System.Serializable] public class Route { public Vector3[] pts; }

        public Route[] routes;
        public GameObject bikePrefab;
        public int count = 10;
        public float halfWidth = 4f; // both lanes on the tarmac
        public float cruise = 15f;
        public float spawnDistance = 70f;
        public SkateController skater;
        /// <summary>Degrees added to the bike model's yaw on spawn.</summary>
        public float modelYaw;
        public float modelScale = 2f;
        public float turnRate = 150f; // deg/s

        AudioClip _honk;
        const float Length = 2f, Width = 0.7f, Height = 1.95f;

        class Bike
        {
            public Transform t;
            public Renderer[] rends;          // visibility toggles off these, never the GameObject (honks live on it)
            public AudioSource src;
            public Route r;
            public float[] cum; // arc length per vertex of r.pts
            public float s, speed, speedMul = 1f, lat, latTarget, avoid, scanT;
            public float y, vy, pitch, heading; // degrees
            public float honkCd, slow; // seconds
            public int dir = 1;
            public bool air, hidden;
            public Vector3 pos;
        }
        readonly List<Bike> _bikes = new List<Bike>();
        /// <summary>
        /// The fixed seed repeats the same sequence of draws on every run. Spawn results still
        /// depend on where the skater is.
        /// </summary>
        System.Random _rng = new System.Random(21);
        List<Route> _usable;
        Rigidbody _rb;
        float _hitCooldown;
        Bike _over;

        void Start()
        {
            if (routes == null || routes.Length == 0 || bikePrefab == null) { enabled = false; return; }
            if (skater != null) _rb = skater.GetComponent<Rigidbody>();
            _honk = Resources.Load<AudioClip>("Sfx/honk");
            _usable = new List<Route>();
            // Routes with 3 points or fewer are ignored.
            foreach (var r in routes) if (r.pts != null && r.pts.Length > 3) _usable.Add(r);
            if (_usable.Count == 0) { enabled = false; return; }

            for (int i = 0; i < count; i++)
            {
                // speedMul lies in [0.9, 1.15). The first route only gives r and cum valid data;
                // bikes start hidden, so Spawn replaces both before any Step.
                var b = new Bike { speedMul = 0.9f + 0.25f * (float)_rng.NextDouble(), r = _usable[0], cum = Cumulative(_usable[0].pts) };
                var go = new GameObject("PathBike");
                go.transform.SetParent(transform, false);
                var model = Object.Instantiate(bikePrefab, go.transform);
                // modelYaw is applied on top of the prefab's own rotation.
                model.transform.localRotation = Quaternion.Euler(0f, modelYaw, 0f) * bikePrefab.transform.localRotation;
                model.transform.localScale = bikePrefab.transform.localScale * modelScale;
                model.transform.localPosition = Vector3.zero;
                foreach (var r in model.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // too small for a shadow map
                b.t = go.transform;
                b.rends = model.GetComponentsInChildren<Renderer>();
                var src = go.AddComponent<AudioSource>();
                src.spatialBlend = 1f; src.minDistance = 4f; src.maxDistance = 60f;
                src.rolloffMode = AudioRolloffMode.Linear; src.playOnAwake = false;
                b.src = src;
                SetHidden(b, true);
                _bikes.Add(b);
            }
        }

        /// <summary>
        /// Arc length from the first point. Points at x = 0, 3 and 7 give {0, 3, 7}.
        /// </summary>
        static float[] Cumulative(Vector3[] p)
        {
            var c = new float[p.Length];
            for (int i = 1; i < p.Length; i++) c[i] = c[i - 1] + Vector3.Distance(p[i], p[i - 1]);
            return c;
        }

        float Len(Bike b) => b.cum[b.cum.Length - 1];
        /// <summary>
        /// With halfWidth 4 this is 1.4 m. The sign follows dir, so bikes going opposite ways sit
        /// on opposite sides of the centreline.
        /// </summary>
        float LaneOffset(Bike b) => halfWidth * 0.35f * b.dir; // each bike keeps to the right of its own travel

        void SampleAt(Bike b, float s, out Vector3 pos, out Vector3 tan)
        {
            var p = b.r.pts;
            s = Mathf.Clamp(s, 0f, Len(b));
            // Linear search. i stops at Length - 2, so i + 1 is always a valid index.
            int i = 0; while (i < p.Length - 2 && b.cum[i + 1] < s) i++;
            float f = Mathf.InverseLerp(b.cum[i], b.cum[i + 1], s);
            pos = Vector3.Lerp(p[i], p[i + 1], f);
            // tangent over a +/-3m chord
            int lo = i, hi = i + 1; float u = 0f;
            // Widens the chord to at least 3 m on each side, which smooths the tangent over short
            // segments. It is flattened to XZ and falls back to +Z when degenerate.
            while (lo > 0 && u < 3f) { u += b.cum[lo] - b.cum[lo - 1]; lo--; }
            u = 0f;
            while (hi < p.Length - 1 && u < 3f) { u += b.cum[hi + 1] - b.cum[hi]; hi++; }
            tan = p[hi] - p[lo]; tan.y = 0f;
            tan = tan.sqrMagnitude < 1e-6f ? Vector3.forward : tan.normalized;
        }

        bool Near(Bike b)
        {
            if (skater == null) return false;
            var d = b.pos - skater.transform.position; d.y = 0f;
            // Horizontal distance, 100 m, compared squared.
            return d.sqrMagnitude < 100f * 100f;
        }

        static void SetHidden(Bike b, bool hide)
        {
            b.hidden = hide;
            if (b.rends != null) foreach (var r in b.rends) if (r != null) r.enabled = !hide;
        }

        void Place(Bike b)
        {
            // Yaw first, then pitch about the bike's own sideways axis.
            b.t.SetPositionAndRotation(
                new Vector3(b.pos.x, b.y, b.pos.z),
                Quaternion.Euler(0f, b.heading, 0f) * Quaternion.Euler(b.pitch, 0f, 0f));
        }

        /// <summary>A few tries at a grounded spot on a random lane, outside the spawn distance but not too far from
        /// the skater; the bike stays hidden when none is found.</summary>
        void Spawn(Bike b)
        {
            // Eight attempts per call. A bike that finds no spot stays hidden, and Update retries
            // it on the next frame.
            for (int tries = 0; tries < 8; tries++)
            {
                b.r = _usable[_rng.Next(_usable.Count)];
                b.cum = Cumulative(b.r.pts);
                b.dir = _rng.Next(2) * 2 - 1;
                // Keeps clear of the last 4% and 10% of the route, away from the ends where Step
                // would hand the bike on at once.
                b.s = Mathf.Lerp(Len(b) * 0.04f, Len(b) * 0.9f, (float)_rng.NextDouble());
                SampleAt(b, b.s, out var c, out var t);
                if (skater != null)
                {
                    var d = c - skater.transform.position; d.y = 0f;
                    // Only 70 m (spawnDistance) to 200 m from the skater, measured horizontally.
                    if (d.magnitude < spawnDistance || d.magnitude > 200f) continue;
                }
                b.lat = b.latTarget = LaneOffset(b);
                var pos = c + Vector3.Cross(Vector3.up, t) * b.lat;
                float g = GroundAt(pos, c.y + 2f, out bool found);
                // Rejects a spot with no floor, a floor below -0.1, a floor more than 1.5 m off
                // the centreline height, or no drivable ground 6 m ahead in the travel direction.
                if (!found || g < -0.1f || Mathf.Abs(g - c.y) > 1.5f || !GroundAhead(pos + t * b.dir * 6f, g)) continue;
                b.pos = pos;
                // Atan2(x, z) gives yaw from +Z. Multiplying by dir turns the bike round for
                // reverse travel.
                b.heading = Mathf.Atan2(t.x * b.dir, t.z * b.dir) * Mathf.Rad2Deg;
                b.speed = cruise * b.speedMul;
                b.slow = 0f;
                b.y = g; b.air = false; b.vy = 0f; b.pitch = 0f;
                b.avoid = 0f;
                Place(b);
                SetHidden(b, false);
                return;
            }
        }

        /// <summary>A route's end vertex has come: pick another route that starts or ends there, travelling
        /// backwards along it when it joins by its end.</summary>
        bool Continue(Bike b)
        {
            var p = b.r.pts;
            // The end just reached: the last point going forward, the first going backward.
            var here = b.dir > 0 ? p[p.Length - 1] : p[0];
            var opts = new List<(Route r, bool start)>();
            foreach (var r in _usable)
            {
                if (r == b.r) continue;
                var q = r.pts;
                // A join is any route end within 6 m horizontally. The current route is never
                // chosen, and a route can offer both of its ends.
                if (Flat(q[0], here) < 6f) opts.Add((r, true));
                if (Flat(q[q.Length - 1], here) < 6f) opts.Add((r, false));
            }
            if (opts.Count == 0) return false;
            var o = opts[_rng.Next(opts.Count)];
            b.r = o.r;
            b.cum = Cumulative(o.r.pts);
            b.dir = o.start ? 1 : -1;
            // Starts 0.5 m in from the joined end, which is outside the 1.5 m end zone on routes
            // longer than 2 m.
            b.s = o.start ? 0.5f : Len(b) - 0.5f;
            b.latTarget = LaneOffset(b);
            return true;
        }

        /// <summary>
        /// Horizontal distance: a takes b's height.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y; return Vector3.Distance(a, b); }

        void Update()
        {
            // dt is capped at 0.05 s so a hitch can't teleport bikes. A zero dt returns early, and
            // Step divides by dt.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            foreach (var b in _bikes) { if (b.hidden) Spawn(b); else Step(b, dt); }
            if (skater == null) return; // nothing to hit
            _hitCooldown -= dt;
            var sp = skater.transform.position;
            foreach (var b in _bikes)
            {
                if (b.hidden) continue;
                // Skater position in the bike's frame: x across, z along, y up. The box is 1.2 m
                // wide and 2.5 m long.
                var local = b.t.InverseTransformPoint(sp);
                if (Mathf.Abs(local.x) > 0.6f || Mathf.Abs(local.z) > 1.25f) continue; // not over the bike
                // Above 1.9 m while airborne and not bailing counts as passing over. Between -0.5
                // m and 1.9 m counts as a hit, and break limits it to one hit per frame.
                if (local.y > Height - 0.05f && !skater.Grounded && skater.State != SkateState.Bail)
                    _over = b; // airborne over it
                else if (_hitCooldown <= 0f && local.y > -0.5f && local.y <= Height - 0.05f)
                { _over = null; Hit(b); break; }
            }
            // Moto Jump scores once, on landing, and not during the hit cooldown. A bail cancels
            // it.
            if (_over != null && skater.Grounded && _hitCooldown <= 0f)
            { ScoreSystem.GetOrCreate().AddTrick("Moto Jump", 600); _over = null; }
            else if (_over != null && skater.State == SkateState.Bail)
                _over = null;
        }

        void Hit(Bike b)
        {
            // The 2 s cooldown stops repeat hits while the skater is still inside the box.
            _hitCooldown = 2f;
            skater.Bail();
            if (_rb != null && !_rb.isKinematic)
                _rb.linearVelocity = b.t.forward * (b.speed * 1.3f + 2f) + Vector3.up * 5f + b.t.right * Random.Range(-2f, 2f);
            b.speed *= 0.5f; // shaken
        }

        void Step(Bike b, float dt)
        {
            float L = Len(b);
            // Re-project the bike onto its lane near where it last was, so s follows the actual position.
            float minDist = float.MaxValue, minS = b.s;
            // Nineteen samples 1 m apart, from 4 m behind to 14 m ahead along the travel
            // direction.
            for (float step = -4f; step <= 14f; step++)
            {
                float sa = Mathf.Clamp(b.s + step * b.dir, 0f, L);
                SampleAt(b, sa, out var q, out _);
                float d = Flat(q, b.pos);
                if (d < minDist) { minDist = d; minS = sa; }
            }
            if (minDist < 20f) b.s = minS; // only when close to the line
            // Inside 1.5 m of the end: join another route. Failing that, hide if far from the
            // skater; otherwise U-turn, held to 5 m/s for 2.5 s.
            if ((b.dir > 0 && b.s >= L - 1.5f) || (b.dir < 0 && b.s <= 1.5f))
            {
                if (Continue(b)) L = Len(b);
                else if (!Near(b)) { SetHidden(b, true); return; }
                else { b.dir = -b.dir; b.latTarget = b.lat = LaneOffset(b); b.slow = 2.5f; }
            }
            // obstacles: cast along travel; on a hit, steer to the nearest clear offset across the road. Throttled (scanT).
            b.scanT -= dt;
            var fwd = Quaternion.Euler(0f, b.heading, 0f) * Vector3.forward;
            var right = Vector3.Cross(Vector3.up, fwd);
            if (b.scanT <= 0f)
            {
                b.scanT = 0.12f;
                var origin = new Vector3(b.pos.x, b.y + 0.75f, b.pos.z);
                if (Blocked(origin, fwd))
                {
                    float pick = b.latTarget, bestOff = float.MaxValue;
                    bool found = false;
                    // With halfWidth 4 the candidates run from -3 m towards 3 m in 0.7 m steps,
                    // about nine of them.
                    for (float lat = -halfWidth + 1f; lat <= halfWidth - 1f; lat += Width)
                    {
                        // lat is measured along the route's right and right along the heading, so
                        // dir flips the sign for reverse travel.
                        if (Blocked(origin + right * ((lat - b.lat) * b.dir), fwd)) continue;
                        float off = Mathf.Abs(lat - b.lat);
                        if (off < bestOff) { bestOff = off; pick = lat; found = true; }
                    }
                    // The swerve holds for 1.2 s, then lat eases back to the lane offset. With no
                    // clear lane the target is unchanged.
                    if (found) { b.latTarget = pick; b.avoid = 1.2f; }
                }
            }
            b.avoid -= dt;
            b.lat = Mathf.MoveTowards(b.lat, b.avoid > 0f ? b.latTarget : LaneOffset(b), 3f * dt); // ease over, never snap

            // Look-ahead is 0.45 s of travel, clamped to 4–9 m. At 15 m/s that is 6.75 m.
            float look = Mathf.Clamp(b.speed * 0.45f, 4f, 9f);
            SampleAt(b, b.s + b.dir * look, out var lookPt, out var lookTan);
            var lanePt = lookPt + Vector3.Cross(Vector3.up, lookTan) * b.lat;
            var flat = lanePt - b.pos; flat.y = 0f;
            // Hold the heading when there's nowhere new to steer to (flat.sqrMagnitude ~ 0 at a lane's end):
            // Atan2(0,0) would otherwise read as heading 0 and yank the bike sideways for a frame.
            float wantYaw = flat.sqrMagnitude > 0.01f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : b.heading;
            float turn = Mathf.Abs(Mathf.DeltaAngle(b.heading, wantYaw));
            b.heading = Mathf.MoveTowardsAngle(b.heading, wantYaw, turnRate * dt);

            b.slow -= dt;
            // Up to 55% slower in a 70° or sharper turn. At 35° and cruise 15 the goal is about
            // 10.9 m/s.
            float goal = cruise * b.speedMul * (1f - 0.55f * Mathf.Clamp01(turn / 70f));
            if (b.slow > 0f) goal = Mathf.Min(goal, 5f);
            b.speed = Mathf.MoveTowards(b.speed, goal, 8f * dt);
            fwd = Quaternion.Euler(0f, b.heading, 0f) * Vector3.forward;
            b.pos += fwd * (b.speed * dt);

            // Honk at the skater when heading towards him within earshot.
            b.honkCd -= dt;
            if (skater != null && b.honkCd <= 0f && _honk != null && b.src != null && Time.timeScale > 0.01f)
            {
                var toS = skater.transform.position - b.pos; toS.y = 0f;
                float d = toS.magnitude;
                // 26 m range, over 2 m away, within about 53° of the heading (cos 0.6). The next
                // honk comes 2.6–4.1 s later.
                if (d < 26f && d > 2f && Vector3.Dot(fwd, toS / d) > 0.6f) // it's the one heading at the skater
                {
                    b.src.pitch = 0.95f + 0.2f * (float)_rng.NextDouble();
                    b.src.PlayOneShot(_honk, GameSettings.SfxVolume);
                    b.honkCd = 2.6f + 1.5f * (float)_rng.NextDouble();
                }
            }

            var ahead = b.pos + fwd * 0.8f;
            var behind = b.pos - fwd * 0.8f;
            // Rays start 1.2 m above the bike, so higher decks are ignored. Ahead and behind are
            // averaged only when all three rays hit.
            float gA = GroundAt(ahead, b.y + 1.2f, out bool hasA);
            float gB = GroundAt(behind, b.y + 1.2f, out bool hasB);
            float ground = GroundAt(b.pos, b.y + 1.2f, out bool hasG);
            if (hasG && hasA && hasB) ground = (gA + gB) * 0.5f;
            if (!b.air)
            {
                if (!hasG || ground < -0.1f)
                {
                    // No ground under a bike: hide it when away from the skater, else hold its height.
                    if (!Near(b)) { SetHidden(b, true); return; }
                    ground = b.y;
                    hasG = true;
                }
                else if (!Near(b) && !GroundAhead(b.pos + fwd * 6f, b.y)) { SetHidden(b, true); return; }
            }
            if (!hasG) ground = -50f; // nothing below while airborne: keep falling
            ground += 0.06f;           // wheel radius above the surface
            if (b.air)
            {
                b.vy += Physics.gravity.y * dt;
                b.y += b.vy * dt;
                if (b.y <= ground) { b.y = ground; b.air = false; b.vy = 0f; }
            }
            else
            {
                float target = (ground - b.y) / dt;
                // A drop of more than 0.35 m goes airborne. Upward speed is kept up to 9 m/s and
                // downward speed is dropped.
                if (ground < b.y - 0.35f) { b.air = true; b.vy = Mathf.Clamp(b.vy, 0f, 9f); }  // drove off the road
                else
                {
                    b.vy = Mathf.Lerp(b.vy, Mathf.Clamp(target, -6f, 9f), 0.5f);
                    b.y = ground > b.y ? ground : Mathf.Lerp(b.y, ground, 1f - Mathf.Exp(-25f * dt));  // hug ramps, don't float down them
                }
            }
            // Pitch comes from the rise over the 1.6 m wheelbase. A 0.4 m rise gives about -14°,
            // since a negative X rotation lifts the nose. In the air it decays by 10% per frame.
            float wantPitch = !b.air && hasA && hasB ? -Mathf.Atan2(gA - gB, 2f * 0.8f) * Mathf.Rad2Deg : b.pitch * 0.9f;
            b.pitch = Mathf.Lerp(b.pitch, Mathf.Clamp(wantPitch, -35f, 35f), 1f - Mathf.Exp(-14f * dt));  // bank up ramps

            Place(b);
        }

        /// <summary>Is there ground at a point and not too much above our own height?</summary>
        static bool GroundAhead(Vector3 p, float y)
        {
            float g = GroundAt(p, y + 1.5f, out bool f);
            // True only for a floor above -0.1 that is less than 2 m above y.
            return f && g > -0.1f && g < y + 2f;
        }

        /// <summary>Is there a real obstacle (not a moving body, not a floor or gentle slope) within a few metres
        /// ahead along the travel direction?</summary>
        static bool Blocked(Vector3 origin, Vector3 dir)
        {
            if (!Physics.SphereCast(origin, 0.4f, dir, out var hit, 7f, ~0, QueryTriggerInteraction.Ignore))
                return false;
            var col = hit.collider;
            if (col.attachedRigidbody != null) return false;
            if (hit.normal.y > 0.97f) return false; // pavement / road tarmac ahead
            // This test must come before the slope test, or ramp faces with normal.y between 0.7
            // and 0.97 would count as passable.
            if (col.GetComponentInParent<Ramp>() != null) return true; // a ramp that a bike would only clip, not be able to ride
            if (hit.normal.y > 0.7f) return false; // gentler slopes: pass over
            return true;
        }

        /// <summary>Vertical-down cast: all hits, the highest floor wins.</summary>
        static float GroundAt(Vector3 p, float fromY, out bool found)
        {
            found = false;
            var hits = Physics.RaycastAll(new Vector3(p.x, fromY, p.z), Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore);
            float best = -999f;
            foreach (var h in hits)
            {
                // Steep faces and bodies with a rigidbody never count as floor. With no floor the
                // result is -999 and found stays false.
                if (h.collider.attachedRigidbody != null || h.normal.y < 0.3f) continue; // not a floor for a bike
                if (h.point.y > best) { best = h.point.y; found = true; }
            }
            return best;
        }
    }
}
