// Stand-in for the game's SI.Core registries: GameSubsystems (one instance per subsystem type,
// made on first use or registered by the host) and ManualSingleton<T> (an instance the host sets).
namespace SI.Core;

/// Marks a subsystem that GameSubsystems may make on first use.
public interface IGameSubsystem { }

public static class GameSubsystems
{
    private static readonly Dictionary<Type, object> Subsystems = new();

    /// The registered instance of T; a subsystem type with a public parameterless constructor is
    /// made and registered on first use. Null for anything else not registered.
    public static T Get<T>() where T : class
    {
        lock (Subsystems)
        {
            if (Subsystems.TryGetValue(typeof(T), out var s)) return (T)s;
            if (!typeof(IGameSubsystem).IsAssignableFrom(typeof(T)) || typeof(T).IsAbstract
                || typeof(T).GetConstructor(Type.EmptyTypes) == null) return null;
            var made = Activator.CreateInstance<T>();
            Subsystems[typeof(T)] = made;
            return made;
        }
    }

    /// Registers (or, with null, removes) the instance Get<T> returns.
    public static void Register<T>(T instance) where T : class
    {
        lock (Subsystems)
        {
            if (instance == null) Subsystems.Remove(typeof(T));
            else Subsystems[typeof(T)] = instance;
        }
    }
}

/// A type with one instance that its owner sets by hand.
public abstract class ManualSingleton<T> : Il2CppSystem.Object where T : class
{
    public static T Instance { get; set; }

    protected ManualSingleton() { }
    protected ManualSingleton(IntPtr pointer) : base(pointer) { }
}
