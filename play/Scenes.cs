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

        /// <summary>A map: the ground, the skater with the phone controller, the chase camera and the HUD.</summary>
        static void BuildMap()
        {
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

            var skater = SkaterFactory.Create(Vector3.zero, Quaternion.identity);
            skater.AddComponent<WebMotionServer>();

            var cam = new GameObject("Main Camera");
            cam.AddComponent<Camera>();
            cam.AddComponent<SkateCamera>().SetTarget(skater.transform);

            new GameObject("HUD").AddComponent<SkateHud>();
        }
    }
}
