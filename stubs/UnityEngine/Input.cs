// Stand-in for Unity's Input System, written for the skate game: the keyboard, the gamepad and
// the phone's gravity, linear-acceleration and gyro sensors as devices whose controls the
// console host sets (press, release, tap, values), with Unity's per-frame press edges.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl
    {
        public string name { get; internal set; }
    }

    /// <summary>A key or button: held state, the frame it went down and up, and an analog value.</summary>
    public class ButtonControl : InputControl
    {
        float _value;
        int _downFrame = -1;
        public bool isPressed => _value >= 0.5f;
        public bool wasPressedThisFrame => _downFrame == Time.frameCount;
        public float ReadValue() => _value;

        /// <summary>Sets the control's value (0 or 1 for a key); crossing 0.5 makes this frame's edge.</summary>
        public void Set(float value)
        {
            bool was = isPressed;
            _value = value;
            if (!was && isPressed) _downFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl { }

    public class AxisControl : InputControl
    {
        float _value;
        public float ReadValue() => _value;
        public void Set(float value) => _value = value;
    }

    public class StickControl : InputControl
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();
        public Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
    }

    public class DpadControl : InputControl
    {
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
    }

    public class Vector3Control : InputControl
    {
        Vector3 _value;
        public Vector3 ReadValue() => _value;
        public void Set(Vector3 v) => _value = v;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Unity's low-level input namespace; the game names it but calls nothing in it.</summary>
    public static class LowLevelNamespace { }
}

namespace UnityEngine.InputSystem.Layouts
{
    /// <summary>Unity's input layouts namespace; the game names it but calls nothing in it.</summary>
    public static class LayoutsNamespace { }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class InputDevice
    {
        public bool enabled { get; internal set; }
    }

    public static class InputSystem
    {
        public static void EnableDevice(InputDevice device) { device.enabled = true; }
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>();
        public static Keyboard current { get; set; } = new Keyboard();

        /// <summary>A key by the console's name for it (w, space, leftShift, enter, left, ...).</summary>
        public KeyControl this[string key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var k)) _keys[key] = k = new KeyControl { name = key };
                return k;
            }
        }

        public KeyControl wKey => this["w"];
        public KeyControl aKey => this["a"];
        public KeyControl sKey => this["s"];
        public KeyControl dKey => this["d"];
        public KeyControl qKey => this["q"];
        public KeyControl uKey => this["u"];
        public KeyControl jKey => this["j"];
        public KeyControl kKey => this["k"];
        public KeyControl lKey => this["l"];
        public KeyControl rKey => this["r"];
        public KeyControl spaceKey => this["space"];
        public KeyControl enterKey => this["enter"];
        public KeyControl escapeKey => this["escape"];
        public KeyControl leftShiftKey => this["leftShift"];
        public KeyControl rightShiftKey => this["rightShift"];
        public KeyControl leftArrowKey => this["left"];
        public KeyControl rightArrowKey => this["right"];
        public KeyControl upArrowKey => this["up"];
        public KeyControl downArrowKey => this["down"];
    }

    public class Gamepad : InputDevice
    {
        /// <summary>Null until a gamepad is plugged in (the console's first `pad` command).</summary>
        public static Gamepad current { get; set; }

        public StickControl leftStick { get; } = new StickControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
    }

    public class Sensor : InputDevice { }

    public class GravitySensor : Sensor
    {
        /// <summary>Present only where a phone's sensors are (the phone app).</summary>
        public static GravitySensor current { get; set; }
        public Vector3Control gravity { get; } = new Vector3Control();
    }

    public class LinearAccelerationSensor : Sensor
    {
        public static LinearAccelerationSensor current { get; set; }
        public Vector3Control acceleration { get; } = new Vector3Control();
    }

    public class Gyroscope : Sensor
    {
        public static Gyroscope current { get; set; }
        public Vector3Control angularVelocity { get; } = new Vector3Control();
    }
}
