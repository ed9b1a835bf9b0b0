// Stand-in for UnityEngine.Time, Screen, Application and ScreenCapture: values the host's frame
// loop (Engine) advances and sets; a screenshot is a blank PNG of the screen's size.
namespace UnityEngine;

public static class Time
{
    public static int frameCount { get; internal set; }
    /// Seconds since start: the sum of the frame steps the host ran (Engine.Frame).
    public static float realtimeSinceStartup { get; internal set; }
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
}

public static class Screen
{
    public static int width { get; internal set; } = 1920;
    public static int height { get; internal set; } = 1080;
    public static float dpi { get; internal set; } = 96f;
    public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
}

public static class Application
{
    public static string version { get; internal set; } = "1.0.0";
    public static string unityVersion { get; internal set; } = "2022.3.0f1";
    public static bool runInBackground { get; set; }
    /// Called once by Engine.Shutdown.
    public static Il2CppSystem.Action quitting { get; set; }
}

public static class ScreenCapture
{
    /// Writes a blank (black, opaque) PNG of the screen's size to the path.
    public static void CaptureScreenshot(string filename)
    {
        var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
        var px = tex.RawPixels;
        for (int i = 3; i < px.Length; i += 4) px[i] = 255;
        string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllBytes(filename, Png.Encode(tex.width, tex.height, px));
        Object.Destroy(tex);
    }

    public static void CaptureScreenshot(string filename, int superSize) => CaptureScreenshot(filename);
}
