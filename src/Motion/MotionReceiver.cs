using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Skate.Online;

namespace Skate.Motion
{
    /// <summary>
    /// Listens for the phone on a UDP port and drives a SkateController from it.
    ///
    /// Put it on the same GameObject as SkateController (it requires and adds one).
    /// </summary>
    [RequireComponent(typeof(SkateController))]
    public class MotionReceiver : MonoBehaviour
    {
        public int port = MotionPacket.DefaultPort;

        [Tooltip("Seconds without a packet before the phone counts as disconnected.")]
        public float timeout = 0.6f;

        [Tooltip("Kept for old scenes; the status light and the QR code are drawn by the HUD now.")]
        public bool showStatus = true;

        public MotionGestureMapper Mapper { get; } = new MotionGestureMapper();

        /// <summary>Addresses the game is listening on, for the HUD connect panel.</summary>
        public string ListenAddresses { get; private set; } = "";

        /// <summary>Samples from other players, fed through the same
        /// MotionGestureMapper as the local phone.</summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<MotionSample> Remote
            = new System.Collections.Concurrent.ConcurrentQueue<MotionSample>();

        /// <summary>What the phone should be drawing ("play", "paused", "finished") and
        /// the name the player has chosen.</summary>
        public volatile string GameState = "play";
        public volatile string ShownName = "";

        /// <summary>Actions the phone asked for, queued for the main thread because
        /// SceneManager and ScoreSystem must only be touched from Update.</summary>
        public volatile bool RecalibrateRequested;
        public volatile bool PlayAgainRequested;
        public volatile bool PauseToggleRequested;
        public volatile string PendingName;

        /// <summary>Where the phone page can be reached, or empty before it has been
        /// started.</summary>
        public string WebUrl = "";

        /// <summary>
        /// This uses unscaled time, so the timeout runs whatever Time.timeScale is.
        /// </summary>
        public bool Connected => Time.unscaledTime - _lastPacketTime < timeout;
        public float SecondsSincePacket => Time.unscaledTime - _lastPacketTime;
        /// <summary>Set once a phone has connected.</summary>
        public static bool EverConnected { get; private set; }
        public int PacketsReceived { get; private set; }

        UdpClient _udp;
        SkateController _ctrl;
        /// <summary>
        /// Starting far in the past keeps Connected false until the first packet.
        /// </summary>
        float _lastPacketTime = -100f;
        float _lastSampleTime;
        bool _wasConnected;
        string _error = "";
        readonly System.Collections.Generic.List<MotionSample> _batch
            = new System.Collections.Generic.List<MotionSample>();

        void OnEnable()
        {
            _ctrl = GetComponent<SkateController>();
            // The mapper is added here and removed in OnDisable, so a disabled component feeds no
            // input.
            _ctrl.AddInputSource(Mapper);
            Open();
        }

        void OnDisable()
        {
            if (_ctrl != null) _ctrl.RemoveInputSource(Mapper);
            Close();
        }

        void Open()
        {
            try
            {
                // This binds every interface. On failure (such as the port being in use), _udp
                // stays null: Update skips the socket but still takes Remote samples.
                _udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                // Non-blocking, so Receive never stalls the frame. A would-block shows up as the
                // SocketException that ends the drain.
                _udp.Client.Blocking = false;
                ListenAddresses = BuildAddressList();
                _error = "";
            }
            catch (Exception e)
            {
                _udp = null;
                _error = e.Message;
                Debug.LogWarning($"[Motion] Could not listen on UDP {port}: {e.Message}");
            }
        }

        void Close()
        {
            if (_udp != null) { _udp.Close(); _udp = null; }
        }

        void Update()
        {
            // This runs before the batch is fed, so this frame's samples already count as
            // calibration samples.
            if (RecalibrateRequested)
            {
                RecalibrateRequested = false;
                Mapper.Recalibrate();
            }
            ServePhoneRequests();

            // Drain everything that arrived since the last frame and spread the
            // elapsed time over the batch.
            _batch.Clear();
            while (_udp != null && _udp.Available > 0)
            {
                IPEndPoint from = null;
                byte[] data;
                try { data = _udp.Receive(ref from); }
                catch (SocketException) { break; }

                if (MotionPacket.TryDecode(data, data.Length, out MotionSample s)) _batch.Add(s);
            }

            // Samples from other players join the same batch and share its timing.
            while (Remote.TryDequeue(out MotionSample s)) _batch.Add(s);

            if (_batch.Count > 0)
            {
                float now = Time.unscaledTime;
                // dt is the time since the last batch, spread over its samples. With 3 samples 50
                // ms after the last batch, each gets about 16.7 ms. The first batch assumes 16 ms
                // per sample. Both clamps stop a long gap from becoming one huge step.
                float span = _lastSampleTime > 0f
                    ? Mathf.Clamp(now - _lastSampleTime, 0.002f, 0.25f)
                    : 0.016f * _batch.Count;
                float dt = Mathf.Clamp(span / _batch.Count, 0.002f, 0.05f);
                _lastSampleTime = now;
                // Only decodable samples, local or remote, keep Connected true.
                _lastPacketTime = now;

                PacketsReceived += _batch.Count;
                for (int i = 0; i < _batch.Count; i++)
                    Mapper.Feed(_batch[i], dt);
            }

            bool connected = Connected;
            if (connected) EverConnected = true;
            // Auto grind is on only while a calibrated phone is connected.
            _ctrl.autoGrind = connected && Mapper.Calibrated;

            // Neutral is measured against the phone's pose when it connects, so
            // picking the phone up afterwards would leave a permanent offset.
            if (_wasConnected && !connected)
                Mapper.Recalibrate();

            _wasConnected = connected;
        }

        /// <summary>Runs the main-thread jobs the phone asked for.</summary>
        void ServePhoneRequests()
        {
            var scores = ScoreSystem.Instance;
            // This is refreshed every frame for the phone to read. Finished takes priority over
            // Paused.
            GameState = scores == null ? "play" : (scores.Finished ? "finished" : (scores.Paused ? "paused" : "play"));

            var world = OnlineWorld.Instance;
            if (world != null)
            {
                if (PendingName != null)
                {
                    // The volatile field is read once, so SetName gets the same value that was
                    // cleared.
                    string name = PendingName;
                    PendingName = null;
                    world.SetName(name);
                }
                ShownName = world.PlayerName;
            }

            if (PauseToggleRequested)
            {
                PauseToggleRequested = false;
                // Pause toggles are ignored once finished, and play-again works only when
                // finished.
                if (scores != null && !scores.Finished) scores.SetPaused(!scores.Paused);
            }
            if (PlayAgainRequested)
            {
                PlayAgainRequested = false;
                if (scores != null && scores.Finished)
                    UnityEngine.SceneManagement.SceneManager.LoadScene(
                        UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
            }
        }

        /// <summary>All local IPv4 addresses, so the player knows what to type on the phone.</summary>
        static string BuildAddressList()
        {
            var sb = new StringBuilder();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 is listed, which matches the sender's 15-character address
                        // box.
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (sb.Length > 0) sb.Append("  ");
                        sb.Append(ua.Address);
                    }
                }
            }
            catch (Exception) { /* offline / sandbox: nothing to show */ }
            return sb.ToString();
        }

    }
}
