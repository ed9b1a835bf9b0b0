using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

// The three answers the last poll of the service gives: alive (polled recently), busy (not polled
// recently but working on a request, within a longer grace period), or gone.
internal static class ServiceLink
{
    public const float AliveSeconds = 45f;
    public const float BusySeconds = 300f;

    public static State Of(float now, float polledAt, bool tookWork)
    {
        // A negative poll time means the service was never polled.
        if (polledAt < 0f)
            return State.Gone;
        float age = now - polledAt;
        if (age < AliveSeconds)
            return State.Alive;
        // Busy needs both taken work and a last poll between 45 and 300 seconds old.
        if (tookWork && age < BusySeconds)
            return State.Busy;
        return State.Gone;
    }

    public enum State { Gone, Busy, Alive }
}
