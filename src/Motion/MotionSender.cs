using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Skate.Motion
{
    /// <summary>
    /// The phone-side half of the controller. Attach to a GameObject in the phone
    /// scene; it reads the device sensors and streams them to the game over UDP,
    /// and shows a box to type the game's IP address.
    ///
    /// Nothing here guesses anything about the phone's coordinate system beyond
    /// what the platform already provides: gravity is the platform's own gravity
    /// vector, and gyroscope/linear acceleration are in the phone's own frame.
    /// The receiver does all the interpretation relative to a neutral pose.
    /// </summary>
    public class MotionSender : MonoBehaviour
    {
        public int port = MotionPacket.DefaultPort;

        [Range(15, 120)]
        public int sendRate = 60;

        const string IpKey = "skate.phone.hostip";

        UdpClient _udp;
        IPEndPoint _target;
        float _nextSend;
        int _seq;
        bool _gravityIsMs2;

        string _ip = "";
        string _status = "";

        GravitySensor _gravity;
        LinearAccelerationSensor _linear;
        UnityEngine.InputSystem.Gyroscope _gyro;

        void Start()
        {
            // A sleeping screen would stop Update and with it the stream.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Application.targetFrameRate = 120;
            _ip = PlayerPrefs.GetString(IpKey, "");

            _gravity = EnableSensor(GravitySensor.current);
            _linear = EnableSensor(LinearAccelerationSensor.current);
            _gyro = EnableSensor(UnityEngine.InputSystem.Gyroscope.current);

            _udp = new UdpClient();
            Retarget();
        }

        static T EnableSensor<T>(T device) where T : InputDevice
        {
            if (device != null) InputSystem.EnableDevice(device);
            return device;
        }

        void OnDestroy()
        {
            if (_udp != null) _udp.Close();
        }

        void Retarget()
        {
            // Trim stops stray spaces from making a valid address fail.
            if (IPAddress.TryParse(_ip.Trim(), out IPAddress a))
            {
                _target = new IPEndPoint(a, port);
                PlayerPrefs.SetString(IpKey, _ip.Trim());
                PlayerPrefs.Save();
                _status = "";
            }
            else
            {
                _target = null;
                _status = _ip.Length == 0 ? "Type the computer's IP address" : "Not a valid IP address";
            }
        }

        void Update()
        {
            if (_gravity == null || _gyro == null)
            {
                _status = "This device has no motion sensors";
                return;
            }

            if (_target == null) return;
            if (Time.unscaledTime < _nextSend) return;
            // The next send is timed from now, not from the previous slot, so a late frame never
            // causes a burst. At most one packet goes per frame, so at 60 the gap is at least 16.7
            // ms.
            _nextSend = Time.unscaledTime + 1f / sendRate;

            Vector3 gravity = _gravity.gravity.ReadValue();
            // Without this sensor, zeros are sent, and then no pop can fire.
            Vector3 linear = _linear != null ? _linear.acceleration.ReadValue() : Vector3.zero;
            Vector3 gyro = _gyro.angularVelocity.ReadValue();

            // Gravity may arrive in m/s^2 or in g. Pick which one we are getting
            // from the data rather than from the platform, so either works; a
            // phone at rest has |gravity| of ~9.8 or ~1.
            if (gravity.magnitude > 3f) _gravityIsMs2 = true;
            if (_gravityIsMs2)
            {
                gravity /= 9.80665f;
                // Linear acceleration uses the same scale because the receiver's popG is in g.
                linear /= 9.80665f;
            }

            var s = new MotionSample
            {
                sequence = _seq++,
                gx = gravity.x, gy = gravity.y, gz = gravity.z,
                rx = gyro.x, ry = gyro.y, rz = gyro.z,
                ax = linear.x, ay = linear.y, az = linear.z,
            };

            byte[] packet = MotionPacket.Encode(s);
            try
            {
                _udp.Send(packet, packet.Length, _target);
                // The count shown is the next sequence number, which equals the packets built so
                // far.
                _status = $"Sending to {_target.Address}:{port}  #{_seq}";
            }
            catch (System.Exception e)
            {
                // UDP has no connection handshake, so this only fails on gross errors.
                _status = $"Send failed: {e.Message}";
            }
        }

        void OnGUI()
        {
            // Lay out as if the screen were 900 px tall; the matrix scales it up.
            float k = Mathf.Max(Screen.width, Screen.height) / 900f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));
            float w = Screen.width / k;

            var style = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            var field = new GUIStyle(GUI.skin.textField) { fontSize = 30, alignment = TextAnchor.MiddleCenter };
            var big = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

            GUI.Label(new Rect(0, 60, w, 50), "Skate controller", big);
            GUI.Label(new Rect(20, 120, w - 40, 60),
                "Hold the phone like a skateboard deck, screen up, top of the phone is the nose.", style);

            string before = _ip;
            // 15 characters fit the longest dotted IPv4 address.
            _ip = GUI.TextField(new Rect(w * 0.5f - 200, 200, 400, 56), _ip, 15, field);
            // Retarget runs on every edit. The address is saved only once it parses.
            if (_ip != before) Retarget();

            GUI.Label(new Rect(20, 280, w - 40, 80), _status, style);
        }
    }
}
