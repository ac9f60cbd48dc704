/*
 * Holds the fixed list of playable maps and keeps the player's chosen map id in PlayerPrefs, so
 * the choice survives restarts. IdForScene turns a loaded scene name back into its map id.
 */
using UnityEngine;

namespace Skate
{
    /// <summary>The playable maps and the choice that decides which one opens on "Play".</summary>
    public static class MapCatalog
    {
        /// <summary>The scene the menus live in.</summary>
        public const string MenuScene = "MainMenu";

        public struct Map
        {
            public string id;
            public string title;
            /// <summary>
            /// The scene name that IdForScene matches on exactly (case-sensitive string equality).
            /// </summary>
            public string scene;
            public string blurb;
            public Color tint;
        }

        public static readonly Map[] All = new[]
        {
            new Map
            {
                id = "hello",
                title = "Hello Game",
                scene = "DowntownPlaza",
                tint = new Color(0.30f, 0.77f, 1f),
                blurb = "The downtown plaza: ramps, rails and the king statue. A quick two minutes."
            },
            new Map
            {
                id = "nanjing",
                title = "Nanjing Jiulonghu",
                scene = "Nanjing",
                tint = new Color(1f, 0.55f, 0.30f),
                blurb = "Jiulong Lake riverside, about a kilometre long: bike path, rainbow bridge, highway ramps and tunnels."
            }
        };

        public static string Selected
        {
            // With no stored id this falls back to the first map, "hello". A stored id is returned
            // as is, even if no entry in All has it.
            get => PlayerPrefs.GetString("skate.map", All[0].id);
            set
            {
                PlayerPrefs.SetString("skate.map", value);
                // Writes the choice to disk right away instead of waiting for a normal quit.
                PlayerPrefs.Save();
            }
        }

        public static string IdForScene(string scene)
        {
            foreach (var m in All)
                if (m.scene == scene) return m.id;
            // Returned for any scene no map uses, such as MenuScene.
            return null;
        }
    }
}
