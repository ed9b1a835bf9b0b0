namespace FmLlm;

// The third-party probe's one in-flight test. The service polls with Take
// (which hands the request over exactly once) and answers with Deliver:
//
//     Begin   → a fresh id; any older test is replaced, so a late answer
//               can't land on a newer test
//     Take    → the service consumes the request (one-shot, Taken)
//     Deliver → only the current test's answer is kept
//
// Check reports a test as timed out after the test timeout.
internal static class CustomProbe
{
    /// <summary>
    /// Ids start at 1, so a real test never gets 0, which means nothing is in flight.
    /// </summary>
    static long _next = 1;
    public static long Id;           // 0 = nothing in flight
    public static bool Taken;        // the service already consumed the request
    public static float StartedAt;   // clock at Begin
    public static float LastServicePoll = -1000f;   // clock of the last Take

    public sealed class ProbeOutcome
    {
        public long Id;
        public CustomApi.ProbeResult Result;
    }
    public static ProbeOutcome? Last;

    // fresh test: returns its id
    public static long Begin(float now)
    {
        long id = _next++;
        Id = id;
        Taken = false;
        StartedAt = now;
        // The previous outcome is cleared so it can't show as this test's result.
        Last = null;
        return id;
    }

    public static void Cancel()
    {
        // A later Deliver for the cancelled id no longer matches and is dropped. Last is kept.
        Id = 0;
        Taken = false;
    }

    // the service's poll: hands the request over exactly once
    public static long Take(float now)
    {
        // The poll time is recorded even when there is nothing to hand over.
        LastServicePoll = now;
        if (Id == 0 || Taken)
        {
            return 0;
        }
        Taken = true;
        return Id;
    }

    // the service's reply: only the current test's answer is kept
    public static bool Deliver(long id, CustomApi.ProbeResult r)
    {
        if (id == 0 || id != Id)
        {
            return false;
        }
        Last = new ProbeOutcome { Id = id, Result = r };
        // Clearing Id makes Check return None once a test is delivered.
        Id = 0;
        Taken = false;
        return true;
    }

    // main thread's check while a test is pending
    public static Wait Check(float now)
    {
        if (Id == 0)
        {
            return Wait.None;
        }
        // The timeout must be strictly exceeded. Id stays set, so a late Deliver for this test is
        // still accepted.
        if (now - StartedAt > CustomApi.TestTimeoutSeconds)
        {
            return Wait.TimedOut;
        }
        return Wait.Waiting;
    }

    // true once the service has polled at least once
    public static bool ServiceKnowsTest => LastServicePoll > -500f;

    public static void Reset()
    {
        _next = 1;
        Id = 0;
        Taken = false;
        StartedAt = 0;
        // -1000 sits below the -500 threshold of ServiceKnowsTest, so that reads false until the
        // next Take.
        LastServicePoll = -1000f;
        Last = null;
    }

    public enum Wait { None, Waiting, TimedOut }
}
