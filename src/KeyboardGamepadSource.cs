using UnityEngine;
using Skate;
using UnityEngine.InputSystem;

/// <summary>Keyboard + gamepad → one SkateInput. Held buttons set the *Held flags,
/// presses this frame set the *Pressed flags; steering from both devices is summed
/// and clamped.</summary>
public sealed class KeyboardGamepadSource : ISkateInputSource
{
    /// <summary>
    /// Values in input are only ever raised here and no flag is cleared, so whatever the caller
    /// passes in carries through.
    /// </summary>
    public void Read(ref SkateInput input)
    {
        var kb = Keyboard.current;
        if (kb != null)
        {
            // Keyboard throttle and brake are all-or-nothing 1. The gamepad triggers are merged in
            // with Max, so the stronger of the two wins.
            if (kb.wKey.isPressed || kb.upArrowKey.isPressed) input.throttle = 1f;
            if (kb.sKey.isPressed || kb.downArrowKey.isPressed) input.brake = 1f;
            if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) input.steer -= 1f;
            if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) input.steer += 1f;
            if (kb.spaceKey.wasPressedThisFrame) input.jumpPressed = true;
            if (kb.spaceKey.isPressed) input.jumpHeld = true;
            if (kb.leftShiftKey.isPressed) input.grindHeld = true;
            if (kb.qKey.isPressed) input.manualHeld = true;
            // Grab lives on its own key.
            if (kb.uKey.isPressed) input.grabHeld = true;
            if (kb.jKey.wasPressedThisFrame) input.kickflipPressed = true;
            if (kb.kKey.wasPressedThisFrame) input.heelflipPressed = true;
            // Shove-it.
            if (kb.lKey.wasPressedThisFrame)
            {
                input.shoveitPressed = true;
                // shoveitDir is always 1 from both devices.
                input.shoveitDir = 1f;
            }
            if (kb.rKey.wasPressedThisFrame) input.resetPressed = true;
        }

        // Gamepad: Cross jump, Square kickflip, Triangle heelflip,
        // Circle shove-it, R1 grind, L1 manual, R3 grab, select reset.
        var gp = Gamepad.current;
        if (gp != null)
        {
            input.throttle = Mathf.Max(input.throttle, gp.rightTrigger.ReadValue());
            input.brake = Mathf.Max(input.brake, gp.leftTrigger.ReadValue());
            // The left key plus a full-right stick sums to 0. The right key plus a stick at 0.5
            // gives 1.5, which is clamped to 1.
            float stickX = gp.leftStick.x.ReadValue();
            // Stick values within ±0.12 count as rest, so a little stick drift doesn't steer.
            if (Mathf.Abs(stickX) > 0.12f) input.steer += stickX; // magnitude-aware; clamped below
            if (gp.buttonSouth.wasPressedThisFrame) input.jumpPressed = true;
            if (gp.buttonSouth.isPressed) input.jumpHeld = true;
            if (gp.rightShoulder.isPressed) input.grindHeld = true;
            if (gp.leftShoulder.isPressed) input.manualHeld = true;
            // R3 click grabs.
            if (gp.rightStickButton.isPressed) input.grabHeld = true;
            if (gp.buttonWest.wasPressedThisFrame) input.kickflipPressed = true;
            if (gp.buttonNorth.wasPressedThisFrame) input.heelflipPressed = true;
            if (gp.buttonEast.wasPressedThisFrame) { input.shoveitPressed = true; input.shoveitDir = 1f; }
            if (gp.selectButton.wasPressedThisFrame) input.resetPressed = true;
        }

        // Clamp, don't normalise: full stick = ±1, and two opposed inputs still
        // cancel to zero so the keyboard and stick can coexist.
        input.steer = Mathf.Clamp(input.steer, -1f, 1f);
    }
}
