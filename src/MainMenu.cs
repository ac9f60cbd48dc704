/*
 * Draws the front menu with immediate-mode GUI and turns keyboard, gamepad or mouse choices into a
 * map load. MapCatalog.All supplies the cards, and _sel is the index shared by Update's arrow and
 * d-pad handling, OnGUI's hover and click handlers, and Play, which stores the chosen id in
 * MapCatalog.Selected and loads that map's scene. The _settings and _credits flags switch OnGUI to
 * a separate page and stop Update's map navigation; Escape clears both. Painting goes through Box,
 * Txt and Btn, which draw only in Repaint events, while invisible GUI.Button calls take clicks;
 * the same three are handed to the SettingsPanel.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace Skate
{
    /// <summary>Front end: a card per map from MapCatalog over the menu background,
    /// a big Play button, Settings, Quit, Credits and a small music player bar.
    /// Saturated pill buttons and drop shadows on the type.</summary>
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Index into MapCatalog.All of the highlighted card; Start restores it from
        /// MapCatalog.Selected and leaves it at 0 when no id matches.
        /// </summary>
        int _sel;
        /// <summary>
        /// Unscaled time at Start; OnGUI measures the selected card's lift fade from it.
        /// </summary>
        float _t0;
        /// <summary>
        /// While either flag is set, OnGUI draws only that page and Update ignores map navigation.
        /// </summary>
        bool _settings;
        bool _credits;

        /// <summary>
        /// Settings page, built in Start with this menu's paint primitives so it matches the rest
        /// of the screen.
        /// </summary>
        SettingsPanel _panel;
        Texture2D _bg;
        /// <summary>
        /// Card art by card position; cards past the end reuse the last entry because OnGUI clamps
        /// the index.
        /// </summary>
        readonly Texture2D[] _cardArt = new Texture2D[2];

        /// <summary>
        /// Label styles keyed by Style's packed key, so each size, alignment and weight is built
        /// once.
        /// </summary>
        readonly Dictionary<int, GUIStyle> _styles = new Dictionary<int, GUIStyle>();

        // PALETTE
        static readonly Color Ink    = new Color(0.04f, 0.05f, 0.09f);
        static readonly Color Cyan   = new Color(0.30f, 0.77f, 1f);
        static readonly Color Orange = new Color(1f, 0.55f, 0.10f);   // Play + selected ring
        static readonly Color Gold   = new Color(1f, 0.82f, 0.25f);

        void Start()
        {
            Time.timeScale = 1f;   // a pause from the map would follow us here otherwise
            // Unscaled, so the fade-in runs the same whatever timeScale is.
            _t0 = Time.unscaledTime;
            string keep = MapCatalog.Selected;
            // If several entries share the id, the last one wins.
            for (int i = 0; i < MapCatalog.All.Length; i++)
                if (MapCatalog.All[i].id == keep) _sel = i;

            // The lambdas forward to this menu's methods, so Txt and Btn calls from the panel
            // share this instance's style cache.
            _panel = new SettingsPanel
            {
                Box = (r, c, rad, b) => Box(r, c, rad, b),
                Txt = (r, t, sz, c, a) => Txt(r, t, sz, c, a),
                Btn = (r, l, p, sz) => Btn(r, l, p, sz),
            };

            // Menu art is loaded as plain textures from Resources.
            _bg = Resources.Load<Texture2D>("Menu/menu_bg");
            // Either load may return null; OnGUI then paints a solid box in the map's tint
            // instead.
            _cardArt[0] = Resources.Load<Texture2D>("Menu/card_hello");
            _cardArt[1] = Resources.Load<Texture2D>("Menu/card_nanjing");
        }

        void Update()
        {
            var kb = Keyboard.current;
            var gp = Gamepad.current;
            // The wrap arithmetic below adds n before subtracting so the operand stays
            // non-negative: with n = 2 and _sel = 0, left gives (0 + 2 - 1) % 2 = 1.
            int n = MapCatalog.All.Length;

            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                if (_settings || _credits)
                {
                    _settings = _credits = false;
                    // Drops keyboard focus from any GUI control, so a field on the closed page
                    // stops taking keys.
                    GUI.FocusControl(null);
                }
                // Nothing sensible to close at the top level.
            }

            // Returning here keeps arrows, A/D, Space and Enter from moving the selection or
            // starting a map while the name is being typed or a page is open.
            if (_panel.NameFocused || _settings || _credits) return;   // typing, or a screen is open

            if ((kb != null && (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame))
                || (gp != null && gp.dpad.left.wasPressedThisFrame)) _sel = (_sel + n - 1) % n;
            if ((kb != null && (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame))
                || (gp != null && gp.dpad.right.wasPressedThisFrame)) _sel = (_sel + 1) % n;

            // Enter, Space and the gamepad south button all start the highlighted map.
            if ((kb != null && (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame))
                || (gp != null && gp.buttonSouth.wasPressedThisFrame)) Play();
        }

        void Play()
        {
            // Stored before the load so Start restores the same card on the next visit to the
            // menu.
            MapCatalog.Selected = MapCatalog.All[_sel].id;
            SceneManager.LoadScene(MapCatalog.All[_sel].scene);
        }

        // ---- paint primitives -------------------------------------------

        static bool Repaint => Event.current.type == EventType.Repaint;

        /// <summary>
        /// Packs size, anchor and weight into one int, e.g. size 22, MiddleCenter (4), bold gives
        /// 2200 + 8 + 1 = 2209; TextAnchor's values keep the low part under 100, so keys never
        /// collide.
        /// </summary>
        GUIStyle Style(int size, TextAnchor a, bool bold)
        {
            int key = size * 100 + (int)a * 2 + (bold ? 1 : 0);
            if (!_styles.TryGetValue(key, out var s))
            {
                // Copies the current skin's label, so this can only run inside OnGUI where
                // GUI.skin is available.
                s = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size, alignment = a, wordWrap = true, clipping = TextClipping.Overflow,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                };
                // White text; Txt tints through GUI.color, so one style serves every colour.
                s.normal.textColor = Color.white;
                _styles[key] = s;
            }
            return s;
        }

        static void Box(Rect r, Color c, float radius = 8f, float border = 0f)
        {
            // Only Repaint events paint, so Layout and input passes skip the work.
            if (!Repaint) return;
            // Clamps the corner radius to half the shorter side, e.g. radius 31 on a 20-tall rect
            // becomes 10, so opposite corners never overlap.
            radius = Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f);
            // A border of 0 fills the whole rect; a positive border draws only an outline of that
            // width.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                c, new Vector4(border, border, border, border),
                new Vector4(radius, radius, radius, radius));
        }

        void Txt(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        {
            if (!Repaint) return;
            var st = Style(size, a, bold);
            Color was = GUI.color;
            // Shadow sits 1.5 units lower, its alpha scaled by the text's alpha so faded text gets
            // a fainter shadow.
            GUI.color = new Color(0.02f, 0.03f, 0.06f, 0.7f * c.a);      // drop shadow
            GUI.Label(new Rect(r.x, r.y + 1.5f, r.width, r.height), s, st);
            GUI.color = c;
            GUI.Label(r, s, st);
            // Restored so draws after this one aren't tinted.
            GUI.color = was;
        }

        // Pill button: a drop shadow under a rounded fill.
        bool Btn(Rect r, string label, bool primary, int size = 22)
        {
            // Hover is tested against the live mouse position each call, so the highlight follows
            // the pointer without stored state.
            bool hot = r.Contains(Event.current.mousePosition);
            if (Repaint)
            {
                Color fill = primary
                    ? (hot ? new Color(0.45f, 0.82f, 1f) : Cyan)
                    : (hot ? new Color(1f, 1f, 1f, 0.22f) : new Color(1f, 1f, 1f, 0.11f));
                // Shadow 3 units down, drawn first so the fill covers all but its lower edge.
                Box(new Rect(r.x, r.y + 3f, r.width, r.height), new Color(0, 0, 0, 0.35f), 12f);
                Box(r, fill, 12f);
                Txt(r, label, size, primary ? Ink : Color.white, TextAnchor.MiddleCenter);
            }
            // The invisible button over the same rect handles clicks in every event, separate from
            // the painting above.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // ---- the screen --------------------------------------------------

        void OnGUI()
        {
            // Portable: design at a 1280x720 reference, scale to whatever the
            // window is. Reads always use current.mousePosition, never a cached one.
            float u = Screen.height / 720f;
            // From here on all rects are in a 720-tall reference space; W is the screen width in
            // those units, e.g. 1920x1080 gives u = 1.5 and W = 1280, a 2560x1080 window gives W ≈
            // 1707.
            GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1f));
            float W = Screen.width / u;
            // Rises from 0 to 1 over the first half second after Start.
            float fade = Mathf.Clamp01((Time.unscaledTime - _t0) / 0.5f);
            // The background art with a dark band along the bottom; without the art, a
            // plain two-tone backdrop and the title.
            if (_bg != null)
            {
                // ScaleAndCrop fills the window without stretching, cropping the edges that don't
                // fit.
                if (Repaint) GUI.DrawTexture(new Rect(0, 0, W, 720), _bg, ScaleMode.ScaleAndCrop);
                Box(new Rect(0, 430, W, 290), new Color(0.03f, 0.03f, 0.08f, 0.35f), 0f);
            }
            else
            {
                Box(new Rect(0, 0, W, 720), new Color(0.07f, 0.1f, 0.2f), 0f);
                Box(new Rect(0, 360, W, 360), new Color(0.13f, 0.09f, 0.18f, 0.9f), 0f);
                Txt(new Rect(0, 40, W, 90), "VIBE RIDE", 84, Color.white, TextAnchor.MiddleCenter);
            }

            // Returning early means no cards, Play or music buttons are drawn or clickable while a
            // page is open.
            if (_settings) { DrawSettings(W); return; }
            if (_credits)  { DrawCredits(W); return; }
            int n = MapCatalog.All.Length;
            float cardW = 362f, cardH = 318f, gap = 26f;
            // Cards are centred as one row: with 2 maps, total = 2 × 362 + 26 = 750, so x0 = W / 2
            // − 375.
            float total = n * cardW + (n - 1) * gap;
            float x0 = W * 0.5f - total * 0.5f;

            for (int i = 0; i < n; i++)
            {
                var m = MapCatalog.All[i];
                bool sel = i == _sel;
                // The tint follows card position, not the map's own tint, which only colours the
                // fallback art.
                Color tint = i == 0 ? new Color(0.25f, 0.65f, 1f) : Orange;   // first card cool blue, the rest orange

                // Only the selected card lifts, by up to 6 units as fade reaches 1.
                float lift = sel ? -6f * fade : 0f;
                var r = new Rect(x0 + i * (cardW + gap), 196f + lift, cardW, cardH);

                if (Repaint)
                {
                    // wide soft glow
                    Box(new Rect(r.x - 6, r.y - 6, r.width + 12, r.height + 12),
                        new Color(tint.r, tint.g, tint.b, sel ? 0.30f : 0.10f), 26f);
                    Box(new Rect(r.x, r.y + 6, r.width, r.height), new Color(0, 0, 0, 0.40f), 22f);   // shadow
                    Box(r, new Color(0.04f, 0.07f, 0.15f, 0.93f), 20f);                              // dark body

                    // the card art fills the top of the body, rounded at its top corners
                    var art = new Rect(r.x + 4f, r.y + 4f, r.width - 8f, 186f);
                    // Mathf.Min keeps the index inside the two-texture array, so a third card
                    // shows the second card's art.
                    if (_cardArt[Mathf.Min(i, _cardArt.Length - 1)] != null)
                        GUI.DrawTexture(art, _cardArt[Mathf.Min(i, _cardArt.Length - 1)],
                            ScaleMode.ScaleAndCrop, true, 0f, Color.white, Vector4.zero, new Vector4(16, 16, 0, 0));
                    else                                                                              // fallback solid
                        Box(art, new Color(m.tint.r, m.tint.g, m.tint.b, 0.8f), 16f);

                    // dim the bottom of the art so the title reads over any picture
                    Box(new Rect(art.x, art.yMax - 44f, art.width, 44f), new Color(0.02f, 0.04f, 0.10f, 0.72f), 0f);

                    // round-cornered border so it reads as a clickable card
                    Box(r, new Color(tint.r, tint.g, tint.b, sel ? 1f : 0.7f), 20f, sel ? 3.5f : 2f);
                }
                // art_y(r) + 142 is r.y + 146, the top of the 44-unit dimmed strip that ends at
                // the art's bottom (r.y + 190), so the title sits on the dark band.
                Txt(new Rect(r.x + 18, art_y(r) + 142, r.width - 36, 40), m.title, 29, Color.white, TextAnchor.MiddleCenter);
                // The blurb starts 10 units below the art and wraps within 100 units, in the
                // regular weight.
                Txt(new Rect(r.x + 22, r.y + 200, r.width - 44, 100), m.blurb, 16, new Color(1f, 1f, 1f, 0.86f), TextAnchor.UpperLeft, false);

                // selected card: an orange check in its corner
                if (sel && Repaint)
                {
                    // A 30x30 badge 10 units in from the card's top-right corner; radius 15 makes
                    // it a circle.
                    var badge = new Rect(r.xMax - 40f, r.y + 10f, 30f, 30f);
                    Box(badge, Orange, 15f, 0f);                    // disc
                    Box(badge, Color.white, 15f, 2f);                // ring
                    // the mark, drawn as two bars each turned about its own middle
                    var was = GUI.matrix;
                    // RotateAroundPivot takes its pivot before GUI.matrix's scale, hence the
                    // centre times u. Restoring the matrix after each bar keeps the two rotations from
                    // stacking.
                    var s1 = new Rect(badge.center.x + 1.5f, badge.center.y - 8, 3.5f, 16);
                    // With u = 1.5 a bar centred at (600, 220) pivots at (900, 330) in screen
                    // pixels, matching where the scaled matrix draws it.
                    GUIUtility.RotateAroundPivot(40f, s1.center * u);
                    Box(s1, Color.white, 1.5f);
                    GUI.matrix = was;
                    var s2 = new Rect(badge.center.x - 6.5f, badge.center.y - 1, 3.5f,  9);
                    GUIUtility.RotateAroundPivot(-40f, s2.center * u);
                    Box(s2, Color.white, 1.5f);
                    GUI.matrix = was;
                }

                // Hover selects only on MouseMove events, so a mouse left resting over a card
                // doesn't override keyboard or d-pad choices.
                if (r.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseMove) _sel = i;
                // Clicking anywhere on a card both selects it and starts its map at once.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) { _sel = i; Play(); }   // invisible: whole panel clicks
            }

            // Big orange Play button — the chunkiest thing on the screen.
            // (Settings/Quit ride along so the column balances.)
            if (OrangeBtn(new Rect(W * 0.5f - 230, 530, 460, 60), "Play  " + MapCatalog.All[_sel].title, 26)) Play();
            // The panel's Open is called each time the page is entered, before its first Draw.
            if (Btn(new Rect(W * 0.5f - 200, 610, 192, 42),  "Settings", false, 19)) { _settings = true; _panel.Open(); }
            if (Btn(new Rect(W * 0.5f + 8,   610, 192, 42),  "Quit",     false, 19)) Quit();
            if (Btn(new Rect(24, 668, 150, 36), "Credits", false, 17)) _credits = true;
            // Right-aligned, 24 units in from the right edge of the scaled screen.
            DrawMusicBar(new Rect(W - 24 - 340, 622, 340, 46));
            Txt(new Rect(0, 676, W, 24), "Left / Right to choose,  Enter to play", 15, new Color(1f, 1f, 1f, 0.6f), TextAnchor.MiddleCenter, false);
            Version(W);
        }

        // Top of a card's art strip
        static float art_y(Rect r) => r.y + 4f;

        /// <summary>
        /// Same contract as Btn: paints only in Repaint, returns the invisible button's click; the
        /// layers add a glow, a deeper shadow and a gloss strip over the top 45%.
        /// </summary>
        bool OrangeBtn(Rect r, string label, int size)
        {
            bool hot = r.Contains(Event.current.mousePosition);
            if (Repaint)
            {
                // Glow extends 5 units past each side and brightens on hover.
                Box(new Rect(r.x - 5, r.y - 5, r.width + 10, r.height + 10), new Color(1f, 0.5f, 0.05f, hot ? 0.45f : 0.28f), 36f); // glow
                Box(new Rect(r.x, r.y + 4, r.width, r.height), new Color(0, 0, 0, 0.4f), 31f);                                      // shadow
                Box(r, hot ? new Color(1f, 0.68f, 0.20f) : new Color(1f, 0.52f, 0.08f), 31f);                                       // fill
                Box(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height * 0.45f), new Color(1, 1, 1, 0.16f), 28f);                     // gloss
                Txt(r, label, size, Color.white, TextAnchor.MiddleCenter);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        void Version(float w)
        {
            // The BuildInfo text when the build provides one; otherwise Unity's own
            // version so the editor still shows one.
            var build = Resources.Load<TextAsset>("BuildInfo");
            // A BuildInfo text asset in Resources wins; otherwise the application version is shown
            // with an editor tag.
            string tag = build != null ? build.text : "v" + Application.version + " (editor)";
            Txt(new Rect(w - 300, 690, 284, 20), tag, 12, new Color(1f, 1f, 1f, 0.4f), TextAnchor.MiddleRight, false);
        }

        void DrawCredits(float w)
        {
            var tracks = MusicPlayer.AllTracks();
            // The panel grows 30 units per track, e.g. 4 tracks give 590; it is centred vertically
            // but never starts above y = 20.
            float h = 470f + tracks.Length * 30f;
            var panel = new Rect(w * 0.5f - 330, Mathf.Max(20f, (720f - h) * 0.5f), 660, h);
            Box(panel, new Color(Ink.r + 0.04f, Ink.g + 0.05f, Ink.b + 0.08f, 0.96f), 24f);
            Box(panel, new Color(1f, 1f, 1f, 0.12f), 24f, 1.5f);
            Txt(new Rect(panel.x, panel.y + 16, panel.width, 48), "CREDITS", 36, Color.white, TextAnchor.MiddleCenter);

            // A 190-unit label column on the left, values in the remaining width: 660 − 72 − 190 =
            // 398.
            float lx = panel.x + 36, y = panel.y + 80, lw = 190, vw = panel.width - 72 - lw;
            // Section doesn't advance y, so its heading shares a row with the first value; Line
            // and Link each move y down 30.
            void Section(string s) => Txt(new Rect(lx, y, lw, 26), s, 15, Cyan, TextAnchor.MiddleLeft);
            void Line(string s)    { Txt(new Rect(lx + lw, y, vw, 26), s, 18, Color.white, TextAnchor.MiddleLeft, false); y += 30; }
            void Link(string s, string url)
            {
                var r = new Rect(lx + lw, y, vw, 26);
                bool hover = r.Contains(Event.current.mousePosition);
                Txt(r, s, 18, hover ? Gold : Color.white, TextAnchor.MiddleLeft, false);
                // A click opens the address with Application.OpenURL, usually in the default
                // browser.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) Application.OpenURL(url);
                y += 30;
            }
            Color dim = new Color(1f, 1f, 1f, 0.55f);

            // The extra 10 units after each section separates the groups.
            Section("DEVELOPER");      Line("Dana Whitcombe"); Line("Claude Code (Anthropic)"); y += 10;
            Section("3D ASSETS");     Link("Tripo  -  tripo3d.ai", "https://www.tripo3d.ai"); Link("Quaternius  -  quaternius.com", "https://quaternius.com"); Link("ambientCG  -  ambientcg.com", "https://ambientcg.com"); y += 10;
            Section("IMAGE PROTOTYPES");     Line("ChatGPT (OpenAI)"); y += 10;
            Section("SOUNDTRACK");
            // A lone dash keeps the heading from standing empty when there are no tracks.
            if (tracks.Length == 0) Line("-");
            foreach (var t in tracks)
            {
                // Split gives creator and title; an empty creator leaves just the title, with no
                // separator.
                MusicPlayer.Split(t, out string creator, out string title);
                Line(title + (creator.Length > 0 ? "  -  " + creator : ""));
            }
            // The licence note appears only when at least one track is listed.
            if (tracks.Length > 0) { Txt(new Rect(lx + lw, y, vw, 22), "Licensed through Epidemic Sound", 14, dim, TextAnchor.MiddleLeft, false); y += 26; }

            // Back sits 70 units above the panel's bottom edge and spans its inner width.
            if (Btn(new Rect(panel.x + 36, panel.yMax - 70, panel.width - 72, 46), "Back", true)) _credits = false;
            Version(w);
        }

        // Pause / resume + forward, drawn by us so they match the game's pills.
        void DrawMusicBar(Rect r)
        {
            var p = MusicPlayer.Instance;
            Box(r, new Color(1, 1, 1, 0.07f), 12f);
            // With no player or no current track, only a placeholder label is drawn and there are
            // no buttons.
            if (p == null || p.Current == null) { Txt(r, "No music", 15, new Color(1, 1, 1, 0.5f), TextAnchor.MiddleCenter, false); return; }

            var pause = new Rect(r.x + 7,  r.y + 6, 34, 34);
            var fwd   = new Rect(r.x + 47, r.y + 6, 34, 34);
            bool h0 = pause.Contains(Event.current.mousePosition), h1 = fwd.Contains(Event.current.mousePosition);
            if (Repaint)
            {
                Box(pause, h0 ? new Color(1, 1, 1, 0.28f) : new Color(1, 1, 1, 0.14f), 17f);
                Box(fwd,   h1 ? new Color(1, 1, 1, 0.28f) : new Color(1, 1, 1, 0.14f), 17f);
                float cx = pause.center.x, cy = pause.center.y;
                if (p.ManualPaused)   // play triangle
                    for (int k = 0; k < 11; k++) { float hh = 14f * (1f - k / 11f); Box(new Rect(cx - 5 + k, cy - hh * 0.5f, 1.3f, hh), Color.white, 0); }
                else                  // pause bars
                { Box(new Rect(cx - 5.5f, cy - 7, 3.6f, 14), Color.white, 1f); Box(new Rect(cx + 1.9f, cy - 7, 3.6f, 14), Color.white, 1f); }
                float ex = fwd.center.x, ey = fwd.center.y;             // skip-forward
                // Same wedge with 9 columns from 13 tall, and the bar drawn next closes it into a
                // skip-forward mark.
                for (int k = 0; k < 9; k++) { float hh = 13f * (1f - k / 9f); Box(new Rect(ex - 6 + k, ey - hh * 0.5f, 1.3f, hh), Color.white, 0); }
                Box(new Rect(ex + 4, ey - 6.5f, 2.6f, 13), Color.white, 1f);
            }
            // The buttons sit outside the Repaint block so clicks register in input events.
            if (GUI.Button(pause, GUIContent.none, GUIStyle.none)) p.TogglePause();
            if (GUI.Button(fwd,   GUIContent.none, GUIStyle.none)) p.Next();

            // The current track's name is split the same way as in the credits list, title above
            // creator.
            MusicPlayer.Split(p.Current, out string creator, out string title);
            Txt(new Rect(r.x + 92, r.y + 4, r.width - 100, 22), title,   15, Color.white,              TextAnchor.MiddleLeft, true);
            Txt(new Rect(r.x + 92, r.y + 23, r.width - 100, 18), creator, 12, new Color(1, 1, 1, 0.6f), TextAnchor.MiddleLeft, false);
        }

        // ---- settings pages ---------------------------------------------

        void DrawSettings(float w)
        {
            // Draw returns true when the panel asks to close; focus is dropped so its fields stop
            // capturing keys.
            if (_panel.Draw(w)) { _settings = false; GUI.FocusControl(null); }
            Version(w);
        }

        /// <summary>
        /// Application.Quit has no effect when running inside the editor.
        /// </summary>
        static void Quit() => Application.Quit();
    }
}
