// Stand-in for Il2CppInterop.Runtime.Injection.ClassInjector: registering a managed class with the
// game's runtime only records it here.
namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    private static readonly HashSet<Type> Registered = new();

    public static void RegisterTypeInIl2Cpp<T>() where T : class
    {
        lock (Registered) Registered.Add(typeof(T));
    }

    public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class
    {
        lock (Registered) return Registered.Contains(typeof(T));
    }
}
