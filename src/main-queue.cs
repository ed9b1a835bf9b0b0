using System;
using System.Collections.Concurrent;
using System.Threading;

namespace FmLlm;

/// <summary>One piece of work for the main thread, and whether it was started or given up on.</summary>
internal sealed class Job
{
    internal const int Queued = 0;
    internal const int Running = 1;
    internal const int Abandoned = 2;

    int _state;
    public Func<string> Work;
    public string Result;
    public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);

    public int State => Volatile.Read(ref _state);
    /// <summary>
    /// Both moves start only from Queued, so exactly one of TryStart and TryAbandon can succeed for
    /// a job.
    /// </summary>
    public bool TryStart() => Interlocked.CompareExchange(ref _state, Running, Queued) == Queued;
    public bool TryAbandon() => Interlocked.CompareExchange(ref _state, Abandoned, Queued) == Queued;
}

/// <summary>Work handed to the main thread from elsewhere, and waited on with a time limit.</summary>
internal sealed class MainQueue
{
    readonly ConcurrentQueue<Job> _jobs = new ConcurrentQueue<Job>();
    volatile bool _ready = true;

    public int Count => _jobs.Count;
    public bool Ready { get => _ready; set => _ready = value; }

    public bool Enqueue(Job job)
    {
        if (!_ready) return false;
        _jobs.Enqueue(job);
        return true;
    }

    /// <summary>Runs the work on the main thread and returns its result; a job not started in time is
    /// given up on, a job already running is waited for.</summary>
    public string Call(Func<string> work, int timeoutMs, Func<string> timedOut, Func<string> notRunning = null)
    {
        if (!_ready) return (notRunning ?? timedOut)();
        var job = new Job { Work = work };
        _jobs.Enqueue(job);
        if (job.Done.Wait(timeoutMs)) return job.Result;
        // Abandoning won, so RunAll will count this job as skipped and never run it; dropping Work
        // releases what the closure holds.
        if (job.TryAbandon()) { job.Work = null; return timedOut(); }
        // The main thread had already started the job, so it is waited for without a limit.
        job.Done.Wait();
        return job.Result;
    }

    /// <summary>Runs every queued job; returns how many had been given up on.</summary>
    public int RunAll(Func<Func<string>, string> run)
    {
        int skipped = 0;
        while (_jobs.TryDequeue(out var job))
        {
            if (!job.TryStart()) { skipped++; continue; }
            // If run throws, Done is still set, so the caller stops waiting and gets a null
            // Result.
            try { job.Result = run(job.Work); }
            finally { job.Done.Set(); }
        }
        return skipped;
    }
}
