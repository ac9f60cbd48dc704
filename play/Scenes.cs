using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Skate.Motion;

namespace Skate.Play
{
    /// <summary>What Unity's scenes would hold, built in code in build order.</summary>
    public static class Scenes
    {
        public static void RegisterGame()
        {
            SceneManager.AddScene(MapCatalog.MenuScene, () => new GameObject("MainMenu").AddComponent<MainMenu>());
            foreach (var map in MapCatalog.All) SceneManager.AddScene(map.scene, BuildMap);
        }

        /// <summary>The phone app: the phone's own sensors, and one scene with the sender.</summary>
        public static void RegisterPhone()
        {
            // A phone has these; the game's computer does not. It starts lying flat, screen up.
            GravitySensor.current = new GravitySensor();
            GravitySensor.current.gravity.Set(new Vector3(0f, 0f, -1f));
            LinearAccelerationSensor.current = new LinearAccelerationSensor();
            Gyroscope.current = new Gyroscope();
            SceneManager.AddScene("Phone", () => new GameObject("MotionSender").AddComponent<MotionSender>());
        }

        /// <summary>
        /// A map: the ground and the skate line, the skater with the phone controller, the chase
        /// camera, the score keeper and the HUD. The skater starts at the origin facing +z (the README's map).
        /// </summary>
        static void BuildMap()
        {
            // Finite, so riding off an edge falls below the skater's killHeight.
            Block("Ground", null, new Vector3(0f, -0.5f, 40f), new Vector3(40f, 1f, 120f));

            // On the right of the line, two rails joined end to end, then a barrier that grinds
            // only with the grind button; on the left, a rail with its own name and points.
            AddRail("Rail A", new Vector3(1f, 0.6f, 9f));
            AddRail("Rail B", new Vector3(1f, 0.6f, 15f));
            var gold = AddRail("Gold Rail", new Vector3(-1f, 0.6f, 25f));
            gold.trickName = "Gold Rail";
            gold.pointsMultiplier = 2f;
            AddRail("Barrier", new Vector3(1f, 0.6f, 35f)).manualOnly = true;

            Slope(AddRamp("Kicker", false), new Vector3(0f, 0f, 44f), 32f, 6f, 4f, 3.2f);

            // The quarter-pipe: a curve of steepening planks, kept thin so the ground ray meets no
            // end face at the lip, and below 60 degrees so that ray starts inside the skater's own
            // sphere.
            var qp = AddRamp("Quarter Pipe", false);
            Vector3 lip = new Vector3(0f, 0f, 75f);
            foreach (float pitch in new[] { 15f, 30f, 45f, 58f })
                lip = Slope(qp, lip, pitch, 0.9f, 20f, 0f);
            // A deck behind closes it, low enough that the ray misses it at take-off.
            float deck = lip.y - 0.4f;
            Block("Deck", qp, new Vector3(0f, deck * 0.5f, lip.z + 1f), new Vector3(20f, deck, 2f));

            // Left of the start, facing -x, the fallen king: a rough slope up to his crown.
            var king = AddRamp("King Statue", true);
            king.SetPositionAndRotation(new Vector3(-6f, 0f, 0f), Quaternion.Euler(0f, -90f, 0f));
            Vector3 top = Slope(king, Vector3.zero, 20f, 5f, 4f, 1.7f);
            Block("Crown", king, new Vector3(0f, 1.5f, top.z + 0.75f), new Vector3(4f, 3f, 1.5f));

            var skater = SceneManager.GetActiveScene().name == "Nanjing" ? RiggedSkater() : SkaterFactory.Create(Vector3.zero, Quaternion.identity);
            skater.AddComponent<WebMotionServer>();

            var cam = new GameObject("Main Camera");
            cam.AddComponent<Camera>();
            cam.AddComponent<SkateCamera>().SetTarget(skater.transform);

            // The session's score keeper sits in the scene, so OnlineWorld finds it on the scene load.
            new GameObject("ScoreSystem").AddComponent<ScoreSystem>();
            new GameObject("HUD").AddComponent<SkateHud>();
            BuildProps(skater.GetComponent<SkateController>());
        }

        /// <summary>
        /// Nanjing's skater, from SkaterFactory's rigged branch: a placeholder human rig (an Animator with a
        /// human Avatar, a skinned capsule, feet and toe bones by name) on a board of a deck and four wheels.
        /// </summary>
        static GameObject RiggedSkater()
        {
            var character = new GameObject("Character");
            character.AddComponent<Animator>().avatar = new Avatar { name = "PlaceholderAvatar", isHuman = true };
            var capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            var skin = new GameObject("Mesh").AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = capsule.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(capsule);
            skin.transform.SetParent(character.transform, false);
            skin.transform.localPosition = new Vector3(0f, 0.875f, 0f);
            skin.transform.localScale = new Vector3(0.35f, 0.875f, 0.35f);
            var hips = Bone("Hips", character.transform, new Vector3(0f, 0.95f, 0f));
            foreach (var side in new[] { "Left", "Right" })
            {
                // Feet apart along the board once the stance turns the rig sideways.
                var foot = Bone(side + "Foot", hips, new Vector3(side == "Left" ? -0.22f : 0.22f, -0.87f, 0f));
                Bone(side + "Toes", foot, new Vector3(0f, -0.05f, 0.13f));
            }

            // The board's length lies along x and its axles along z, as SkaterFactory turns it.
            var board = new GameObject("Board");
            Prim(PrimitiveType.Cube, board.transform, new Vector3(0f, 0.11f, 0f), new Vector3(0.8f, 0.02f, 0.21f));
            foreach (var x in new[] { -0.27f, 0.27f })
            {
                Prim(PrimitiveType.Cube, board.transform, new Vector3(x, 0.09f, 0f), new Vector3(0.05f, 0.03f, 0.16f));
                foreach (var z in new[] { -0.08f, 0.08f })
                    Prim(PrimitiveType.Cylinder, board.transform, new Vector3(x, 0.05f, z), new Vector3(0.1f, 0.025f, 0.1f))
                        .localRotation = Quaternion.Euler(90f, 0f, 0f);
            }

            var skater = SkaterFactory.Create(Vector3.zero, Quaternion.identity, character: character, board: board);
            Object.DestroyImmediate(character);
            Object.DestroyImmediate(board);
            return skater;
        }

        static Transform Bone(string name, Transform parent, Vector3 localPos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPos;
            return t;
        }

        /// <summary>
        /// The world props, all off the skate line ahead (+z): straight behind the spawn the toys in a
        /// row, a plaza, the street across with traffic and the harbour with its boat; the bike path
        /// down the ground's left side; the plants behind on the right. Props have no colliders; their
        /// scripts watch the skater's position themselves.
        /// </summary>
        static void BuildProps(SkateController skater)
        {
            // Prefabs live under an inactive holder: out of the world, while their copies come out active.
            var prefabs = new GameObject("Prefabs").transform;
            prefabs.gameObject.SetActive(false);
            var bike = new GameObject("Bike").transform;   // 1 m long, facing -z
            bike.SetParent(prefabs, false);
            Prim(PrimitiveType.Cube, bike, new Vector3(0f, 0.32f, 0f), new Vector3(0.14f, 0.18f, 0.55f));
            foreach (var z in new[] { -0.34f, 0.34f })
                Prim(PrimitiveType.Cylinder, bike, new Vector3(0f, 0.15f, z), new Vector3(0.3f, 0.04f, 0.3f)).localRotation = Quaternion.Euler(0f, 0f, 90f);
            Prim(PrimitiveType.Capsule, bike, new Vector3(0f, 0.6f, 0.05f), new Vector3(0.2f, 0.2f, 0.2f));
            Prim(PrimitiveType.Sphere, bike, new Vector3(0f, 0.88f, 0f), new Vector3(0.16f, 0.16f, 0.16f));

            // Behind the ground a plaza, then the street across (along x) with a wide quay beyond its
            // lanes, then the harbour.
            Block("Plaza", null, new Vector3(0f, -0.5f, -25.5f), new Vector3(40f, 1f, 13f));
            var street = GameObject.CreatePrimitive(PrimitiveType.Cube);
            street.name = "Street";
            street.transform.position = new Vector3(220f, -0.5f, -56f);
            street.transform.localScale = new Vector3(500f, 1f, 48f);
            var traffic = new GameObject("Traffic").AddComponent<Traffic>();
            // A point every 20 m: Traffic finds the rider by the nearest point and keeps its cars around it.
            traffic.path = Enumerable.Range(0, 26).Select(i => new Vector3(-30f + 20f * i, 0f, -40f)).ToArray();
            traffic.carPrefabs = new[]
            {
                Car(prefabs, "Taxi", new Vector3(1.8f, 1.5f, 4.4f)),
                Car(prefabs, "Cop", new Vector3(1.9f, 1.55f, 4.8f)),
                Car(prefabs, "SUV", new Vector3(2f, 1.9f, 4.8f)),
            };
            traffic.bikePrefab = bike.gameObject;
            traffic.skater = skater;

            // Bikes U-turn to their left at a dead end, so each end leaves room on that side.
            var bikes = new GameObject("PathBikes").AddComponent<PathBikes>();
            bikes.routes = new[]
            {
                new PathBikes.Route { pts = new[] { new Vector3(-12f, 0f, 64f), new Vector3(-12f, 0f, 44f), new Vector3(-12f, 0f, 24f), new Vector3(-12f, 0f, 10f) } },
                new PathBikes.Route { pts = new[] { new Vector3(-12f, 0f, 10f), new Vector3(-16f, 0f, -2f), new Vector3(-16f, 0f, -16f), new Vector3(-14f, 0f, -28f) } },
            };
            bikes.bikePrefab = bike.gameObject;
            bikes.count = 4;
            bikes.spawnDistance = 40f;
            bikes.modelYaw = 180f;
            bikes.skater = skater;

            var water = Prim(PrimitiveType.Plane, null, new Vector3(50f, -0.6f, -110f), new Vector3(24f, 1f, 6f));
            water.name = "Water";
            water.gameObject.AddComponent<WaterFlow>();
            var boat = new GameObject("Boat");
            boat.transform.position = new Vector3(20f, -0.4f, -105f);
            Prim(PrimitiveType.Cube, boat.transform, new Vector3(0f, 0.3f, 0f), new Vector3(2.4f, 0.8f, 6f));
            Prim(PrimitiveType.Cube, boat.transform, new Vector3(0f, 1.1f, 1f), new Vector3(1.8f, 0.9f, 2.2f));
            var ferry = boat.AddComponent<Boat>();
            ferry.a = new Vector3(-10f, 0f, -105f);
            ferry.b = new Vector3(50f, 0f, -105f);
            ferry.speed = 4f;

            // The toys in a row behind the spawn: turn round and roll through them.
            var rocker = new GameObject("Rocker");
            rocker.transform.position = new Vector3(0f, 0.1f, -6f);
            Prim(PrimitiveType.Cube, rocker.transform, new Vector3(0f, 0.05f, 0f), new Vector3(1.2f, 0.1f, 3f));
            rocker.AddComponent<Rocker>();
            var spinner = new GameObject("Spinner");
            spinner.transform.position = new Vector3(1f, 0f, -11f);   // off the row's line, so passing turns it
            Prim(PrimitiveType.Cylinder, spinner.transform, new Vector3(0f, 0.03f, 0f), new Vector3(3f, 0.03f, 3f));
            Prim(PrimitiveType.Cube, spinner.transform, new Vector3(0f, 0.1f, 0f), new Vector3(2.6f, 0.08f, 0.2f));
            spinner.AddComponent<Spinner>();
            var frame = new GameObject("SwingFrame").transform;
            frame.position = new Vector3(0f, 0f, -16f);
            Prim(PrimitiveType.Cube, frame, new Vector3(0f, 2.5f, 0f), new Vector3(3.2f, 0.1f, 0.1f));
            foreach (var x in new[] { -1.5f, 1.5f }) Prim(PrimitiveType.Cylinder, frame, new Vector3(x, 1.25f, 0f), new Vector3(0.1f, 1.25f, 0.1f));
            var swing = new GameObject("Swing");
            swing.transform.position = new Vector3(0f, 0f, -16f);
            Prim(PrimitiveType.Cube, swing.transform, new Vector3(0f, 0.2f, 0f), new Vector3(1.4f, 0.06f, 0.45f));
            foreach (var x in new[] { -0.6f, 0.6f }) Prim(PrimitiveType.Cube, swing.transform, new Vector3(x, 1.35f, 0f), new Vector3(0.03f, 2.3f, 0.03f));
            var seats = swing.AddComponent<SwingSeats>();
            seats.barAxis = Vector3.right;
            seats.pivot = new Vector3(0f, 2.5f, -16f);

            var wind = new GameObject("Wind").AddComponent<WindField>();
            var spots = new[] { new Vector3(10f, 0f, -6f), new Vector3(13f, 0f, -10f), new Vector3(8f, 0f, -13f), new Vector3(16f, 0f, -5f) };
            wind.plants = new Transform[spots.Length];
            for (int i = 0; i < spots.Length; i++)
            {
                var plant = new GameObject("Plant" + (i + 1)).transform;
                plant.position = spots[i];
                float h = 0.8f + 0.6f * i;
                Prim(PrimitiveType.Cylinder, plant, new Vector3(0f, h * 0.5f, 0f), new Vector3(0.12f, h * 0.5f, 0.12f));
                Prim(PrimitiveType.Sphere, plant, new Vector3(0f, h, 0f), Vector3.one * (0.5f + 0.3f * i));
                wind.plants[i] = plant;
            }
        }

        /// <summary>A placeholder car prefab: body, cabin and four wheels filling size (width, height, length).</summary>
        static GameObject Car(Transform prefabs, string name, Vector3 size)
        {
            var car = new GameObject(name).transform;
            car.SetParent(prefabs, false);
            Prim(PrimitiveType.Cube, car, new Vector3(0f, size.y * 0.37f, 0f), new Vector3(size.x, size.y * 0.45f, size.z));
            Prim(PrimitiveType.Cube, car, new Vector3(0f, size.y * 0.8f, -size.z * 0.05f), new Vector3(size.x * 0.9f, size.y * 0.4f, size.z * 0.5f));
            foreach (var x in new[] { -0.45f, 0.45f })
                foreach (var z in new[] { -0.32f, 0.32f })
                    Prim(PrimitiveType.Cylinder, car, new Vector3(x * size.x, 0.3f, z * size.z), new Vector3(0.6f, 0.1f, 0.6f)).localRotation = Quaternion.Euler(0f, 0f, 90f);
            return car.gameObject;
        }

        /// <summary>A primitive without its collider (placeholder art), placed under parent.</summary>
        static Transform Prim(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 scale)
        {
            var go = GameObject.CreatePrimitive(type);
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            return go.transform;
        }

        static GameObject Block(string name, Transform parent, Vector3 position, Vector3 size, float pitch = 0f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.SetLocalPositionAndRotation(position, Quaternion.Euler(-pitch, 0f, 0f));
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A plank rising towards the ramp's +z whose top face starts at foot; returns the top edge (in the ramp's space).</summary>
        static Vector3 Slope(Transform ramp, Vector3 foot, float pitch, float length, float width, float thickness)
        {
            var turn = Quaternion.Euler(-pitch, 0f, 0f);
            Vector3 along = turn * Vector3.forward;
            Block(ramp.name + " " + pitch, ramp, foot + along * (length * 0.5f) - turn * Vector3.up * (thickness * 0.5f),
                new Vector3(width, thickness, length), pitch);
            return foot + along * length;
        }

        static Transform AddRamp(string name, bool forgiving)
        {
            var ramp = new GameObject(name).AddComponent<Ramp>();
            ramp.forgiving = forgiving;
            return ramp.transform;
        }

        /// <summary>A 6 m rail along z.</summary>
        static Rail AddRail(string name, Vector3 centre)
        {
            var go = new GameObject(name);
            go.transform.position = centre;
            return go.AddComponent<Rail>();
        }
    }
}
