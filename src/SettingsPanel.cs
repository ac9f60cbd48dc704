/*
 * An IMGUI settings card, redrawn by calling Draw on every GUI event; the host draws all boxes,
 * text and buttons through the Box, Txt and Btn delegates. It toggles the key-hint pref, sets SFX
 * and Music volume with a custom slider, and edits the player name. Open should run when the panel
 * is shown, so that the name field starts from the current name. Draw returns whatever Btn reports
 * for the Back button.
 */
using UnityEngine;

namespace Skate
{
    /// <summary>Settings: SFX/Music volume, HUD key hints and the player
    /// name, drawn through primitives supplied by the host.</summary>
    public class SettingsPanel
    {
        // Shared house style.
        static readonly Color Ink = new Color(0.04f, 0.05f, 0.09f);
        static readonly Color Cyan = new Color(0.3f, 0.77f, 1f);

        /// <summary>
        /// Draw calls these delegates without null checks, so the host must set all three first.
        /// </summary>
        public System.Action<Rect, Color, float, float> Box;
        public System.Action<Rect, string, int, Color, TextAnchor> Txt;
        public System.Func<Rect, string, bool, int, bool> Btn;

        /// <summary>
        /// Text in the name field; _backup holds the name from before focus, and _focused holds the
        /// focus state from the previous Draw.
        /// </summary>
        string _edit = "";
        string _backup = "";
        bool _focused;
        /// <summary>
        /// Created lazily inside Draw, because GUI.skin can only be read during OnGUI.
        /// </summary>
        GUIStyle _field;

        /// <summary>IMGUI gives a focused field every key, including WASD -
        /// the driver checks this so typing a name never pushes the board.</summary>
        public bool NameFocused => _focused;

        /// <summary>The player's name - from the online world when there is
        /// one, otherwise from prefs, created on first read.</summary>
        public static string PlayerName()
        {
            // When an online world exists, its name is always used and prefs are skipped.
            if (Skate.Online.OnlineWorld.Instance != null) return Skate.Online.OnlineWorld.Instance.PlayerName;
            string n = PlayerPrefs.GetString("skate.name", "");
            if (string.IsNullOrEmpty(n))
            {
                // The upper bound is exclusive, giving Skater1000 to Skater9999. The name is
                // stored so later reads return the same one.
                n = "Skater" + Random.Range(1000, 10000);
                PlayerPrefs.SetString("skate.name", n);
            }
            return n;
        }

        static void SaveName(string n)
        {
            // Offline, the name passes through CleanName before it is stored and saved to disk;
            // online, the raw text goes to SetName.
            if (Skate.Online.OnlineWorld.Instance != null) Skate.Online.OnlineWorld.Instance.SetName(n);
            else { PlayerPrefs.SetString("skate.name", Skate.Online.WorldState.CleanName(n)); PlayerPrefs.Save(); }
        }

        public void Open() { _edit = PlayerName(); _focused = false; }

        /// <summary>Returns true when the player taps back.</summary>
        public bool Draw(float w)
        {
            // The toggle row is only painted on Repaint events, but its invisible button must run
            // on every event to receive clicks.
            bool repaint = Event.current.type == EventType.Repaint;
            // Centred on width w: when w is 1280, the panel spans x 430 to 850.
            var p = new Rect(w * 0.5f - 210f, 100f, 420f, 520f);
            Box(p, new Color(Ink.r + 0.04f, Ink.g + 0.05f, Ink.b + 0.08f, 0.96f), 24f, 0f);
            Box(p, new Color(1f, 1f, 1f, 0.12f), 24f, 1.5f);
            Txt(new Rect(p.x, p.y + 18f, p.width, 48f), "SETTINGS", 36, Color.white, TextAnchor.MiddleCenter);

            float cy = p.y + 86f;
            float bw = p.width - 56f;
            float x = p.x + 28f;

            // HUD key hints toggle
            bool hints = PlayerPrefs.GetInt("skate.hudkeys", 1) == 1;
            var hr = new Rect(x, cy, bw, 46f);
            if (repaint)
            {
                bool over = hr.Contains(Event.current.mousePosition);
                Box(hr, new Color(1f, 1f, 1f, over ? 0.12f : 0.06f), 10f, 0f);
                var tick = new Rect(hr.x + 12f, hr.y + 11f, 24f, 24f);
                Box(tick, hints ? Cyan : new Color(1f, 1f, 1f, 0.15f), 7f, 0f);
                if (hints) Txt(tick, "x", 18, Ink, TextAnchor.MiddleCenter);
                Txt(new Rect(hr.x + 48f, hr.y, hr.width - 56f, hr.height), "Show key hints",
                    18, Color.white, TextAnchor.MiddleLeft);
            }
            // An unstyled button over the row makes the whole row clickable. Hints default to on
            // until 0 is stored.
            if (GUI.Button(hr, GUIContent.none, GUIStyle.none))
            { hints = !hints; PlayerPrefs.SetInt("skate.hudkeys", hints ? 1 : 0); PlayerPrefs.Save(); }
            cy += 62f;

            // Volumes
            float sv = GameSettings.SfxVolume;
            VolumeRow(x, ref cy, bw, "SFX", ref sv);
            // Writes back only on a real change, so the setter isn't called on every GUI event.
            if (Mathf.Abs(sv - GameSettings.SfxVolume) > 0.0005f) GameSettings.SfxVolume = sv;
            float mv = GameSettings.MusicVolume;
            VolumeRow(x, ref cy, bw, "Music", ref mv);
            if (Mathf.Abs(mv - GameSettings.MusicVolume) > 0.0005f) GameSettings.MusicVolume = mv;

            // Name
            Txt(new Rect(x, cy, bw, 24f), "Player name:", 16, new Color(1f, 1f, 1f, 0.75f), TextAnchor.MiddleLeft);
            cy += 26f;
            if (_field == null)
                _field = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            // While not editing, the field follows name changes made elsewhere.
            if (!_focused && _edit != PlayerName()) _edit = PlayerName();
            GUI.SetNextControlName("PlayerName");
            string ed = GUI.TextField(new Rect(x, cy, bw, 40f), _edit, 16, _field);
            bool nowFocused = GUI.GetNameOfFocusedControl() == "PlayerName";
            // Gaining focus clears the field for fresh typing and keeps the old name to restore.
            if (nowFocused && !_focused) { _backup = PlayerName(); ed = ""; }
            // Leaving the field blank puts back the old name instead of an empty one.
            if (!nowFocused && _focused && ed.Trim().Length == 0) ed = _backup;
            _focused = nowFocused;
            if (ed != _edit)
            {
                _edit = ed;
                // Every non-blank edit is saved immediately; whitespace alone is never stored.
                if (ed.Trim().Length > 0) SaveName(ed);
            }
            cy += 62f;

            return Btn(new Rect(x, cy, bw, 46f), "Back", true, 22);
        }

        /// <summary>
        /// Draws a label row with the value on the right (0.5 shows "50%", 0.001 or below shows
        /// "Off"), then the slider, moving y down 70 px in all.
        /// </summary>
        void VolumeRow(float x, ref float y, float bw, string label, ref float v)
        {
            Txt(new Rect(x, y, bw * 0.6f, 24f), label, 16, new Color(1f, 1f, 1f, 0.75f), TextAnchor.MiddleLeft);
            Txt(new Rect(x + bw * 0.6f, y, bw * 0.4f, 24f),
                v <= 0.001f ? "Off" : Mathf.RoundToInt(v * 100f) + "%", 16, Color.white, TextAnchor.MiddleRight);
            y += 26f;
            v = Slider(new Rect(x, y, bw, 30f), v);
            y += 44f;
        }

        /// <summary>
        /// Clicking inside r takes hotControl and jumps the value to the mouse; dragging follows
        /// the mouse while it holds control, and MouseUp releases it. The track is inset 12 px per
        /// side so the knob stays inside r: with r.x 0 and width 364, the track runs from 12 to
        /// 352, and a click at x 182 gives 170 / 340 = 0.5.
        /// </summary>
        float Slider(Rect r, float v)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var ev = Event.current;
            float trackL = r.x + 12f, trackR = r.xMax - 12f;
            if (ev.type == EventType.MouseDown && r.Contains(ev.mousePosition))
            {
                GUIUtility.hotControl = id;
                v = Mathf.Clamp01((ev.mousePosition.x - trackL) / (trackR - trackL));
                ev.Use();
            }
            else if (ev.type == EventType.MouseDrag && GUIUtility.hotControl == id)
            {
                v = Mathf.Clamp01((ev.mousePosition.x - trackL) / (trackR - trackL));
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                ev.Use();
            }
            if (ev.type == EventType.Repaint)
            {
                float cy = r.center.y;
                Box(new Rect(trackL, cy - 4f, trackR - trackL, 8f), new Color(1f, 1f, 1f, 0.16f), 4f, 0f);
                // The 8 px minimum keeps a small cap showing when the value is zero.
                Box(new Rect(trackL, cy - 4f, Mathf.Max(8f, (trackR - trackL) * v), 8f), Cyan, 4f, 0f);
                Box(new Rect(trackL + (trackR - trackL) * v - 12f, cy - 12f, 24f, 24f), Color.white, 12f, 0f);
            }
            return v;
        }
    }
}
