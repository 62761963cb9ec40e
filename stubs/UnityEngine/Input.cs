// Stand-in for the Unity engine's input system, not the engine: actions and devices whose values the
// host sets between frames. A keyboard and a mouse are attached; no gamepad or touchscreen is.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.action = action;
            reference.name = action.name;
            return reference;
        }
    }

    public class InputAction
    {
        private Vector2 current;
        private int pressedFrame = -1;

        public InputAction(string name) { this.name = name; }
        public string name { get; }
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public bool WasPressedThisFrame() => pressedFrame == Time.frameCount;
        public TValue ReadValue<TValue>() where TValue : struct =>
            (TValue)(typeof(TValue) == typeof(Vector2) ? (object)current : current.x);

        /// <summary>Fed by the host: the value held from the next frame on; leaving zero is a press in that frame.</summary>
        public void SetValue(float x, float y)
        {
            if (current == Vector2.zero && (x != 0f || y != 0f)) pressedFrame = Time.frameCount + 1;
            current = new Vector2(x, y);
        }
    }

    internal static class InputDevices
    {
        internal static void Reset()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
        }
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; } = new Keyboard();
        public Controls.KeyControl enterKey { get; } = new Controls.KeyControl();
        public Controls.KeyControl spaceKey { get; } = new Controls.KeyControl();
        public Controls.KeyControl escapeKey { get; } = new Controls.KeyControl();
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
        public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
    }

    /// <summary>Never attached: current stays null.</summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current => null;
        public Controls.ButtonControl buttonNorth, buttonSouth, buttonEast, buttonWest, leftShoulder, rightShoulder, startButton, rightStickButton;
        public Controls.AxisControl rightTrigger;
        public Controls.Vector2Control leftStick, rightStick;
    }

    /// <summary>Never attached: current stays null.</summary>
    public class Touchscreen : InputDevice
    {
        public static Touchscreen current => null;
        public IReadOnlyList<Controls.TouchControl> touches;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int pressedFrame = -1, releasedFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;

        /// <summary>Fed by the host between frames: the press or release shows in the next frame.</summary>
        public void Press() { isPressed = true; pressedFrame = Time.frameCount + 1; }
        public void Release() { isPressed = false; releasedFrame = Time.frameCount + 1; }
    }

    public class KeyControl : ButtonControl { }

    public class AxisControl
    {
        public float ReadValue() => 0f;
    }

    public class Vector2Control
    {
        private Vector2 value;
        public Vector2 ReadValue() => value;
        /// <summary>Fed by the host between frames.</summary>
        public void SetValue(Vector2 v) => value = v;
    }

    public class TouchControl
    {
        public ButtonControl press;
        public Vector2Control position;
    }
}
