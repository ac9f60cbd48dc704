namespace Skate
{
    /// <summary>One frame of control intent. Physics never reads devices directly.</summary>
    public struct SkateInput
    {
        public float throttle;   // W / Up
        public float brake;      // S / Down
        public float steer;      // A,D / Left,Right   (-1..1)
        /// <summary>
        /// Pressed flags are one-frame edges; held flags and axes describe the current state.
        /// </summary>
        public bool jumpPressed; // rising edge
        public bool jumpHeld;
        public bool grindHeld;
        public bool manualHeld;
        public bool grabHeld;    // B: held through the flight to grab the board
        public bool kickflipPressed;
        public bool heelflipPressed;
        public bool shoveitPressed; // X: shove the board under the feet, keep the toeside pointed forward
        public float shoveitDir;    // value of the chord used as the strength of the flick
        public bool resetPressed;

        public void ClearPressed()
        {
            // Only the edge flags are reset; the held flags, the axes and shoveitDir keep their
            // values.
            jumpPressed = kickflipPressed = heelflipPressed = shoveitPressed = resetPressed = false;
        }
    }
}
