// Stand-in for the devices and the screen of a Unity player, written for the skate game: the
// console host reads commands on standard input while frames run in real time, turns them into
// keyboard, mouse, gamepad and phone-sensor input, and prints what a person would see
// (`screen`, `where`, `sounds`).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>
    /// Turns lines of text into input for the frame loop: a background thread queues each line read
    /// from standard input, and before every frame TakeCommands first releases the keys tapped on
    /// the frame before, then carries out queued lines until a `wait` sets the resume time past the
    /// current unscaled time. A tapped key is therefore held down for exactly one frame. Output
    /// goes straight to the console once Run has started, and is otherwise kept for TakeOutput. Run
    /// stops the loop only after input has ended, the queue is empty and the last wait has passed,
    /// then shuts down and exits the process.
    /// </summary>
    public static class ConsoleHost
    {
        static readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        static readonly ConcurrentQueue<string> _output = new ConcurrentQueue<string>();
        static bool _echo;
        static volatile bool _inputEnded;
        static float _resumeAt;
        static readonly System.Collections.Generic.List<ButtonControl> _tapped = new System.Collections.Generic.List<ButtonControl>();

        static CultureInfo Inv => CultureInfo.InvariantCulture;
        static float F(string s) => float.Parse(s, Inv);

        /// <summary>Runs the loop in real time, reading commands from standard input, until Quit or its end.</summary>
        public static void Run()
        {
            Console.Out.Flush();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) Send(line);
                _inputEnded = true;
            }) { IsBackground = true };
            _echo = true;
            reader.Start();
            Engine.Run(() => _inputEnded && _lines.IsEmpty && Time.unscaledTime >= _resumeAt);
            Engine.Shutdown();
            Console.Out.Flush();
            Environment.Exit(0);
        }

        static ConsoleHost() { Engine.BeforeFrame += TakeCommands; }

        /// <summary>Queues a command; it is carried out at the start of a frame, after any `wait` before it.</summary>
        public static void Send(string line) => _lines.Enqueue(line);

        /// <summary>What the commands printed since the last call.</summary>
        public static string TakeOutput()
        {
            var sb = new System.Text.StringBuilder();
            while (_output.TryDequeue(out var s)) sb.Append(s);
            return sb.ToString();
        }

        static void TakeCommands()
        {
            foreach (var key in _tapped) key.Set(0f);
            _tapped.Clear();
            while (Time.unscaledTime >= _resumeAt && _lines.TryDequeue(out var line))
            {
                string output = Execute(line);
                if (output.Length == 0) continue;
                if (_echo) Console.Write(output);
                else _output.Enqueue(output);
            }
        }

        static string Execute(string line)
        {
            var p = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return "";
            var kb = Keyboard.current;
            switch (p[0])
            {
                case "down": kb[p[1]].Set(1f); KeyEvent(p[1]); break;
                case "up": kb[p[1]].Set(0f); break;
                case "tap":
                    kb[p[1]].Set(1f);
                    KeyEvent(p[1]);
                    _tapped.Add(kb[p[1]]);
                    break;
                case "click":
                    Event.QueueMouse(EventType.MouseDown, new Vector2(F(p[1]), F(p[2])));
                    Event.QueueMouse(EventType.MouseUp, new Vector2(F(p[1]), F(p[2])));
                    break;
                case "move": Event.QueueMouse(EventType.MouseMove, new Vector2(F(p[1]), F(p[2]))); break;
                case "drag":
                    Event.QueueMouse(EventType.MouseDown, new Vector2(F(p[1]), F(p[2])));
                    Event.QueueMouse(EventType.MouseDrag, new Vector2(F(p[3]), F(p[4])));
                    Event.QueueMouse(EventType.MouseUp, new Vector2(F(p[3]), F(p[4])));
                    break;
                case "type":
                    foreach (char c in line.Trim().Substring(4).TrimStart()) Event.QueueKey(c, KeyCode.None);
                    break;
                case "pad": Pad(p[1], F(p[2])); break;
                case "sensor": return Sensor(p[1], new Vector3(F(p[2]), F(p[3]), F(p[4])));
                case "wait": _resumeAt = Time.unscaledTime + F(p[1]); break;
                case "screen":
                    return string.Concat(GUI.Texts.Select(t => t + "\n"));
                case "where": return Where(line.Trim().Substring(5).Trim());
                case "sounds": return AudioSource.Report();
                case "quit": Application.Quit(); break;
                default: return "unknown command: " + p[0] + "\n";
            }
            return "";
        }

        static void KeyEvent(string key)
        {
            // Keys that a focused text field reads as well.
            if (key == "backspace") Event.QueueKey('\0', KeyCode.Backspace);
            else if (key == "enter") Event.QueueKey('\0', KeyCode.Return);
            else if (key == "escape") Event.QueueKey('\0', KeyCode.Escape);
        }

        static void Pad(string control, float v)
        {
            var gp = Gamepad.current ??= new Gamepad();
            switch (control)
            {
                case "leftStickX": gp.leftStick.x.Set(v); break;
                case "leftTrigger": gp.leftTrigger.Set(v); break;
                case "rightTrigger": gp.rightTrigger.Set(v); break;
                case "buttonSouth": gp.buttonSouth.Set(v); break;
                case "buttonEast": gp.buttonEast.Set(v); break;
                case "buttonWest": gp.buttonWest.Set(v); break;
                case "buttonNorth": gp.buttonNorth.Set(v); break;
                case "leftShoulder": gp.leftShoulder.Set(v); break;
                case "rightShoulder": gp.rightShoulder.Set(v); break;
                case "rightStickButton": gp.rightStickButton.Set(v); break;
                case "select": gp.selectButton.Set(v); break;
                case "dpadLeft": gp.dpad.left.Set(v); break;
                case "dpadRight": gp.dpad.right.Set(v); break;
            }
        }

        static string Sensor(string which, Vector3 v)
        {
            switch (which)
            {
                case "gravity" when GravitySensor.current != null: GravitySensor.current.gravity.Set(v); break;
                case "accel" when LinearAccelerationSensor.current != null: LinearAccelerationSensor.current.acceleration.Set(v); break;
                case "gyro" when InputSystem.Gyroscope.current != null: InputSystem.Gyroscope.current.angularVelocity.Set(v); break;
                default: return "no " + which + " sensor here\n";
            }
            return "";
        }

        static string Where(string name)
        {
            var go = Engine.Objects.FirstOrDefault(g => g.name == name);
            if (go == null) return "where: no object named " + name + "\n";
            var t = go.transform;
            var p = t.position;
            var e = t.eulerAngles;
            return string.Format(Inv, "{0}: position ({1:F2}, {2:F2}, {3:F2}) rotation ({4:F1}, {5:F1}, {6:F1}) {7}\n",
                name, p.x, p.y, p.z, e.x, e.y, e.z, go.activeInHierarchy ? "active" : "inactive");
        }
    }
}
