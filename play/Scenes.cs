using UnityEngine;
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

        public static void RegisterPhone()
        {
        }

        /// <summary>A map: the ground, the skater with the phone controller, the chase camera, the score keeper and the HUD.</summary>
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

            // The session's score keeper sits in the scene, so OnlineWorld finds it on the scene load.
            new GameObject("ScoreSystem").AddComponent<ScoreSystem>();
            new GameObject("HUD").AddComponent<SkateHud>();
        }
    }
}
