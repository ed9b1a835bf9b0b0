// Stand-in for UnityEngine.InputSystem: the current keyboard and mouse (their key and button
// states set by the host through Engine and cleared each frame), and the input actions the game
// registers (InputSystem.Register), listed by ListEnabledActions.
namespace UnityEngine.InputSystem
{
    public class ButtonControl : Il2CppSystem.Object
    {
        internal ButtonControl(string name) { this.name = name; }
        public string name { get; }
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
        public bool wasReleasedThisFrame { get; internal set; }

        internal void Set(bool down)
        {
            if (down && !isPressed) wasPressedThisFrame = true;
            if (!down && isPressed) wasReleasedThisFrame = true;
            isPressed = down;
        }

        internal void EndFrame() { wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        /// <summary>
        /// The control name is the whole enum name lowercased, so LeftShift gives "leftshift" and
        /// NumpadEnter gives "numpadenter", whereas the Input System names these key controls in
        /// camel case, such as "leftShift".
        /// </summary>
        internal KeyControl(Key key) : base(key.ToString().ToLowerInvariant()) { keyCode = key; }
        public Key keyCode { get; }
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputDevice : Il2CppSystem.Object
    {
        public string name { get; protected set; }
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> _keys = new();

        internal Keyboard() { name = "Keyboard"; foreach (Key k in Enum.GetValues<Key>()) if (k != Key.None) _keys[k] = new KeyControl(k); }

        /// The keyboard, or null when the host took it away (Engine.SetDevices).
        public static Keyboard current { get; internal set; } = new();

        public KeyControl this[Key key] => _keys[key];
        public KeyControl f8Key => _keys[Key.F8];

        internal void EndFrame() { foreach (var k in _keys.Values) k.EndFrame(); }
    }

    public class Mouse : InputDevice
    {
        internal Mouse() { name = "Mouse"; }

        /// The mouse, or null when the host took it away (Engine.SetDevices).
        public static Mouse current { get; internal set; } = new();

        public ButtonControl leftButton { get; } = new("leftButton");
        public ButtonControl rightButton { get; } = new("rightButton");
        public ButtonControl middleButton { get; } = new("middleButton");
        public Vector2 position { get; internal set; }

        internal void EndFrame() { leftButton.EndFrame(); rightButton.EndFrame(); middleButton.EndFrame(); }
    }

    public struct InputBinding
    {
        public InputBinding(string path) { this.path = path; overridePath = null; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public class InputActionMap : Il2CppSystem.Object
    {
        public InputActionMap(string name) { this.name = name; }
        public string name { get; }
        internal readonly List<InputAction> Actions = new();

        public InputAction AddAction(string name, params string[] bindings)
        {
            var a = new InputAction(name, bindings) { actionMap = this };
            Actions.Add(a);
            return a;
        }

        public void Enable() { foreach (var a in Actions) a.Enable(); }
    }

    public class InputAction : Il2CppSystem.Object
    {
        private readonly List<InputBinding> _bindings;

        public InputAction(string name, params string[] bindings)
        {
            this.name = name;
            _bindings = bindings.Select(b => new InputBinding(b)).ToList();
            InputSystem.All.Add(this);
        }

        public string name { get; }
        public Guid id { get; } = Guid.NewGuid();
        public bool enabled { get; private set; }
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public override string ToString() => actionMap == null ? name : actionMap.name + "/" + name;
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> All = new();

        /// Adds every enabled action to the list (after clearing it); returns how many.
        public static int ListEnabledActions(Il2CppSystem.Collections.Generic.List<InputAction> actions)
        {
            actions.Clear();
            foreach (var a in All) if (a.enabled) actions.Add(a);
            return actions.Count;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Only imported by the plugin; nothing of it is used.
    internal static class Namespace { }
}
