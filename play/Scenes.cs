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

            var skater = SkaterFactory.Create(Vector3.zero, Quaternion.identity);
            skater.AddComponent<WebMotionServer>();

            var cam = new GameObject("Main Camera");
            cam.AddComponent<Camera>();
            cam.AddComponent<SkateCamera>().SetTarget(skater.transform);

            // The session's score keeper sits in the scene, so OnlineWorld finds it on the scene load.
            new GameObject("ScoreSystem").AddComponent<ScoreSystem>();
            new GameObject("HUD").AddComponent<SkateHud>();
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
