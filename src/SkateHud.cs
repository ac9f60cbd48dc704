/*
 * A heads-up display for a timed skating run, drawn each frame with Unity's immediate-mode GUI on
 * a virtual canvas 720 units tall. It subscribes to the score system's trick, bank and loss events
 * and turns each one into a small record stamped with unscaled time (a feed callout, a flying
 * point tally, a set of falling shards). Update ages those records, eases the displayed total and
 * tracks changes in pause, finish and phone state. OnGUI then draws every panel from the same
 * shared fields. Because everything runs on unscaled time, the animations keep moving whatever the
 * time scale is. The run's state picks which screen sits on top: the play HUD, a quick pause
 * banner, the full menu with an optional settings panel, the results card, or the phone QR
 * overlay.
 */
using System;
using System.Collections.Generic;
using Skate.Motion;
using Skate.Online;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Skate
{
	/// <summary>
	/// Start must run before anything else works, because Update and OnGUI both return early while
	/// _score is still null.
	/// </summary>
	public class SkateHud : MonoBehaviour
	{
		// palette
		static readonly Color Gold = new Color(1f, 0.82f, 0.25f);
		static readonly Color Cyan = new Color(0.30f, 0.77f, 1f);
		static readonly Color Violet = new Color(0.64f, 0.49f, 1f);
		static readonly Color Mint = new Color(0.40f, 1f, 0.55f);
		static readonly Color Red = new Color(1f, 0.33f, 0.3f);
		static readonly Color Ink = new Color(0.04f, 0.05f, 0.09f);
		/// <summary>
		/// OnTrick picks an entry by hashing the trick name, so repeats of the same name within a
		/// run share a colour.
		/// </summary>
		static readonly Color[] TrickColors = { Cyan, Violet, Gold, Mint, new Color(1f, 0.55f, 0.75f), new Color(1f, 0.65f, 0.3f) };

		/// <summary>
		/// If this is left unassigned in the inspector, Start fills it with the first
		/// SkateController found in the scene.
		/// </summary>
		public SkateController skater;

		// filled trick callouts, newest first
		readonly List<Callout> _feed = new List<Callout>();
		/// <summary>
		/// One line in the trick feed. The time field is when the trick arrived, and DrawFeed stops
		/// drawing the callout 2.4 seconds after that.
		/// </summary>
		struct Callout
		{
			public string name;
			public int points;
			public float time;
			public Color color;
		}

		// points flying from the combo readout into the score
		readonly List<Flight> _flights = new List<Flight>();
		/// <summary>
		/// A banked combo travelling toward the score. Until FlightTime has passed, its points are
		/// held back from the displayed total.
		/// </summary>
		struct Flight
		{
			public int points;
			public float t0;
		}
		/// <summary>
		/// This one value sets both the length of the flight animation and the moment Update
		/// removes the flight and pulses the score, so the two always finish together.
		/// </summary>
		const float FlightTime = 0.75f;

		// a loss, dramatised
		static readonly Vector2 ComboCentre = new Vector2(118f, 150f);
		/// <summary>
		/// The first 0.38 seconds of a loss shake the number in place. Shards then fall until
		/// LostLife, so the falling phase lasts 1.12 seconds.
		/// </summary>
		const float LostShake = 0.38f;
		const float LostLife = 1.5f;
		/// <summary>
		/// There is one shard per character of the formatted lost score, and group separators count
		/// as characters.
		/// </summary>
		Shard[] _shards = new Shard[0];
		string _lostText = "";
		/// <summary>
		/// Starting far in the past makes DrawLost see a large age and draw nothing until a loss
		/// actually happens.
		/// </summary>
		float _lostT0 = -100f;
		struct Shard
		{
			public char ch;
			public float vx;
			public float vy;
			public float spin;
		}

		/// <summary>
		/// This is reset whenever the pause state flips or the results Menu button is pressed.
		/// DrawMenu uses it for its 0.2 second fade-in.
		/// </summary>
		float _menuT0;
		float _resultsT0;
		/// <summary>
		/// Both bump timestamps start far in the past, so their damped bounces have already decayed
		/// to nothing on the first frame.
		/// </summary>
		float _comboBump = -100f;
		float _scorePulse = -100f;

		ScoreSystem _score;
		/// <summary>
		/// A reusable buffer handed to OnlineWorld.FillBoard on each draw of the standings.
		/// </summary>
		readonly List<OnlineWorld.BoardRow> _rows = new List<OnlineWorld.BoardRow>();
		MotionReceiver _rx;
		WebRelayClient _relay;
		/// <summary>
		/// The number the score readout shows. It chases the model's total minus any points still
		/// in flight.
		/// </summary>
		float _shownTotal;
		// cached styles, rebuilt only when a label's size or anchor changes
		readonly Dictionary<int, GUIStyle> _styles = new Dictionary<int, GUIStyle>();
		// ambient alpha for this frame, written by the state draws and multiplied in T()
		float _a = 1f;
		/// <summary>
		/// Loaded from the skate.hudkeys preference, and read again after the settings panel draws
		/// in case the panel changed it.
		/// </summary>
		bool _showKeys = true;
		/// <summary>
		/// Set only when the quick-pause button starts the pause. It chooses the banner over the
		/// menu, and it is the only case in which the music is held.
		/// </summary>
		bool _quickPause;
		bool _wasPaused;
		bool _wasFinished;
		/// <summary>
		/// After a run finishes, this switches the results card to the menu card. Its Back button
		/// switches it back.
		/// </summary>
		bool _resultsMenu;
		/// <summary>
		/// While the phone is connected, Update clears this every frame, so the QR overlay can only
		/// stay open while no phone is linked.
		/// </summary>
		bool _bigQr;
		// noted once per run, the first time a phone URL is known
		bool _qrInit;
		/// <summary>
		/// Being static, this keeps its value when the scene reloads and a new HUD instance is
		/// created.
		/// </summary>
		static bool s_qrOffered;
		bool _settingsOpen;
		/// <summary>
		/// Created on first use in DrawMenu, with delegates that route the panel's drawing through
		/// this HUD's own helpers.
		/// </summary>
		SettingsPanel _panel;
		/// <summary>
		/// This texture belongs to the HUD. It is destroyed when EnsureQr replaces it and again in
		/// OnDestroy.
		/// </summary>
		Texture2D _qr;
		/// <summary>
		/// The URL that the current _qr texture encodes. It is compared against the receiver's URL
		/// to decide whether to rebuild.
		/// </summary>
		string _qrFor = "";
		string _nameEdit = "";
		bool _nameFocused;
		string _nameBackup = "";
		GUIStyle _field;

		/// <summary>
		/// The three handlers subscribed here are removed in OnDestroy. With a default of 1, the
		/// key legend shows unless the stored preference holds some other value.
		/// </summary>
		void Start()
		{
			_score = ScoreSystem.GetOrCreate();
			_score.TrickAdded += OnTrick;
			_score.ComboBanked += OnBanked;
			_score.ComboLost += OnLost;
			if (skater == null) skater = FindFirstObjectByType<SkateController>();
			_rx = FindFirstObjectByType<MotionReceiver>();
			_relay = FindFirstObjectByType<WebRelayClient>();
			_showKeys = PlayerPrefs.GetInt("skate.hudkeys", 1) == 1;
		}

		void OnDestroy()
		{
			// The texture is freed before the null check on _score, so it is released even if the
			// event handlers were never attached.
			if (_qr != null) Destroy(_qr);
			if (_score == null) return;
			_score.TrickAdded -= OnTrick;
			_score.ComboBanked -= OnBanked;
			_score.ComboLost -= OnLost;
		}

		/// <summary>
		/// The newest callout goes in at index 0 and the oldest is dropped past five entries.
		/// Setting _comboBump restarts the bounce of the combo readout and its multiplier badge.
		/// </summary>
		void OnTrick(string trickName, int points)
		{
			float now = Time.unscaledTime;
			_feed.Insert(0, new Callout
			{
				name = trickName,
				points = points,
				time = now,
				color = TrickColors[Mathf.Abs(trickName.GetHashCode()) % TrickColors.Length],
			});
			if (_feed.Count > 5) _feed.RemoveAt(_feed.Count - 1);
			_comboBump = now;
		}

		/// <summary>
		/// Only the banked score is used, and the multiplier is ignored. Update holds these points
		/// back from the displayed total until the flight lands.
		/// </summary>
		void OnBanked(int score, int mult)
		{
			_flights.Add(new Flight { points = score, t0 = Time.unscaledTime });
		}

		/// <summary>
		/// The score is formatted with group separators, so 1250 becomes "1,250" and produces five
		/// shards. The horizontal speed spreads the shards outward from the middle: for five shards
		/// the index terms are -75, -45, -15, 15 and 45, each with up to 90 of random jitter. A
		/// negative vertical speed starts each shard moving up the screen before DrawLost's gravity
		/// term pulls it down.
		/// </summary>
		void OnLost(int score)
		{
			// the combo is gone — shake, shatter, and let it drift into nothing
			_lostT0 = Time.unscaledTime;
			_lostText = score.ToString("N0");
			_shards = new Shard[_lostText.Length];
			for (int i = 0; i < _shards.Length; i++)
			{
				_shards[i] = new Shard
				{
					ch = _lostText[i],
					vx = UnityEngine.Random.Range(-90f, 90f) + (i - _shards.Length * 0.5f) * 30f,
					vy = UnityEngine.Random.Range(-260f, -120f),
					spin = UnityEngine.Random.Range(-420f, 420f),
				};
			}
		}

		/// <summary>
		/// Update runs only the timekeeping and edge detection. All drawing happens in OnGUI.
		/// </summary>
		void Update()
		{
			if (_score == null) return;
			float dt = Time.unscaledDeltaTime;
			float now = Time.unscaledTime;

			// count the landing flights
			int inFlight = 0;
			// The list is walked backwards so that RemoveAt does not shift entries the loop has
			// not reached yet.
			for (int i = _flights.Count - 1; i >= 0; i--)
			{
				if (now - _flights[i].t0 >= FlightTime)
				{
					_flights.RemoveAt(i);
					_scorePulse = now;
				}
				else inFlight += _flights[i].points;
			}

			// the visible total lags the model by whatever is still in the air
			float target = Mathf.Max(0, _score.Total - inFlight);
			// The step size is the larger of 40 per second and five times the remaining gap, so
			// the counter closes quickly at first and then settles. For example, with a total of
			// 5000 and 1200 still in flight the target is 3800. A gap of 1200 moves at 6000 per
			// second, and the last few points move at 40 per second.
			_shownTotal = Mathf.MoveTowards(_shownTotal, target, Mathf.Max(40f, Mathf.Abs(target - _shownTotal) * 5f) * dt);

			// music: only the quick pause holds the track
			if (!_score.Paused) _quickPause = false;
			if (MusicPlayer.Instance != null) MusicPlayer.Instance.SetHold(_score.Paused && _quickPause);

			// restart the menu fade whenever the pause state flips
			if (_score.Paused != _wasPaused)
			{
				_wasPaused = _score.Paused;
				_menuT0 = now;
			}

			if (_score.Finished != _wasFinished)
			{
				_wasFinished = _score.Finished;
				_resultsT0 = now;
			}

			if (_rx != null)
			{
				// first frame with a URL: mark the phone link as offered
				if (!_qrInit && !string.IsNullOrEmpty(_rx.WebUrl))
				{
					_qrInit = true;
					s_qrOffered = true;
				}
				// A live connection dismisses the QR overlay, including one the player has just
				// opened from the status bar.
				if (_rx.Connected) _bigQr = false;
			}
		}

		// OnGUI runs twice a frame — layout and repaint — and IMGUI draws nothing on layout, so every
		// draw no-ops there. Checking it up front skips the GUI.color write and compare and the
		// _styles lookup, which would otherwise be done twice each.
		static bool Repaint => Event.current.type == EventType.Repaint;

		// apply the ambient scene alpha (ease in / ease out backgrounds)
		Color T(Color c) { c.a *= _a; return c; }

		// one instance per (size, anchor, bold, italic) cached across frames keeps the per-frame
		// garbage near zero. Keyed off `size * 1000 + anchor*10 + bold + italic*200000`.
		GUIStyle Style(int size, TextAnchor anchor, bool bold, bool italic = false)
		{
			// For example, size 36 with MiddleLeft (enum value 3), bold and italic gives 36000 +
			// 30 + 1 + 200000 = 236031. Keys stay distinct as long as the size is below 200.
			int key = size * 1000 + (int)anchor * 10 + (bold ? 1 : 0) + (italic ? 2 : 0) * 100000;
			if (!_styles.TryGetValue(key, out var s))
			{
				// This copies GUI.skin.label, which Unity only allows inside OnGUI. That is why
				// every caller reaches this method from the GUI pass.
				s = new GUIStyle(GUI.skin.label)
				{
					fontSize = size,
					alignment = anchor,
					fontStyle = bold ? (italic ? FontStyle.BoldAndItalic : FontStyle.Bold)
						: (italic ? FontStyle.Italic : FontStyle.Normal),
					wordWrap = false,
					clipping = TextClipping.Overflow,
				};
				// The text colour is white so that the GUI.color set by Txt fully determines the
				// final tint.
				s.normal.textColor = Color.white;
				_styles[key] = s;
			}
			return s;
		}

		/// <summary>
		/// A smoothstep curve: 0.25 maps to 0.15625 and 0.5 maps to 0.5. Inputs are clamped, so
		/// callers can pass raw elapsed ratios.
		/// </summary>
		static float Ease(float t)
		{
			t = Mathf.Clamp01(t);
			return t * t * (3f - 2f * t);
		}

		/// <summary>
		/// An ease-out with overshoot that passes 1 before settling. An input of 0.8 gives about
		/// 1.046, and 1 gives exactly 1.
		/// </summary>
		static float OutBack(float t)
		{
			const float s = 1.70158f;
			t = Mathf.Clamp01(t) - 1f;
			return 1f + t * t * ((s + 1f) * t + s);
		}

		/// <summary>
		/// This starts fast and slows down at the end: an input of 0.5 already gives 0.875.
		/// </summary>
		static float OutCubic(float t)
		{
			t = 1f - Mathf.Clamp01(t);
			return 1f - t * t * t;
		}

		// A rounded panel: a solid fill with a corner radius, optionally only its border.
		void Box(Rect r, Color c, float radius = 8f, float border = 0f)
		{
			if (!Repaint) return;
			// The radius is capped at half the shorter side so that thin bars stay valid. A 4-wide
			// bar asked for radius 8 gets radius 2.
			radius = Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f);
			// A border of zero fills the shape, and any other value draws only an outline of that
			// width. The colour passes through T, so the screen's ambient fade applies.
			GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
				T(c), new Vector4(border, border, border, border),
				new Vector4(radius, radius, radius, radius));
		}

		// Text with a dark outline, so it stays legible on any background
		void Txt(Rect r, string text, int size, Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true, float outline = 1.6f, bool italic = false)
		{
			// The visibility test uses the colour's alpha after ambient fading, so text hidden by
			// a fading menu costs nothing.
			if (!Repaint || c.a * _a <= 0.01f) return;
			var st = Style(size, a, bold, italic);
			Color was = GUI.color;
			if (outline > 0f)
			{
				// The outline is four offset dark copies, with the downward copy pushed 1.2
				// further so the shadow sits heavier below the text. GUI.color is restored
				// afterwards.
				GUI.color = T(new Color(0.02f, 0.03f, 0.06f, 0.8f * c.a));
				GUI.Label(new Rect(r.x - outline, r.y, r.width, r.height), text, st);
				GUI.Label(new Rect(r.x + outline, r.y, r.width, r.height), text, st);
				GUI.Label(new Rect(r.x, r.y - outline, r.width, r.height), text, st);
				GUI.Label(new Rect(r.x, r.y + outline + 1.2f, r.width, r.height), text, st);
			}
			GUI.color = T(c);
			GUI.Label(r, text, st);
			GUI.color = was;
		}

		// text scaled/rotated around a point, for the pops. Width is unbounded so the scale never wraps
		void TxtAt(Vector2 centre, string text, int size, Color c, float scale = 1f, float rot = 0f, TextAnchor a = TextAnchor.MiddleCenter)
		{
			// Rotation and scale are applied to GUI.matrix around the given point and undone at
			// the end, so nested matrix changes by callers survive.
			if (!Repaint) return;
			Matrix4x4 was = GUI.matrix;
			if (Mathf.Abs(rot) > 0.01f) GUIUtility.RotateAroundPivot(rot, centre);
			if (Mathf.Abs(scale - 1f) > 0.001f) GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), centre);
			// The 800-wide box is placed so the point sits at the box's left edge, its right edge
			// or its middle, depending on the anchor. The text then lines up on the point however
			// large it is scaled.
			float x = (a == TextAnchor.MiddleLeft || a == TextAnchor.UpperLeft || a == TextAnchor.LowerLeft) ? centre.x
				: (a == TextAnchor.MiddleRight || a == TextAnchor.UpperRight || a == TextAnchor.LowerRight) ? centre.x - 800f
				: centre.x - 400f;
			Txt(new Rect(x, centre.y - size, 800f, size * 2f), text, size, c, a);
			GUI.matrix = was;
		}

		bool Hover(Rect r) => r.Contains(Event.current.mousePosition);

		// A button whose visuals live in Repaint (skipped on layout) and whose click is GUI.Button with
		// an empty style — that path's hover/active states are owned by IMGUI and track every repaint, so
		// rewriting them with GUI.color does nothing and only forces a redundant layout+repaint pass.
		bool Btn(Rect r, string label, bool primary = false, int size = 20)
		{
			// Hover is read from the current event's mouse position, so it works on both the
			// layout and repaint events.
			bool hover = Hover(r);
			if (Repaint)
			{
				Color c = primary ? (hover ? new Color(0.45f, 0.82f, 1f) : Cyan)
					: (hover ? new Color(1f, 1f, 1f, 0.22f) : new Color(1f, 1f, 1f, 0.11f));
				Box(new Rect(r.x, r.y + 3f, r.width, r.height), new Color(0f, 0f, 0f, 0.35f), 12f);
				Box(r, c, 12f);
				Txt(r, label, size, primary ? Ink : Color.white, TextAnchor.MiddleCenter, true, primary ? 0f : 1.2f);
			}
			// The click comes from an invisible GUI.Button over the same rectangle, which returns
			// true on the event that completes the click.
			return GUI.Button(r, GUIContent.none, GUIStyle.none);
		}

		/// <summary>
		/// This returns the flipped value on a click and the unchanged value otherwise, so the
		/// caller has to store the result.
		/// </summary>
		bool Toggle(Rect r, string label, bool on)
		{
			bool hover = Hover(r);
			if (Repaint)
			{
				Box(r, hover ? new Color(1f, 1f, 1f, 0.12f) : new Color(1f, 1f, 1f, 0.06f), 10f);
				Rect box = new Rect(r.x + 12f, r.y + (r.height - 24f) * 0.5f, 24f, 24f);
				Box(box, on ? Cyan : new Color(1f, 1f, 1f, 0.15f), 7f);
				if (on) Txt(box, "x", 18, Ink, TextAnchor.MiddleCenter, true, 0f);
				Txt(new Rect(r.x + 48f, r.y, r.width - 56f, r.height), label, 18, Color.white, TextAnchor.MiddleLeft, true, 1f);
			}
			return GUI.Button(r, GUIContent.none, GUIStyle.none) ? !on : on;
		}

		/// <summary>
		/// OnGUI draws the whole HUD in a fixed order: later panels paint over earlier ones, so the
		/// menu, the results card and the QR overlay come last.
		/// </summary>
		void OnGUI()
		{
			if (_score == null) return;
			// The canvas is 720 units tall and as wide as the aspect ratio allows. A 1920 by 1080
			// screen gives a scale of 1.5 and a width of 1280.
			float s = Screen.height / 720f;
			GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
			float w = Screen.width / s;
			float now = Time.unscaledTime;
			// Ambient alpha is reset to 1 for each GUI event, so a faded menu from the previous
			// pass never dims the base HUD.
			_a = 1f;

			DrawScore(now);
			DrawTimer(w, now);
			DrawCombo(now);
			DrawFlights(now);
			DrawLost(now);
			DrawFeed(w, now);
			DrawTopRight(w);
			DrawBoard(w);
			DrawGrindMeter(w);
			if (_showKeys && !_score.Finished) DrawKeys();
			DrawStatusBar(w);

			// Outside the full menu the settings panel is forced shut, except when the finished
			// run is showing its menu card.
			if (!_score.Paused || _quickPause)
			{
				if (!_score.Finished || !_resultsMenu) _settingsOpen = false;
			}
			// A finished run takes priority over pausing. Within a pause, the quick-pause flag
			// chooses the banner over the menu.
			if (_score.Finished) { if (_resultsMenu) DrawMenu(w, now, true); else DrawResults(w, now); }
			else if (_score.Paused && _quickPause) DrawPauseBanner(w, now);
			else if (_score.Paused) DrawMenu(w, now, false);
			if (_bigQr) DrawQr(w);
		}

		/// <summary>
		/// The score readout bounces and flashes whenever a flight lands.
		/// </summary>
		void DrawScore(float now)
		{
			Rect r = new Rect(24f, 16f, 268f, 84f);
			Box(r, new Color(Ink.r, Ink.g, Ink.b, 0.58f), 16f);
			Box(new Rect(r.x, r.y + 14f, 4f, r.height - 28f), Cyan, 2f);
			Txt(new Rect(r.x + 20f, r.y + 6f, 200f, 22f), "SCORE", 14, new Color(1f, 1f, 1f, 0.55f));

			float age = now - _scorePulse;
			// A damped cosine from the last landing: it starts at 1.22 times normal size and has
			// died away within about half a second.
			float bump = 1f + 0.22f * Mathf.Exp(-age * 8f) * Mathf.Cos(age * 20f);
			Color c = age < 0.5f ? Color.Lerp(Gold, Color.white, Ease(age * 2f)) : Color.white;
			TxtAt(new Vector2(r.x + 20f, r.y + 52f), Mathf.RoundToInt(_shownTotal).ToString("N0"), 46, c, bump, 0f, TextAnchor.MiddleLeft);

			// the flash behind it
			if (Repaint && age < 0.35f)
			{
				// The flash is drawn after the number, so it sits over it as a translucent glow
				// that fades out over 0.35 seconds.
				Box(r, new Color(1f, 0.9f, 0.5f, 0.28f * (1f - age / 0.35f)), 16f);
			}
		}

		/// <summary>
		/// The round timer at the top centre of the screen.
		/// </summary>
		void DrawTimer(float w, float now)
		{
			// Rounding up keeps the display at 0:01 until time runs out completely. 75 seconds
			// shows as 1:15.
			int left = Mathf.CeilToInt(_score.TimeLeft);
			bool urgent = left <= 10 && !_score.Finished;
			float pulse = urgent ? 1f + 0.08f * Mathf.Abs(Mathf.Sin(now * 6f)) : 1f;
			Rect r = new Rect(w * 0.5f - 62f, 14f, 124f, 44f);
			Box(r, urgent ? new Color(0.45f, 0.08f, 0.08f, 0.7f) : new Color(Ink.r, Ink.g, Ink.b, 0.58f), 22f);
			TxtAt(r.center, $"{left / 60}:{left % 60:00}", 30, urgent ? Red : Color.white, pulse);
				if (_score.Overtime) Txt(new Rect(r.x - 40f, r.yMax + 2f, r.width + 80f, 22f), "FINISH YOUR TRICK", 14,
					Color.Lerp(Gold, Color.white, 0.5f + 0.5f * Mathf.Sin(now * 8f)), TextAnchor.MiddleCenter, true, 1f);
		}

		/// <summary>
		/// The live combo panel, drawn only while a combo is running.
		/// </summary>
		void DrawCombo(float now)
		{
			if (!_score.ComboLive) return;
			Rect r = new Rect(24f, 110f, 268f, 82f);
			float age = now - _comboBump;
			float bump = 1f + 0.2f * Mathf.Exp(-age * 9f) * Mathf.Cos(age * 18f);
			Box(r, new Color(Ink.r, Ink.g, Ink.b, 0.6f), 16f);
			Box(new Rect(r.x, r.y + 14f, 4f, r.height - 28f), Gold, 2f);
			Txt(new Rect(r.x + 20f, r.y + 6f, 120f, 20f), "COMBO", 13, new Color(1f, 1f, 1f, 0.55f));
			TxtAt(new Vector2(r.x + 20f, r.y + 46f), _score.ComboPoints.ToString("N0"), 34, Gold, bump, 0f, TextAnchor.MiddleLeft);

			Rect m = new Rect(r.xMax - 84f, r.y + 18f, 68f, 36f);
			// The multiplier badge swells to 1.3 times its size when a trick lands, then shrinks
			// back along the same decay as the number bounce.
			float meterPulse = 1f + 0.3f * Mathf.Exp(-age * 8f);
			Matrix4x4 was = GUI.matrix;
			GUIUtility.ScaleAroundPivot(new Vector2(meterPulse, meterPulse), m.center);
			Box(m, new Color(Gold.r, Gold.g, Gold.b, 0.95f), 18f);
			Txt(m, "x" + _score.ComboCount, 24, Ink, TextAnchor.MiddleCenter, true, 0f);
			GUI.matrix = was;

			// The bar fills as idle time approaches the bank delay. It is hidden while Holding,
			// and when the delay is near zero, which also avoids dividing by zero.
			if (!_score.Holding && _score.bankDelay > 0.01f)
			{
				float f = Mathf.Clamp01(_score.IdleTime / _score.bankDelay);
				Box(new Rect(r.x + 20f, r.yMax - 12f, r.width - 40f, 4f), new Color(1f, 1f, 1f, 0.12f), 2f);
				Box(new Rect(r.x + 20f, r.yMax - 12f, (r.width - 40f) * f, 4f), Mint, 2f);
			}
		}

		void DrawFlights(float now)
		{
			// flies from the combo up into the score readout, shrinking and turning mint on the way
			Vector2 bankedAt = new Vector2(110f, 58f);
			// Each flight's progress t runs from 0 to 1 over FlightTime.
			foreach (var f in _flights)
			{
				float age = now - f.t0;
				float t = age / FlightTime;
				float eased = Ease(t);
				Vector2 from = ComboCentre + new Vector2(30f, 0f);
				Vector2 pos = Vector2.Lerp(from, bankedAt, eased);
				pos.x += Mathf.Sin(t * Mathf.PI) * 70f; // the arc back, not a straight slide
				float scale = Mathf.Lerp(1.25f, 0.8f, eased);
				Color c = Color.Lerp(Gold, Mint, eased);
				// The alpha stays at 1 until 80% of the flight, then fades to 0 by the end, just
				// as Update removes the flight.
				c.a = 1f - Mathf.Clamp01((t - 0.8f) * 5f);
				TxtAt(pos, "+" + f.points.ToString("N0"), 34, c, scale);
			}
		}

		/// <summary>
		/// The loss effect is drawn in two phases: a shake while age is below LostShake, then
		/// falling shards.
		/// </summary>
		void DrawLost(float now)
		{
			float age = now - _lostT0;
			if (age < 0f || age > LostLife) return;

			Vector2 at = ComboCentre;
			if (age < LostShake)
			{
				float f = age / LostShake;
				// The sideways shake shrinks to nothing across the phase, while the vertical
				// wobble keeps a fixed size.
				Vector2 shake = at + new Vector2(Mathf.Sin(age * 90f) * 7f * (1f - f), Mathf.Cos(age * 75f) * 3f);
				// the combo box flashes red behind it
				Box(new Rect(24f, 110f, 268f, 82f), new Color(0.5f, 0.06f, 0.06f, 0.55f * (1f - f * 0.5f)), 16f);
				TxtAt(shake, _lostText, 34, Color.Lerp(Gold, Red, Ease(f * 2f)), 1f + 0.12f * f);
			}
			else
			{
				float t = age - LostShake;
				float fade = 1f - Mathf.Clamp01(t / (LostLife - LostShake));
				// The shards start 20 units apart, centred on the combo centre: five shards begin
				// 50 units left of it.
				float left = at.x - _shards.Length * 10f;
				for (int i = 0; i < _shards.Length; i++)
				{
					var s = _shards[i];
					// Sideways drift runs at half the stored speed. The vertical position is speed
					// times t plus 450 t², so gravity takes over from the upward launch.
					Vector2 p = new Vector2(left + i * 20f + s.vx * t * 0.5f, at.y + 450f * t * t + s.vy * t);
						// Each shard shrinks by 30% per second and turns by its spin in degrees
						// per second, fading over the 1.12 seconds of this phase.
						TxtAt(p, s.ch.ToString(), 34, new Color(Red.r, Red.g, Red.b, fade), 1f - 0.3f * t, s.spin * t);
				}
			}

			// The "COMBO LOST" caption shrinks from 1.6 to normal size over 0.25 seconds, then
			// fades and sinks 30 units per second between 0.9 and 1.4 seconds.
			float sub = Mathf.Clamp01(age / 0.25f);
			float subFade = 1f - Mathf.Clamp01((age - 0.9f) / 0.5f);
			TxtAt(new Vector2(118f, 214f + Mathf.Max(0f, age - 0.9f) * 30f), "COMBO LOST", 20,
				new Color(Red.r, Red.g, Red.b, subFade), Mathf.Lerp(1.6f, 1f, OutCubic(sub)), -4f);
		}

		void DrawFeed(float w, float now)
		{
			// the newest callout is the one the player just did; the rest stack up dimmer and smaller
			// each one slides down the stack as something new lands, instead of staying to be swept aside
			for (int i = 0; i < _feed.Count; i++)
			{
				var c = _feed[i];
				float age = now - c.time;
				const float life = 2.4f;
				if (age > life) continue;

				// The callout pops in over 0.28 seconds, fades in over the first 0.08, and fades
				// out over the last 0.5 of its 2.4 second life.
				float pop = OutBack(age / 0.28f);
				float t = Mathf.Clamp01((age - life + 0.5f) / 0.5f);
				float fade = (1f - t) * Mathf.Clamp01(age / 0.08f) * (i == 0 ? 1f : 0.75f);

				int nameSize = i == 0 ? 36 : 24;
				// The newest callout sits at y 100, the next at 130, and each older one 28 lower.
				// Each also rises 12 as it fades and drops 22 from above as it enters.
				float y = 100f + (i == 0 ? 0f : 30f + (i - 1) * 28f) - t * 12f - (1f - Mathf.Clamp01(age / 0.28f)) * 22f;
				Color inkC = c.color; inkC.a = fade;
				Color ptsC = Gold; ptsC.a = fade;

				// the name and its points sit side by side, centred as one line
				string label = c.name.ToUpperInvariant();
				// Measuring with the same cached styles that Txt uses lets the name and points be
				// centred as one line. A 36-point name gets a 25-point score beside it.
				float nameW = Style(nameSize, TextAnchor.MiddleLeft, true, true).CalcSize(new GUIContent(label)).x;
				string pts = "+" + c.points;
				int ptsSize = (int)(nameSize * 0.7f);
				float ptsW = Style(ptsSize, TextAnchor.MiddleLeft, true, false).CalcSize(new GUIContent(pts)).x;
				float lineW = nameW + 14f + ptsW;
				float x = w * 0.5f - lineW * 0.5f;
				Vector2 at = new Vector2(w * 0.5f, y);

				Matrix4x4 was = GUI.matrix;
				GUIUtility.ScaleAroundPivot(new Vector2(pop, pop), at);
				Txt(new Rect(x, y - nameSize * 0.6f, nameW + 4f, nameSize * 1.2f), label, nameSize, inkC, TextAnchor.MiddleLeft, true, 1.8f, true);
				Txt(new Rect(x + nameW + 14f, y - nameSize * 0.4f, ptsW + 4f, nameSize * 1f), pts, ptsSize, ptsC, TextAnchor.MiddleLeft, true, 1.4f);
				GUI.matrix = was;
			}
		}

		/// <summary>
		/// The two header buttons: a quick pause on the left and the menu on the right.
		/// </summary>
		void DrawTopRight(float w)
		{
			if (_score.Finished) return;
			Rect q = new Rect(w - 24f - 88f - 8f, 14f, 44f, 38f);
			Rect p = new Rect(w - 24f - 44f, 14f, 44f, 38f);

			bool quick = _score.Paused && _quickPause;
			// The quick button resumes from either kind of pause, or starts a quick pause during
			// play.
			if (IconBtn(q, quick ? 1 : 0, quick))
			{
				if (_score.Paused) _score.SetPaused(false);
				else { _quickPause = true; _score.SetPaused(true); }
			}
			bool open = _score.Paused && !_quickPause;
			// The menu button opens the full menu during play and turns a quick pause into the
			// full menu without resuming. It closes the full menu.
			if (IconBtn(p, 2, open))
			{
				if (!_score.Paused) { _quickPause = false; _score.SetPaused(true); }
				else if (_quickPause) { _quickPause = false; }
				else { _score.SetPaused(false); }
			}
		}

		// a header button drawn by boxes, since no icon face has pause and settings
		bool IconBtn(Rect r, int icon, bool active)
		{
			bool hover = Hover(r);
			if (Repaint)
			{
				Box(r, active ? new Color(Cyan.r, Cyan.g, Cyan.b, 0.9f)
					: (hover ? new Color(1f, 1f, 1f, 0.22f) : new Color(Ink.r, Ink.g, Ink.b, 0.58f)), 12f);
				Color c = active ? Ink : Color.white;
				float cx = r.center.x, cy = r.center.y;
				// Icon 0 draws two pause bars, icon 1 a play triangle, and any other value three
				// horizontal menu lines.
				if (icon == 0)
				{
					Box(new Rect(cx - 7f, cy - 8f, 5f, 16f), c, 2f);
					Box(new Rect(cx + 2f, cy - 8f, 5f, 16f), c, 2f);
				}
				else if (icon == 1)
				{
					// a play triangle, drawn as stepped columns
					for (int i = 0; i < 9; i++)
						Box(new Rect(cx - 6f + i * 1.4f, cy - 9f + i * 1.0f, 1.6f, 18f - i * 2f), c, 0f);
				}
				else
				{
					for (int i = -1; i <= 1; i++) Box(new Rect(cx - 9f, cy + i * 6f - 1.5f, 18f, 3f), c, 1.5f);
				}
			}
			return GUI.Button(r, GUIContent.none, GUIStyle.none);
		}

		// live standings from the game API, right under the header buttons
		void DrawBoard(float w)
		{
			var world = OnlineWorld.Instance;
			if (world == null) return;
			float x = w - 24f - 262f;
			float y = 62f;
			// Outside the Live phase, only a status line is drawn: "Offline" in the Retry phase
			// and "Connecting..." in any other.
			if (world.CurrentPhase != OnlineWorld.Phase.Live)
			{
				Txt(new Rect(x, y, 262f, 22f), world.CurrentPhase == OnlineWorld.Phase.Retry ? "Offline" : "Connecting...", 14,
					new Color(1f, 1f, 1f, 0.5f), TextAnchor.MiddleRight, false, 1f);
				return;
			}
			world.FillBoard(_rows);
			// The height is a 34 header, 26 per row and 8 of padding, so five rows make 192.
			float h = 34f + _rows.Count * 26f + 8f;
			Box(new Rect(x, y, 262f, h), new Color(Ink.r, Ink.g, Ink.b, 0.58f), 14f);
			Box(new Rect(x + 14f, y + 14f, 8f, 8f), Mint, 4f);
			Txt(new Rect(x + 30f, y + 6f, 120f, 24f), $"ONLINE  {world.Players}/{world.Capacity}", 14, new Color(1f, 1f, 1f, 0.7f));
			Txt(new Rect(x + 128f, y + 8f, 60f, 20f), "NOW", 11, new Color(1f, 1f, 1f, 0.45f), TextAnchor.MiddleRight, false, 0f);
			Txt(new Rect(x + 188f, y + 8f, 60f, 20f), "BEST", 11, new Color(1f, 1f, 1f, 0.45f), TextAnchor.MiddleRight, false, 0f);
			for (int i = 0; i < _rows.Count; i++)
			{
				var row = _rows[i];
				float yy = y + 34f + i * 26f;
				if (row.me) Box(new Rect(x + 6f, yy, 250f, 24f), new Color(Cyan.r, Cyan.g, Cyan.b, 0.22f), 8f);
				Txt(new Rect(x + 14f, yy, 22f, 24f), (i + 1).ToString(), 15, i == 0 ? Gold : new Color(1f, 1f, 1f, 0.5f));
				// Names longer than 12 characters are cut to fit the narrow column. The local
				// player's row gets a tinted band and bold text.
				string nm = row.name.Length > 12 ? row.name.Substring(0, 12) : row.name;
				Txt(new Rect(x + 38f, yy, 90f, 24f), nm, 15, row.me ? Color.white : new Color(1f, 1f, 1f, 0.85f), TextAnchor.MiddleLeft, row.me, 1f);
				Txt(new Rect(x + 118f, yy, 70f, 24f), row.now.ToString("N0"), 14, new Color(1f, 1f, 1f, 0.8f), TextAnchor.MiddleRight, false, 1f);
				Txt(new Rect(x + 184f, yy, 64f, 24f), row.hi.ToString("N0"), 15, i == 0 ? Gold : Color.white, TextAnchor.MiddleRight, true, 1f);
			}
		}

		void DrawGrindMeter(float w)
		{
			// mid-grind balance meter: marker over the centre target between two end bars
			if (skater == null || skater.State != SkateState.Grind || !skater.grindBalance) return;
			// The meter sits centred near the bottom of the canvas.
			float mw = 320f, mx = (w - mw) * 0.5f, my = 560f;
			float bal = Mathf.Clamp(skater.GrindBalance, -1f, 1f);
			Box(new Rect(mx - 8f, my - 14f, mw + 16f, 64f), new Color(Ink.r, Ink.g, Ink.b, 0.55f), 14f);
			Box(new Rect(mx, my, mw, 14f), new Color(1f, 1f, 1f, 0.12f), 7f);
			// The mint target zone covers the middle 20% of the track, which is a balance between
			// -0.2 and 0.2.
			Box(new Rect(mx + mw * 0.4f, my, mw * 0.2f, 14f), new Color(Mint.r, Mint.g, Mint.b, 0.55f), 7f);
			float ab = Mathf.Abs(bal);
			// The marker stays white up to a balance of 0.4 in either direction and is fully red
			// by 0.9. At a balance of 0.5 it is a fifth of the way to red and sits at 75% of the
			// width.
			Color mc = Color.Lerp(Color.white, Red, Mathf.Clamp01((ab - 0.4f) / 0.5f));
			Box(new Rect(mx + mw * (0.5f + bal * 0.5f) - 5f, my - 6f, 10f, 26f), mc, 5f);
			Txt(new Rect(mx, my + 22f, mw, 22f), "BALANCE", 14, new Color(1f, 1f, 1f, 0.7f), TextAnchor.MiddleCenter);
		}

		// what each key does, lit as you press it
		void DrawKeys()
		{
			// The pitch is a 52-wide key plus a 5 gap. The SHIFT and SPACE bars span three keys: 3
			// × 52 + 2 × 5 = 166.
			float u = 57f;
			float wide = 166f;
			// Panel width is 388: two 166-wide clusters, a 28 gap and 14 margins.
			float panelW = 14f + wide + 28f + wide + 14f;
			float panelH = 178f;
			float inset = 24f;
			// The panel's bottom edge sits 24 above the bottom of the canvas.
			float y = 696f - panelH;
			Box(new Rect(inset, y, panelW, panelH), new Color(Ink.r, Ink.g, Ink.b, 0.5f), 16f);

			// Keyboard.current may be null, and then every key is drawn unpressed.
			var kb = Keyboard.current;
			float x = inset + 14f;
			float rightX = x + wide + 28f;
			float ty = y + 12f;
			float my = ty + 48f + 5f;
			float shy = my + 48f + 5f;
			Key(x, ty, 52f, 48f, "Q", "manual", kb != null && kb.qKey.isPressed);
			Key(x + u, ty, 52f, 48f, "W", "push", kb != null && kb.wKey.isPressed);
			Key(x, my, 52f, 48f, "A", "steer", kb != null && kb.aKey.isPressed);
			Key(x + u, my, 52f, 48f, "S", "brake", kb != null && kb.sKey.isPressed);
			Key(x + u * 2, my, 52f, 48f, "D", "steer", kb != null && kb.dKey.isPressed);
			Key(x, shy, wide, 48f, "SHIFT", "grind", kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed));
			Key(rightX, ty, 52f, 48f, "U", "grab", kb != null && kb.uKey.isPressed);
			// R goes in the third column, leaving the middle of the top right row empty.
			Key(rightX + u * 2, ty, 52f, 48f, "R", "reset", kb != null && kb.rKey.isPressed);
			Key(rightX, my, 52f, 48f, "J", "kickflip", kb != null && kb.jKey.isPressed);
			Key(rightX + u, my, 52f, 48f, "K", "heelflip", kb != null && kb.kKey.isPressed);
			Key(rightX + u * 2, my, 52f, 48f, "L", "shove-it", kb != null && kb.lKey.isPressed);
			Key(rightX, shy, wide, 48f, "SPACE", "ollie", kb != null && kb.spaceKey.isPressed);
		}

		// one key cap: a face with what it does underneath, dropping when held
		void Key(float x, float y, float wd, float ht, string letter, string what, bool down)
		{
			if (!Repaint) return;
			float dy = down ? 3f : 0f;
			Box(new Rect(x, y + 3f, wd, ht - 3f), new Color(0f, 0f, 0f, 0.5f), 9f);
			Box(new Rect(x, y + dy, wd, ht - 3f), down ? Cyan : new Color(0.17f, 0.20f, 0.28f, 0.95f), 9f);
			if (!down) Box(new Rect(x, y + dy, wd, ht - 3f), new Color(1f, 1f, 1f, 0.16f), 9f, 1.2f);
			Color fc = down ? Ink : Color.white;
			// Labels longer than two characters use a smaller font so SHIFT and SPACE fit.
			Txt(new Rect(x, y + dy + 3f, wd, 24f), letter, letter.Length > 2 ? 14 : 19, fc, TextAnchor.MiddleCenter, true, down ? 0f : 1f);
			Txt(new Rect(x, y + dy + 24f, wd, 16f), what, 11, down ? Ink : new Color(1f, 1f, 1f, 0.62f), TextAnchor.MiddleCenter, false, 0f);
		}

		/// <summary>
		/// The speed readout, and a clickable phone-link pill in the bottom right corner.
		/// </summary>
		void DrawStatusBar(float w)
		{
			float sy = 662f;
			// speed, and the phone connection, along the bottom
			if (skater != null)
				Txt(new Rect(w - 24f - 240f, sy - 28f, 240f, 22f),
					$"{(skater.Speed * 3.6f):0} km/h", 15, new Color(1f, 1f, 1f, 0.6f), TextAnchor.MiddleRight, true, 1f);

			if (_rx == null || string.IsNullOrEmpty(_rx.WebUrl)) return;
				bool conn = _rx.Connected;
				float since = _rx.SecondsSincePacket;
				// The dot is mint while connected, gold if a phone was connected at some point and
				// its last packet arrived under 5 seconds ago, and red otherwise.
				Color dot = conn ? Mint : (MotionReceiver.EverConnected && since < 5f ? Gold : Red);
			// The link label shows only while connected: "LAN" when no relay client exists or the
			// relay is direct, "internet" otherwise. The label widens the pill from 92 to 142.
			string link = conn ? (_relay == null || _relay.Direct ? "LAN" : "internet") : "";
			float sw = link.Length > 0 ? 142f : 92f;
			Rect sr = new Rect(w - 24f - sw, sy, sw, 34f);
			Box(sr, new Color(Ink.r, Ink.g, Ink.b, 0.62f), 17f);
			// the pad glyph: a rounded rect, a d-pad nub and two face buttons
			Pad(new Rect(sr.x + 12f, sr.y + 8f, 30f, 18f), conn ? Color.white : new Color(1f, 1f, 1f, 0.6f));
			float blink = conn ? 1f : 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f));
			Box(new Rect(sr.x + 54f, sr.y + 11f, 12f, 12f), new Color(dot.r, dot.g, dot.b, blink), 6f);
			if (link.Length > 0) Txt(new Rect(sr.x + 74f, sr.y, 64f, 34f), link, 13, new Color(1f, 1f, 1f, 0.6f), TextAnchor.MiddleLeft, false, 0f);
			// The whole pill is an invisible button that opens the QR overlay.
			if (GUI.Button(sr, GUIContent.none, GUIStyle.none)) _bigQr = true;
		}

		void Pad(Rect r, Color c)
		{
			if (!Repaint) return;
			Box(r, c, r.height * 0.5f);
			var ink = Ink;
			Box(new Rect(r.x + 6f, r.y + r.height * 0.5f - 1f, 8f, 2.4f), ink, 1f);
			Box(new Rect(r.x + 9f, r.y + r.height * 0.5f - 4f, 2.4f, 8f), ink, 1f);
			Box(new Rect(r.xMax - 12f, r.y + 4f, 4f, 4f), ink, 2f);
			Box(new Rect(r.xMax - 8f, r.y + 9f, 4f, 4f), ink, 2f);
		}

		/// <summary>
		/// The QR texture is rebuilt only when the receiver's URL changes, and the old texture is
		/// destroyed first so replacements do not pile up.
		/// </summary>
		void EnsureQr()
		{
			if (_rx == null || string.IsNullOrEmpty(_rx.WebUrl)) return;
			if (_qrFor == _rx.WebUrl) return;
			if (_qr != null) Destroy(_qr);
			_qr = QrCode.ToTexture(_rx.WebUrl);
			_qrFor = _rx.WebUrl;
		}

		void DrawQr(float w)
		{
			EnsureQr();
			// Without a URL there is no texture, so the overlay closes itself instead of drawing
			// an empty frame.
			if (_qr == null) { _bigQr = false; return; }
			Box(new Rect(0f, 0f, w, 720f), new Color(0f, 0f, 0f, 0.6f), 0f);
			Rect r = new Rect(w * 0.5f - 190f, 130f, 380f, 470f);
			Box(r, new Color(Ink.r + 0.04f, Ink.g + 0.05f, Ink.b + 0.08f, 0.97f), 24f);
			Box(r, new Color(1f, 1f, 1f, 0.12f), 24f, 1.5f);

			Txt(new Rect(r.x, r.y + 22f, r.width, 36f), "Connect your phone", 28, Color.white, TextAnchor.MiddleCenter);
			Txt(new Rect(r.x, r.y + 60f, r.width, 24f), "Scan to use it as the controller", 16,
				new Color(1f, 1f, 1f, 0.65f), TextAnchor.MiddleCenter, false, 0f);

			Rect q = new Rect(r.x + 40f, r.y + 100f, 300f, 300f);
			if (Repaint)
			{
				Box(new Rect(q.x - 8f, q.y - 8f, q.width + 16f, q.height + 16f), Color.white, 14f);
				GUI.DrawTexture(q, _qr, ScaleMode.StretchToFill, false);
			}

			Txt(new Rect(r.x, r.yMax - 52f, r.width, 28f), "No phone? Close this and use the keyboard.", 14,
				new Color(1f, 1f, 1f, 0.5f), TextAnchor.MiddleCenter, false, 0f);

				// close
				Rect cx = new Rect(r.xMax - 46f, r.y + 10f, 36f, 36f);
				bool cxHover = Hover(cx);
				Box(cx, cxHover ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 0.1f), 18f);
				Txt(cx, "X", 22, Color.white, TextAnchor.MiddleCenter, true, 0f);
			// This click runs on every event, so the close button works even though its visuals
			// draw only during repaint.
			if (GUI.Button(cx, GUIContent.none, GUIStyle.none)) _bigQr = false;
		}

		/// <summary>
		/// The quick-pause screen: a light dim and a gently pulsing label, with no buttons of its
		/// own.
		/// </summary>
		void DrawPauseBanner(float w, float now)
		{
			Box(new Rect(0f, 0f, w, 720f), new Color(0f, 0f, 0f, 0.35f), 0f);
			float pulse = 1f + 0.03f * Mathf.Sin(now * 3f);
			TxtAt(new Vector2(w * 0.5f, 330f), "PAUSED", 72, Color.white, pulse);
			Txt(new Rect(0f, 380f, w, 28f), "Press the pause button to resume", 18, new Color(1f, 1f, 1f, 0.65f),
				TextAnchor.MiddleCenter, false, 1f);
		}

		void DrawMenu(float w, float now, bool fromResults)
		{
			// The menu fades in over 0.2 seconds from _menuT0, and its eased value becomes the
			// ambient alpha for everything drawn after it.
			float fade = Mathf.Clamp01((now - _menuT0) / 0.2f);
			_a = Ease(fade);
			Box(new Rect(0f, 0f, w, 720f), new Color(0f, 0f, 0f, 0.5f), 0f);

			// The lambdas capture this HUD, so the panel's boxes, text and buttons share the
			// ambient alpha and the style cache.
			if (_panel == null) _panel = new SettingsPanel
			{
				Box = (r, c, rad, b) => Box(r, c, rad, b),
				Txt = (r, t, sz, c, a) => Txt(r, t, sz, c, a),
				Btn = (r, l, p, sz) => Btn(r, l, p, sz),
			};

			if (_settingsOpen)
			{
				// the settings panel is the click target here, no menu card behind it
				Matrix4x4 wasMatrix = GUI.matrix;
				// When the panel reports it is done, the settings close and keyboard focus is
				// cleared. The matrix is restored afterwards because the panel may change it.
				if (_panel.Draw(w)) { _settingsOpen = false; GUI.FocusControl(null); }
				_showKeys = PlayerPrefs.GetInt("skate.hudkeys", 1) == 1;
				GUI.matrix = wasMatrix;
				_a = 1f;
				return;
			}

			bool hasUrl = _rx != null && !string.IsNullOrEmpty(_rx.WebUrl);
			// The card is 458 tall with the phone row and 402 without. Without it, the card starts
			// at y 159, centred on the canvas.
			float ch = 204f + (hasUrl ? 56f : 0f) + 56f + 56f + 56f + 30f;
			Rect r = new Rect(w * 0.5f - 210f, Mathf.Max(24f, (720f - ch) * 0.5f), 420f, ch);
			Matrix4x4 was = GUI.matrix;
			float grow = Mathf.Lerp(0.94f, 1f, OutCubic(fade));
			GUIUtility.ScaleAroundPivot(new Vector2(grow, grow), r.center);
			Box(r, new Color(Ink.r + 0.04f, Ink.g + 0.05f, Ink.b + 0.08f, 0.96f), 24f);
			Box(r, new Color(1f, 1f, 1f, 0.12f), 24f, 1.5f);
			Txt(new Rect(r.x, r.y + 22f, r.width, 48f), fromResults ? "MENU" : "PAUSED", 40,
				Color.white, TextAnchor.MiddleCenter);

			float bx = r.x + 28f, bw = r.width - 56f;
			float by = r.y + 92f;
			if (Btn(new Rect(bx, by, bw, 46f), fromResults ? "Back" : "Resume", true, 22))
			{
				// Setting the results clock one second back reopens the results card already grown
				// and partway through its count-up.
				if (fromResults) { _resultsMenu = false; _resultsT0 = now - 1f; }
				else _score.SetPaused(false);
			}
			by += 56f;
			if (Btn(new Rect(bx, by, bw, 46f), "Restart ride", false, 20)) Restart();
			by += 56f;
			if (hasUrl)
			{
				if (Btn(new Rect(bx, by, bw, 46f), "Connect phone as controller", false, 20)) _bigQr = true;
				by += 56f;
			}
			if (Btn(new Rect(bx, by, bw, 46f), "Settings", false, 20))
			{
				_settingsOpen = true;
				_panel.Open();
			}
			by += 56f;
			// The time scale is reset before the scene load so the menu scene does not start
			// frozen.
			if (Btn(new Rect(bx, by, bw, 46f), "Main menu", false, 20)) { Time.timeScale = 1f; SceneManager.LoadScene(MapCatalog.MenuScene); }
			by += 56f;

			DrawMusicBar(new Rect(bx, by, bw, 46f));

			// build tag, so a reported build can be tied to its exact changeset
			var stamp = Resources.Load<TextAsset>("BuildInfo");
			// A bundled BuildInfo text asset wins when present. Otherwise the application version
			// is shown with an editor tag.
			string stampText = stamp != null ? stamp.text : "v" + Application.version + " (editor)";
			Txt(new Rect(r.xMax - 150f, r.yMax - 22f, 134f, 16f), stampText, 11,
				new Color(1f, 1f, 1f, 0.4f), TextAnchor.MiddleRight, false, 0f);
			GUI.matrix = was;
			_a = 1f;
		}

		// now playing + a skip, drawn as boxes since the icon face has no such glyphs
		void DrawMusicBar(Rect r)
		{
			// Without a player or a current track, only a "No music" placeholder is drawn.
			var mp = MusicPlayer.Instance;
			Box(r, new Color(1f, 1f, 1f, 0.07f), 12f);
			if (mp == null || mp.Current == null)
			{
				Txt(r, "No music", 15, new Color(1f, 1f, 1f, 0.5f), TextAnchor.MiddleCenter, false, 0f);
				return;
			}
			Rect pp = new Rect(r.x + 7f, r.y + 6f, 34f, 34f);
			Rect sk = new Rect(r.x + 47f, r.y + 6f, 34f, 34f);
			bool ppHover = Hover(pp), skHover = Hover(sk);
			if (Repaint)
			{
				Box(pp, ppHover ? new Color(1f, 1f, 1f, 0.28f) : new Color(1f, 1f, 1f, 0.14f), 17f);
				Box(sk, skHover ? new Color(1f, 1f, 1f, 0.28f) : new Color(1f, 1f, 1f, 0.14f), 17f);
				// the play-pause glyph: two bars, or a play triangle when paused
				float pcx = pp.center.x, pcy = pp.center.y;
				// While manually paused, the play-pause button shows a triangle made of eleven
				// shrinking columns, otherwise two bars.
				if (mp.ManualPaused)
				{
					for (int i = 0; i < 11; i++)
					{
						float hh = 14f * (1f - i / 11f);
						Box(new Rect(pcx - 5f + i, pcy - hh * 0.5f, 1.3f, hh), Color.white, 0f);
					}
				}
				else
				{
					Box(new Rect(pcx - 5.5f, pcy - 7f, 3.6f, 14f), Color.white, 1f);
					Box(new Rect(pcx + 1.9f, pcy - 7f, 3.6f, 14f), Color.white, 1f);
				}
				// the next-track glyph: a triangle pointing right, drawn as stepped columns
				float scx = sk.center.x, scy = sk.center.y;
				for (int i = 0; i < 9; i++)
				{
					float hh = 13f * (1f - i / 9f);
					Box(new Rect(scx - 6f + i, scy - hh * 0.5f, 1.3f, hh), Color.white, 0f);
				}
				Box(new Rect(scx + 4f, scy - 6.5f, 2.6f, 13f), Color.white, 1f);
			}
			if (GUI.Button(pp, GUIContent.none, GUIStyle.none)) mp.TogglePause();
			if (GUI.Button(sk, GUIContent.none, GUIStyle.none)) mp.Next();
			// The track string is split into artist and title, and the title is drawn larger on
			// the top line.
			MusicPlayer.Split(mp.Current, out string artist, out string title);
			Txt(new Rect(r.x + 92f, r.y + 4f, r.width - 100f, 22f), title, 15,
				Color.white, TextAnchor.MiddleLeft, true, 1f);
			Txt(new Rect(r.x + 92f, r.y + 23f, r.width - 100f, 18f), artist, 12,
				new Color(1f, 1f, 1f, 0.6f), TextAnchor.MiddleLeft, false, 0f);
		}

		static void Quit()
		{
			Time.timeScale = 1f;
			Application.Quit();
		}

		/// <summary>
		/// The results card, drawn once the run has finished.
		/// </summary>
		void DrawResults(float w, float now)
		{
			float since = now - _resultsT0;
			// The backdrop fades in over 0.3 seconds, while the card overshoots as it grows over
			// 0.45 seconds.
			_a = Ease(since / 0.3f);
			Box(new Rect(0f, 0f, w, 720f), new Color(0f, 0f, 0f, 0.55f), 0f);

			// the panel grows in first, and the number starts counting up once it has
			Rect r = new Rect(w * 0.5f - 230f, 120f, 460f, 450f);
			float grow = Mathf.Lerp(0.9f, 1f, OutBack(since / 0.45f));
			Matrix4x4 was = GUI.matrix;
			GUIUtility.ScaleAroundPivot(new Vector2(grow, grow), r.center);
			Box(r, new Color(Ink.r + 0.04f, Ink.g + 0.05f, Ink.b + 0.08f, 0.96f), 24f);
			Box(r, new Color(1f, 1f, 1f, 0.12f), 24f, 1.5f);

			Txt(new Rect(r.x, r.y + 22f, r.width, 44f), "TIME!", 40, Color.white, TextAnchor.MiddleCenter);

			// The total counts up from 0.3 seconds over 1.2 seconds, so at 0.9 seconds it shows
			// half the total.
			int shown = Mathf.RoundToInt(Mathf.Lerp(0f, _score.Total, Ease((since - 0.3f) / 1.2f)));
			Txt(new Rect(r.x, r.y + 86f, r.width, 70f), shown.ToString("N0"), 62, Gold, TextAnchor.MiddleCenter);

			if (_score.NewBest)
			{
				float pulse = 1f + 0.06f * Mathf.Sin(now * 6f);
				TxtAt(new Vector2(r.center.x, r.y + 186f), "NEW BEST!", 28, Mint, pulse);
			}
			else
			{
				Txt(new Rect(r.x, r.y + 168f, r.width, 36f), $"Best  {_score.Best:N0}", 24, new Color(1f, 1f, 1f, 0.8f), TextAnchor.MiddleCenter);
			}
			Txt(new Rect(r.x, r.y + 218f, r.width, 30f), $"Best combo  {_score.BestCombo:N0}", 20, new Color(1f, 1f, 1f, 0.7f),
				TextAnchor.MiddleCenter, false, 1f);

			if (Btn(new Rect(r.x + 40f, r.y + 280f, r.width - 80f, 50f), "Skate again", true, 24)) Restart();
			// This switches to the menu card and restarts its fade from the current moment.
			if (Btn(new Rect(r.x + 40f, r.y + 340f, r.width - 80f, 44f), "Menu", false, 20)) { _resultsMenu = true; _menuT0 = now; }

			float bob = 0.5f + 0.5f * Mathf.Sin(now * 4f);
			Txt(new Rect(r.x, r.y + 396f, r.width, 24f), "or press Enter", 15,
				new Color(1f, 1f, 1f, 0.35f + 0.3f * bob), TextAnchor.MiddleCenter, false, 0f);

			GUI.matrix = was;
			_a = 1f;
		}


		/// <summary>
		/// Reloading the active scene by build index starts a fresh run and a fresh HUD.
		/// </summary>
		static void Restart()
		{
			SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
		}
	}
}
