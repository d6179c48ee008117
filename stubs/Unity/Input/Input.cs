// Stand-in for the Unity Input System: keyboard keys and actions the host program can press for one frame, since the engine cannot run here.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        [NonSerialized] private int pressedFrame = -1;

        // Stand-in only: the control is down during the next EngineLoop.Step.
        public void Press() => pressedFrame = Time.frameCount + 1;

        public bool isPressed => pressedFrame == Time.frameCount;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public class KeyControl : ButtonControl
    {
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl spaceKey { get; } = new KeyControl();

        internal ButtonControl Control(string path) => path == "<Keyboard>/space" ? spaceKey : null;
    }

    public class InputAction
    {
        private readonly ButtonControl own = new ButtonControl();
        private readonly List<ButtonControl> bound = new List<ButtonControl>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            var c = binding != null ? Keyboard.current.Control(binding) : null;
            if (c != null) bound.Add(c);
        }

        public string name { get; }

        // Stand-in only: the action fires during the next EngineLoop.Step.
        public void Press() => own.Press();

        public bool WasPressedThisFrame() => own.wasPressedThisFrame || bound.Exists(c => c.wasPressedThisFrame);
        public bool IsPressed() => own.isPressed || bound.Exists(c => c.isPressed);
    }

    // The game's action asset: Jump is bound to the space key.
    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputAction> actions = new List<InputAction> { new InputAction("Jump", "<Keyboard>/space") };

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var a = actions.Find(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return a;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions;
    }
}
