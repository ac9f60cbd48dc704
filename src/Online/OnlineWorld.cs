/*
 * Keeps one persistent component that joins a relay room for the current map, streams the local
 * skater's state to it and turns every other skater's updates into ghost objects with nametags.
 * Scene loads drive ApplyScene, which rebinds scene objects through Bind and then either leaves
 * the room or starts a join. Update runs a Joining, Live, Retry and Idle state machine that polls
 * the link, parses relay lines in Receive and throttles Send. Peers live in one dictionary keyed
 * by relay player id, shared by Update, Receive, FillBoard and OnGUI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Skate.Online
{
    /// <summary>
    /// Multiplayer driver. One map = one room on the relay.
    /// Each skater streams a compact pose; every other skater is drawn as a ghost.
    /// Position is local-authority; the server is purely a relay.
    /// </summary>
    public class OnlineWorld : MonoBehaviour
    {
        /// <summary>
        /// Joining waits for the relay's 'J' line, Live sends and receives, Retry waits for a timed
        /// rejoin, and Idle means the current scene has no shared room and no link is kept.
        /// </summary>
        public enum Phase { Joining, Live, Retry, Idle }

        // ---- public state for the lobby UI ----

        public static OnlineWorld Instance { get; private set; }

        public Phase CurrentPhase { get; private set; } = Phase.Idle;
        public int Players { get; private set; }
        public int Capacity { get; private set; } = 8;
        public string World { get; private set; } = "";
        /// <summary>
        /// Always passed through WorldState.CleanName, so it is never empty and never holds a comma
        /// or newline that would break a relay line.
        /// </summary>
        public string PlayerName { get; private set; }
        public string MapId { get; private set; } = "";

        // ---- internals ----

        private const float SendInterval = 1f / 15f;
        private const string NameKey = "skate.name";
        private const int Slot = 1;
        /// <summary>
        /// Entries survive scene rebinds with their ghost cleared, and are dropped on leave lines,
        /// after 8 s of silence, or when a new join starts.
        /// </summary>
        private readonly Dictionary<string, Peer> _peers = new Dictionary<string, Peer>();
        private readonly WsLink _link = new WsLink(Slot);
        /// <summary>
        /// Own id from the 'J' line, used to skip this skater's own 'P' lines; empty until joined.
        /// </summary>
        private string _pid = "";

        // Observed world pieces, resolved per scene.
        private GameObject _template;                 // ghost template; null until a controller exists
        /// <summary>
        /// Bind finds these again on every scene load; a missing deck, body or pose makes Send fall
        /// back to zero or identity values.
        /// </summary>
        private SkateController _ctrl;
        private Transform _deck;
        private Transform _body;
        private SkaterPose _pose;
        private ScoreSystem _score;
        private string _wsUrl = "";

        /// <summary>
        /// All three are compared with Time.unscaledTime, so a zero timeScale does not stall
        /// sending, join timeouts or retries.
        /// </summary>
        private float _nextSend, _retryAt, _joinStart;

        private GUIStyle _label;

        // ---- bootstrap ----

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // The host is kept across scene changes, so the connection and the peer list outlive
            // any single map.
            var host = new GameObject("OnlineWorld");
            DontDestroyOnLoad(host);
            host.AddComponent<OnlineWorld>();
        }

        private void Awake()
        {
            Instance = this;
            // A first launch gets a random name from Skater1000 to Skater9999, which is saved so
            // it stays the same next time.
            string raw = PlayerPrefs.GetString(NameKey, "");
            if (string.IsNullOrEmpty(raw))
            {
                raw = "Skater" + Random.Range(1000, 10000);
                PlayerPrefs.SetString(NameKey, raw);
            }
            PlayerName = WorldState.CleanName(raw);

            SceneManager.sceneLoaded += OnSceneLoaded;
            // sceneLoaded has already fired for the scene active at boot, so that scene is applied
            // by hand.
            ApplyScene(SceneManager.GetActiveScene());
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            _link.Close();                         // explicit leave (closes the relay connection)
            if (Instance == this) Instance = null;
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode m) => ApplyScene(s);

        private void ApplyScene(Scene s)
        {
            // Runs before the map check so ghosts and the template from the old scene are
            // destroyed even when the new scene is not shared.
            Bind();                                // scene content changed: rebind everything

            string playable = MapCatalog.IdForScene(s.name);

            if (playable == null)
            {
                if (CurrentPhase != Phase.Idle)    // editor / loading / a scene we do not share
                {
                    _link.Close();
                    CurrentPhase = Phase.Idle;
                    MapId = "";
                    _pid = ""; World = ""; Players = 0;
                    foreach (Peer p in _peers.Values)
                        if (p.ghost) Destroy(p.ghost.gameObject);
                    _peers.Clear();
                }
                return;
            }

            if (playable == MapId && CurrentPhase != Phase.Idle) return;      // rejoining the same spot: no-op

            if (CurrentPhase != Phase.Idle) _link.Close();                    // leave the previous spot first
            MapId = playable;
            _wsUrl = WsLink.Base() + "/relay/ws/world?map=" + playable;
            StartJoin();
        }

        // ---- public API for the lobby UI ----

        public void SetName(string raw)
        {
            // Blank input is ignored, and an unchanged cleaned name skips the PlayerPrefs write.
            if (string.IsNullOrWhiteSpace(raw)) return;
            string cleaned = WorldState.CleanName(raw);
            if (cleaned == PlayerName) return;
            PlayerName = cleaned;
            PlayerPrefs.SetString(NameKey, cleaned);
            PlayerPrefs.Save();
        }

        /// <summary>Fill rows for the leaderboard: this skater and every peer, best score first.</summary>
        public void FillBoard(List<BoardRow> rows)
        {
            // The caller's list is cleared and refilled: the local row first, then one row per
            // peer from its last received state.
            rows.Clear();
            rows.Add(new BoardRow
            {
                name = PlayerName,
                hi = _score ? _score.HiScore : ScoreSystem.SessionBest,
                now = _score ? _score.Total : 0,
                me = true
            });
            foreach (Peer p in _peers.Values)
                rows.Add(new BoardRow { name = p.last.name, hi = p.last.hiScore, now = p.last.score, me = false });
            // Sorted by best score descending, e.g. hi values 120, 500, 300 end up as 500, 300,
            // 120; the current score does not affect order.
            rows.Sort((a, b) => b.hi.CompareTo(a.hi));
        }

        public struct BoardRow { public string name; public int hi, now; public bool me; }

        // ---- per-map binding (runs on scene load, so it survives scene switches) ----

        private void Bind()
        {
            // Ghosts belong to the old scene, so they are destroyed but the peer entries are kept;
            // Update rebuilds each ghost from its last state once a template exists.
            foreach (Peer p in _peers.Values)                 // drop ghosts bound to the previous world
                if (p.ghost) Destroy(p.ghost.gameObject);
            foreach (Peer p in _peers.Values) p.ghost = null;
            if (_template) Destroy(_template);
            _template = null;

            _ctrl = FindFirstObjectByType<SkateController>();
            _score = FindFirstObjectByType<ScoreSystem>();
            // Without a controller no template is made, so no ghosts are built and Send does
            // nothing until a later scene provides one.
            if (_ctrl == null) return;

            _deck = _ctrl.transform.Find("Deck");
            _body = _ctrl.transform.Find("Body");
            _pose = _body ? _body.GetComponentInChildren<SkaterPose>(true) : null;
            _template = GhostSkater.MakeTemplate(_ctrl.transform);
        }

        private void StartJoin()
        {
            // A fresh join discards all peers and the previous id and world, which the next 'J'
            // line assigns again.
            CurrentPhase = Phase.Joining;
            _pid = ""; World = ""; Players = 0;
            foreach (Peer p in _peers.Values)
                if (p.ghost) Destroy(p.ghost.gameObject);
            _peers.Clear();
            _joinStart = Time.unscaledTime;
            // OpenTo sets the link to Connecting before returning, so the Closed check in Update
            // does not fire before the attempt has begun.
            _link.OpenTo(_wsUrl);
        }

        // ---- per frame ----

        private void Update()
        {
            switch (CurrentPhase)
            {
                case Phase.Joining:
                    // Receive can switch the phase to Live when the 'J' line arrives, which is why
                    // the phase is checked again before timing out.
                    Receive();
                    if (CurrentPhase == Phase.Joining &&
                        (_link.State == WsLink.Closed || Time.unscaledTime - _joinStart > 10f))
                    {
                        // A join fails when the socket closes or no 'J' line comes within 10 s;
                        // e.g. a join begun at t=20 and still waiting at t=30.1 retries at t=33.1.
                        _link.Close();
                        CurrentPhase = Phase.Retry;
                        _retryAt = Time.unscaledTime + 3f;
                    }
                    break;
                case Phase.Retry:
                    if (Time.unscaledTime >= _retryAt) StartJoin();
                    break;
                case Phase.Idle:
                    return;
                case Phase.Live:
                    Receive();
                    // A dropped live connection retries after 1 s, sooner than the 3 s after a
                    // failed join.
                    if (_link.State == WsLink.Closed) { CurrentPhase = Phase.Retry; _retryAt = Time.unscaledTime + 1f; }
                    else Send();
                    break;
            }

            // Timeouts and ghosts run in every phase but Idle.
            float now = Time.unscaledTime;
            // Keys are collected first because RemovePeer changes the dictionary, which must not
            // happen during enumeration.
            List<string> gone = null;
            foreach (KeyValuePair<string, Peer> kv in _peers)
            {
                Peer p = kv.Value;
                if (now - p.seen > 8f) { (gone ?? (gone = new List<string>())).Add(kv.Key); continue; }
                // Peers heard before a template existed, or whose ghost Bind cleared, get a ghost
                // here once the scene has a controller; Push seeds it with the last known state.
                if (!p.ghost && _template) { p.ghost = GhostSkater.Build(_template, p.last.name); p.ghost.Push(p.last); }
            }
            if (gone != null) foreach (string id in gone) RemovePeer(id);
        }

        private void Receive()
        {
            // Poll joins every queued message with newlines, and one message may itself hold
            // several lines, so both are split the same way.
            string data = _link.Poll();
            if (data == null) return;
            foreach (string raw in data.Split('\n'))
            {
                if (raw.Length < 3) continue;
                char kind = raw[0];
                if (kind == 'J')
                {
                    // Join line: J,id,world, optionally followed by player count and capacity;
                    // fewer than three fields leaves the phase unchanged.
                    string[] f = raw.Split(',');
                    if (f.Length >= 3)
                    {
                        _pid = f[1];
                        World = f[2];
                        if (f.Length > 3 && int.TryParse(f[3], out int n)) Players = n;
                        if (f.Length > 4 && int.TryParse(f[4], out int cap)) Capacity = cap;
                        CurrentPhase = Phase.Live;
                        // Zero lets the first Send go out on the next Live frame.
                        _nextSend = 0f;
                    }
                }
                else if (kind == 'P')
                {
                    // Pose line: P,id,state. The search starts after 'P,', so for P,ab,Bob,... the
                    // comma is at index 4 and the id is ab.
                    int comma = raw.IndexOf(',', 2);
                    if (comma < 0) continue;
                    string id = raw.Substring(2, comma - 2);
                    // Lines carrying this skater's own id are skipped, so it never becomes its own
                    // ghost.
                    if (id == _pid) continue;
                    // A line that fails to decode is dropped without creating or touching a peer.
                    if (!WorldState.TryDecode(raw.Substring(comma + 1), out WorldState st)) continue;
                    if (!_peers.TryGetValue(id, out Peer p)) { p = new Peer(); _peers[id] = p; }
                    p.last = st;
                    p.seen = Time.unscaledTime;
                    if (p.ghost) p.ghost.Push(st);
                }
                else if (kind == 'L')
                {
                    RemovePeer(raw.Substring(2).Trim());
                }
                else if (kind == 'N')
                {
                    // Count line: N,players,capacity; each field is applied only when present and
                    // parseable.
                    string[] f = raw.Split(',');
                    if (f.Length >= 2 && int.TryParse(f[1], out int n)) Players = n;
                    if (f.Length >= 3 && int.TryParse(f[2], out int cap)) Capacity = cap;
                }
            }
        }

        /// <summary>
        /// Destroys the peer's ghost if any, then forgets the peer; an unknown id does nothing.
        /// </summary>
        private void RemovePeer(string id)
        {
            if (_peers.TryGetValue(id, out Peer p) && p.ghost) Destroy(p.ghost.gameObject);
            _peers.Remove(id);
        }

        private void Send()
        {
            // The next slot is counted from this send, so a late frame pushes later sends back
            // rather than bursting to catch up.
            if (!_ctrl || Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + SendInterval;

            Transform t = _ctrl.transform;
            var s = new WorldState
            {
                name = PlayerName,
                pos = t.position, rot = t.rotation,
                deckPos = _deck ? _deck.localPosition : Vector3.zero,
                deckRot = _deck ? _deck.localRotation : Quaternion.identity,
                bodyPos = _body ? _body.localPosition : Vector3.zero,
                bodyRot = _body ? _body.localRotation : Quaternion.identity,
                pose = _pose ? _pose.Current : null,
                speed = _ctrl.ForwardSpeed,
                grounded = _ctrl.State == SkateState.Ground,
                time = Time.unscaledTime,
                // HUD facts only, so other players can watch (no trust needed).
                hiScore = _score ? _score.HiScore : ScoreSystem.SessionBest,
                score = _score ? _score.Total : 0,
                paused = _score && _score.Paused
            };
            // WsLink.Send drops the message while a previous one is in flight, so a slow socket
            // lowers the rate instead of building a queue.
            _link.Send(s.Encode());
        }

        // ---- nametags (IMGUI, drawn over the scene) ----

        private void OnGUI()
        {
            Camera cam = Camera.main;
            if (!cam || _peers.Count == 0) return;

            if (_label == null)
                _label = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

            // Sizes scale with screen height against a 720-pixel base, e.g. 1080 pixels gives 1.5
            // and a 20-pixel name font.
            float ui = Screen.height / 720f;
            Color keep = GUI.color;
            foreach (Peer p in _peers.Values)
            {
                if (p.ghost == null) continue;
                Vector3 sp = cam.WorldToScreenPoint(p.ghost.HeadPosition);
                // z is depth in front of the camera; tags behind it or closer than half a unit are
                // skipped.
                if (sp.z <= 0.5f) continue;
                // Full opacity up to 24 units, fading linearly to nothing near 84, e.g. 0.4 at 60
                // units.
                float fade = Mathf.Clamp01(1.4f - sp.z / 60f);
                if (fade <= 0.02f) continue;
                string nm = p.ghost.PlayerName;
                _label.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * ui));
                _label.fontStyle = FontStyle.Bold;
                // Screen points start at the bottom while GUI rects start at the top, hence
                // Screen.height - sp.y; the rect is centred on the head point.
                var r = new Rect(sp.x - 100f * ui, Screen.height - sp.y - 10f * ui, 200f * ui, 20f * ui);
                GUI.color = new Color(0f, 0f, 0f, 0.75f * fade);
                // A black copy one pixel down-right is drawn first as a shadow behind the tinted
                // text.
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), nm, _label);
                GUI.color = new Color(1f, 0.95f, 0.65f, fade);
                GUI.Label(r, nm, _label);
                if (p.last.paused)
                {
                    _label.fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * ui));
                    _label.fontStyle = FontStyle.Italic;
                    var r2 = new Rect(r.x, r.y + 14f * ui, r.width, 16f * ui);
                    GUI.color = new Color(0f, 0f, 0f, 0.6f * fade);
                    GUI.Label(new Rect(r2.x + 1f, r2.y + 1f, r2.width, r2.height), "paused", _label);
                    GUI.color = new Color(0.8f, 0.9f, 1f, 0.9f * fade);
                    GUI.Label(r2, "paused", _label);
                }
            }
            // Restores the tint so later GUI drawing does not inherit the last fade.
            GUI.color = keep;
        }

        /// <summary>
        /// One remote skater: its last decoded state, its ghost (null until built or after a
        /// rebind) and the unscaled time of its last pose line.
        /// </summary>
        private class Peer
        {
            public WorldState last;
            public GhostSkater ghost;
            public float seen;
        }
    }
}
