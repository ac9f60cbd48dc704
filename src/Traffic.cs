/*
 * Moves a fixed pool of cars and motorbikes along a polyline by arc length, keeping them within
 * Window metres of the path vertex nearest the skater. Start builds cumulative segment lengths
 * (_cum), which ClosestS and Sample use to convert between world points and arc length. Start also
 * creates the vehicles and scatters them around the skater. Each Update advances the vehicles,
 * respawns any that leave the window or the path, and places them again. It then tests the skater
 * against each vehicle's local box: inside the box below the roof bails the skater, and airborne
 * above it marks the vehicle so that a later grounded frame scores a jump.
 */
using System.Collections.Generic;
using UnityEngine;

// Road traffic: cars and motorbikes ride a world polyline inside a window of
// arc length around the rider. Riding into one bails the skater; landing on
// one scores a jump.
namespace Skate {

public class Traffic : MonoBehaviour
{
    /// <summary>
    /// At least two points are needed or the component disables itself; the point order defines
    /// travel direction +1.
    /// </summary>
    public Vector3[] path;                    // street axis polyline
    public GameObject[] carPrefabs;
    /// <summary>
    /// May be null: vehicles then circle the middle path vertex and no collisions or jumps are
    /// checked.
    /// </summary>
    public SkateController skater;
    // Motorbike parts: dark body, chrome, tyre, rider's jacket, helmet.
    [Tooltip("Motorbike parts: dark body, chrome, tyre, rider's jacket, helmet. " +
             "Real project materials: runtime primitives show pink in builds.")]
    public Material[] bikeMaterials;

    /// <summary>
    /// A motorbike with its rider, normalised to 1 m on its longest side and facing -Z.
    /// </summary>
    [Tooltip("A motorbike with its rider, normalised to 1 m on its longest side and facing -Z.")]
    public GameObject bikePrefab;
    /// <summary>
    /// Lateral offsets from the path axis, picked by Vehicle.lane; the side comes from the sign of
    /// dir.
    /// </summary>
    static readonly float[] Lanes = { 1.9f, 5.6f };
    /// <summary>
    /// Start reads only index 3 of Count and Speed: 30 vehicles with a base speed of 25.
    /// </summary>
    static readonly int[] Count = { 0, 8, 18, 30 };
    static readonly float[] Speed = { 0f, 13f, 19f, 25f };
    const float Window = 260f;                // +/-m of arc length around the rider

    class Vehicle
    {
        public Transform t;
        /// <summary>
        /// Arc length from path[0]; it can fall outside 0..total until the next Update respawns it,
        /// and Sample clamps it meanwhile.
        /// </summary>
        public float s;                       // arc length along path
        public float speed;
        public float length, width, height;
        public int dir, lane;
        public bool bike;
        public string jumpName;
        public int jumpPoints;
    }
    readonly List<Vehicle> _v = new List<Vehicle>();
    /// <summary>
    /// Fixed seed, so vehicle kinds, start spots and respawn jitter repeat on each run; the
    /// sideways throw in Hit uses UnityEngine.Random instead.
    /// </summary>
    System.Random _rng = new System.Random(7);
    /// <summary>
    /// _cum[i] is the path length from path[0] to path[i]; _cum[0] is 0 and the last entry is the
    /// total length.
    /// </summary>
    float[] _cum;
    Rigidbody _rb;
    float _hitCooldown;
    float _playerS;
    /// <summary>
    /// Set while the rider is airborne over a roof and cleared on scoring, on a hit or on a bail.
    /// </summary>
    Vehicle _over;                            // vehicle the rider is currently flying over

    void Start()
    {
        if (path == null || path.Length < 2 || carPrefabs == null || carPrefabs.Length == 0)
        { enabled = false; return; }
        _cum = new float[path.Length];
        for (int i = 1; i < path.Length; i++)
            _cum[i] = _cum[i - 1] + Vector3.Distance(path[i], path[i - 1]);
        if (skater != null) _rb = skater.GetComponent<Rigidbody>();

        float spd = Speed[3];
        int n = Count[3];
        for (int i = 0; i < n; i++)
        {
            // dir alternates per vehicle and lane per pair: i=0 gives +1/lane 0, i=1 gives -1/lane
            // 0, i=2 gives +1/lane 1, i=3 gives -1/lane 1.
            var v = new Vehicle { dir = i % 2 == 0 ? 1 : -1, lane = (i / 2) % 2 };
            v.bike = _rng.NextDouble() < 0.22;
            // Example: a bike in lane 1 gets 25 * 1.1 * 1.1 = 30.25, and a car in lane 0 gets 25 *
            // 0.85 = 21.25.
            v.speed = spd * (v.lane == 0 ? 0.85f : 1.1f) * (v.bike ? 1.1f : 1f);
            v.t = (v.bike ? MakeBike() : MakeCar(out v.length, out v.width, out v.height, out v.jumpName)).transform;
            // MakeBike returns no sizes, so a bike's box and jump name are fixed here.
            if (v.bike) { v.length = 2f; v.width = 0.7f; v.height = 1.95f; v.jumpName = "Moto Jump"; }
            v.jumpPoints = v.bike ? 600
                         : v.jumpName == "Cop Jump" ? 500
                         : v.jumpName == "SUV Jump" ? 450
                         : 300;
            v.t.SetParent(transform, false);
            // Offset relative to the rider, in -Window..Window; it becomes absolute once _playerS
            // is added below.
            v.s = Mathf.Lerp(-Window, Window, (float)_rng.NextDouble());
            _v.Add(v);
        }

        _playerS = ClosestS(skater != null ? skater.transform.position : path[path.Length / 2]);
        foreach (var v in _v) { v.s += _playerS; Place(v); }
    }

    GameObject MakeCar(out float length, out float width, out float height, out string jumpName)
    {
        var src = carPrefabs[_rng.Next(carPrefabs.Length)];
        // The jump name follows the model's name.
        string n = src.name;
        // Prefix tests are case-sensitive and run in this order; any other name becomes "Car
        // Jump", which scores the 300 fallback.
        jumpName = n.StartsWith("Cop") ? "Cop Jump"
                 : n.StartsWith("SUV") ? "SUV Jump"
                 : n.StartsWith("Taxi") ? "Taxi Jump"
                 : n.StartsWith("Sports") ? "Sports Car Jump" : "Car Jump";
        var go = Object.Instantiate(src);
        var b = new Bounds(go.transform.position, Vector3.zero);
        foreach (var r in go.GetComponentsInChildren<Renderer>()) b.Encapsulate(r.bounds);
        // Size comes from renderer bounds (grown from the root point) right after instancing; the
        // longer horizontal side becomes length whichever axis it lies on.
        length = Mathf.Max(b.size.z, b.size.x);
        width = Mathf.Min(b.size.z, b.size.x);
        height = b.size.y;
        return go;
    }

    GameObject MakeBike()
    {
        // Kit order: 0 dark body, 1 chrome, 2 tyre, 3 jacket, 4 helmet.
        Material M(int i)
        {
            if (bikeMaterials == null || bikeMaterials.Length == 0) return null;
            // Missing slots fall back to the last material: with two materials, M(4) returns index
            // 1. A null result keeps the primitive's default material.
            return bikeMaterials[Mathf.Min(i, bikeMaterials.Length - 1)];
        }
        var root = new GameObject("Motorbike");
        if (bikePrefab != null)
        {
            // Authored bike asset: turned to face along the lane and scaled up
            // from its normalised 1 m size.
            var bike = Object.Instantiate(bikePrefab, root.transform);
            // The 180-degree turn makes the prefab's -Z front point along +Z, which Place aims
            // along the lane. The scale makes it about 2.1 m if the prefab is 1 m as its tooltip
            // says.
            bike.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * bikePrefab.transform.localRotation;
            bike.transform.localScale = bikePrefab.transform.localScale * 2.1f;
            bike.transform.localPosition = Vector3.zero;
            return root;
        }
        Part(root.transform, PrimitiveType.Cube, new Vector3(0, 0.65f, 0), new Vector3(0.28f, 0.35f, 1.1f), M(0));
        Part(root.transform, PrimitiveType.Cube, new Vector3(0, 0.95f, 0.5f), new Vector3(0.12f, 0.1f, 0.5f), M(1));
        // Wheels at z = ±0.7 with radius 0.32 span about 2.04 m, matching the 2 m bike length set
        // in Start.
        foreach (var dz in new[] { 0.7f, -0.7f })
            Part(root.transform, PrimitiveType.Cylinder, new Vector3(0, 0.32f, dz), new Vector3(0.64f, 0.08f, 0.64f), M(2))
                .localRotation = Quaternion.Euler(0, 0, 90);
        Part(root.transform, PrimitiveType.Capsule, new Vector3(0, 1.25f, -0.1f), new Vector3(0.42f, 0.5f, 0.42f), M(3));
        Part(root.transform, PrimitiveType.Sphere, new Vector3(0, 1.85f, 0f), new Vector3(0.3f, 0.3f, 0.3f), M(4));
        return root;
    }

    static Transform Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat)
    {
        var go = GameObject.CreatePrimitive(type);
        // Contact is found by the box test in Update, not by physics.
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        if (mat != null) go.GetComponent<Renderer>().sharedMaterial = mat;
        return go.transform;
    }

    /// <summary>
    /// Returns the arc length of the nearest path vertex by horizontal distance, not the nearest
    /// point on a segment, so the result steps from vertex to vertex.
    /// </summary>
    float ClosestS(Vector3 p)
    {
        int best = 0; float bd = float.MaxValue;
        for (int i = 0; i < path.Length; i++)
        {
            float d = (path[i].x - p.x) * (path[i].x - p.x) + (path[i].z - p.z) * (path[i].z - p.z);
            if (d < bd) { bd = d; best = i; }
        }
        return _cum[best];
    }

    void Sample(float s, out Vector3 pos, out Vector3 tangent)
    {
        s = Mathf.Clamp(s, 0f, _cum[_cum.Length - 1]);
        int i = 0;
        while (i < path.Length - 2 && _cum[i + 1] < s) i++;
        float f = Mathf.InverseLerp(_cum[i], _cum[i + 1], s);
        pos = Vector3.Lerp(path[i], path[i + 1], f);
        tangent = path[i + 1] - path[i];
        tangent.y = 0f;
        tangent.Normalize();
    }

    void Place(Vehicle v)
    {
        Sample(v.s, out var pos, out var tan);
        // up × tangent is the right-hand side when facing along the tangent.
        var right = Vector3.Cross(Vector3.up, tan);
        // A dir -1 vehicle faces -tangent, so the negated offset still puts each direction on its
        // own right side.
        float lat = Lanes[v.lane] * (v.dir > 0 ? 1f : -1f);
        v.t.SetPositionAndRotation(pos + right * lat + Vector3.up * 0.03f,
            Quaternion.LookRotation(tan * v.dir, Vector3.up));
    }

    void Update()
    {
        float dt = Time.deltaTime;
        if (skater != null) _playerS = ClosestS(skater.transform.position);
        float total = _cum[_cum.Length - 1];

        foreach (var v in _v)
        {
            v.s += v.dir * v.speed * dt;
            if (Mathf.Abs(v.s - _playerS) > Window || v.s < 0f || v.s > total)
            {
                // Respawns behind the rider relative to travel, 85–100% of Window back. Example:
                // _playerS 500, dir +1, roll 0 gives 500 - 221 = 279.
                float at = _playerS - v.dir * Window * (0.85f + 0.15f * (float)_rng.NextDouble());
                // Keep the respawn clear of other vehicles in the same lane.
                float step = v.dir * 20f;
                // Up to six tries, each moving a further 20 m away from the rider, needing an 18 m
                // gap to same-lane, same-direction vehicles; if all fail, the last spot is kept.
                for (int tries = 0; tries < 6; tries++)
                {
                    // Past an end of the path the spot is that end, and the search turns back along it.
                    if (at < 5f || at > total - 5f) { at = Mathf.Clamp(at, 5f, total - 5f); step = -step; }
                    bool clear = true;
                    foreach (var o in _v)
                        if (o != v && o.dir == v.dir && o.lane == v.lane
                            && Mathf.Abs(o.s - at) < 18f) { clear = false; break; }
                    if (clear) break;
                    at -= step;
                }
                v.s = Mathf.Clamp(at, 5f, total - 5f);
            }
            Place(v);
        }

        if (skater == null) return;
        _hitCooldown -= dt;
        var sp = skater.transform.position;
        foreach (var v in _v)
        {
            // In vehicle space x is sideways, z is along and y is up from the origin. The box adds
            // a 0.2 m margin; the hit band runs from 0.5 m below the origin to just under the
            // roof. Break stops after the first hit.
            var lp = v.t.InverseTransformPoint(sp);
            if (Mathf.Abs(lp.x) < v.width * 0.5f + 0.2f && Mathf.Abs(lp.z) < v.length * 0.5f + 0.2f)
            {
                // Above the roof and airborne: track it and score it on landing;
                // riding into one bails.
                if (lp.y > v.height - 0.05f && !skater.Grounded && skater.State != SkateState.Bail)
                    _over = v;
                else if (_hitCooldown <= 0f && lp.y > -0.5f && lp.y <= v.height - 0.05f)
                { _over = null; Hit(v); break; }
            }
        }
        // Landing on the roof also scores: a grounded rider above the roof line matches neither
        // branch above, so _over remains set. No score is given while the hit cooldown runs.
        if (_over != null && skater.Grounded && _hitCooldown <= 0f)
        {
            ScoreSystem.GetOrCreate().AddTrick(_over.jumpName, _over.jumpPoints);
            _over = null;
        }
        else if (_over != null && skater.State == SkateState.Bail) _over = null;
    }

    void Hit(Vehicle v)
    {
        // The 2 s cooldown keeps the same contact from bailing again each frame.
        _hitCooldown = 2f;
        skater.Bail();
        // Example: a vehicle at 25 throws the skater 30 along its heading, 6 up and up to 2
        // sideways.
        if (_rb != null && !_rb.isKinematic)
            _rb.linearVelocity = v.t.forward * (v.speed * 1.2f) + Vector3.up * 6f
                               + v.t.right * Random.Range(-2f, 2f);
    }
}

}
