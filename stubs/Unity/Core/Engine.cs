// The engine's part for the host (no Unity here): UnityEngine.Engine drives what the engine would.
//   Frame(dt)            one frame: advances Time (frameCount, realtimeSinceStartup, time,
//                        deltaTime, unscaledDeltaTime) by dt seconds, runs the element schedules
//                        that are due, calls the private/public Update() of every live, enabled
//                        MonoBehaviour (found by reflection, by name, as the engine does), lays out
//                        every panel and sends GeometryChangedEvent where a layout changed, then
//                        clears the per-frame input flags (wasPressedThisFrame ...).
//   SetScreen(w, h, dpi) the screen size (Screen.width/height/dpi) panels are laid out in.
//   PressKey(key) / ReleaseKey(key), SetMouseButton(down): input state for the next frame (a key
//                        pressed and released before a frame still reads wasPressedThisFrame).
//   SetDevices(keyboard, mouse): whether Keyboard.current / Mouse.current exist.
//   CreatePanel(name, sortingOrder): PanelSettings + its RuntimePanel + a UIDocument on a
//                        GameObject of that name, whose root ("<name>-container") is on the panel.
//   Shutdown()           raises Application.quitting once.
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine;

public static class Engine
{
    private static readonly Dictionary<Type, MethodInfo> UpdateMethods = new();
    private static bool _quit;

    public static void Frame(float dt)
    {
        Time.frameCount++;
        Time.deltaTime = Time.unscaledDeltaTime = dt;
        Time.realtimeSinceStartup += dt;
        Time.time += dt;
        IVisualElementScheduledItem.RunDue();
        foreach (var mb in Object.AllLive<MonoBehaviour>())
        {
            if (mb == null || !mb.isActiveAndEnabled) continue;
            var m = UpdateOf(mb.GetType());
            if (m == null) continue;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"Exception in {mb.GetType().Name}.Update: {e.InnerException}"); }
        }
        LayOut();
        Keyboard.current?.EndFrame();
        Mouse.current?.EndFrame();
    }

    private static MethodInfo UpdateOf(Type t)
    {
        lock (UpdateMethods)
        {
            if (UpdateMethods.TryGetValue(t, out var m)) return m;
            for (var x = t; x != null && x != typeof(MonoBehaviour) && m == null; x = x.BaseType)
                m = x.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return UpdateMethods[t] = m;
        }
    }

    /// Lays out every panel and reports changed geometry.
    public static void LayOut()
    {
        List<BaseRuntimePanel> panels;
        lock (BaseRuntimePanel.All) panels = BaseRuntimePanel.All.ToList();
        foreach (var p in panels) p.visualTree.ReportGeometry();
    }

    public static void SetScreen(int width, int height, float dpi = 96f)
    {
        Screen.width = width; Screen.height = height; Screen.dpi = dpi;
        VisualElement.Invalidate();
    }

    public static void PressKey(Key key) => Keyboard.current?[key].Set(true);
    public static void ReleaseKey(Key key) => Keyboard.current?[key].Set(false);

    public static void SetMouseButton(bool down, int button = 0)
    {
        var m = Mouse.current;
        if (m == null) return;
        (button == 1 ? m.rightButton : button == 2 ? m.middleButton : m.leftButton).Set(down);
    }

    public static void SetMousePosition(Vector2 position) { if (Mouse.current != null) Mouse.current.position = position; }

    public static void SetDevices(bool keyboard, bool mouse)
    {
        Keyboard.current = keyboard ? Keyboard.current ?? new Keyboard() : null;
        Mouse.current = mouse ? Mouse.current ?? new Mouse() : null;
    }

    public static void SetVersions(string gameVersion, string unityVersion)
    {
        Application.version = gameVersion; Application.unityVersion = unityVersion;
    }

    /// A UI document on its own panel: the document's root element sits on the panel's visualTree.
    public static UIDocument CreatePanel(string name, float sortingOrder = 0, PanelSettings settings = null)
    {
        settings ??= new PanelSettings { name = name + "PanelSettings", sortingOrder = sortingOrder };
        var go = new GameObject(name);
        var doc = go.AddComponent<UIDocument>();
        doc.panelSettings = settings;
        return doc;
    }

    /// Raises Application.quitting (once).
    public static void Shutdown()
    {
        if (_quit) return;
        _quit = true;
        Application.quitting?.Invoke();
    }
}
