// Stands in for the game's input set-up: its InputManager (SI.Input, the one instance the game
// keeps) and its input actions, the keyboard shortcuts and the pointer ones, enabled as the game
// enables them once a save is loaded.
using SI.Input;
using UnityEngine.InputSystem;

namespace StandIn.Screens;

public static class GameInput
{
    public static InputManager Manager { get; private set; }
    public static InputActionMap Shortcuts { get; private set; }
    public static InputActionMap Pointer { get; private set; }

    public static void SetUp()
    {
        if (Manager != null) return;
        Manager = new InputManager();
        InputManager.Instance = Manager;
        Shortcuts = new InputActionMap("Shortcuts");
        Shortcuts.AddAction("Continue", "<Keyboard>/space");
        Shortcuts.AddAction("Back", "<Keyboard>/escape", "<Gamepad>/buttonEast");
        Shortcuts.AddAction("Search", "<Keyboard>/f");
        Shortcuts.AddAction("NextTab", "<Keyboard>/tab");
        Shortcuts.AddAction("Navigate", "<Keyboard>/upArrow", "<Keyboard>/downArrow", "<Keyboard>/leftArrow", "<Keyboard>/rightArrow", "<Gamepad>/dpad");
        Shortcuts.AddAction("Inbox", "<Keyboard>/i");
        Pointer = new InputActionMap("UI");
        Pointer.AddAction("Point", "<Mouse>/position");
        Pointer.AddAction("Click", "<Mouse>/leftButton");
        Pointer.AddAction("RightClick", "<Mouse>/rightButton");
        Pointer.AddAction("ScrollWheel", "<Mouse>/scroll");
        Shortcuts.Enable();
        Pointer.Enable();
    }
}
