/*
 * Checks MainQueue's handoff. A caller thread's Call waits until the main thread's RunAll runs its
 * job. If no RunAll starts the job in time, Call returns the late answer. When Ready is false,
 * Call returns the down answer without queueing anything.
 */
using FmLlm;
using Xunit;

namespace FmLlm.Tests;

public class MainQueueTests
{
    [Fact]
    public void CallIsAnsweredByTheMainThreadsRunAll()
    {
        var q = new MainQueue();
        var call = Task.Run(() => q.Call(() => "done", 5000, () => "late"));
        var skipped = 0;
        // RunAll is run here the way the main thread runs it, every 5 ms, until Call returns; its
        // skipped counts are summed.
        while (!call.IsCompleted) { skipped += q.RunAll(w => w()); Thread.Sleep(5); }
        Assert.Equal("done", call.Result);
        Assert.Equal(0, skipped);
    }

    [Fact]
    public void JobNotStartedInTimeIsGivenUpAndSkipped()
    {
        var q = new MainQueue();
        var ran = false;
        Assert.Equal("late", q.Call(() => { ran = true; return "x"; }, 20, () => "late"));
        // The abandoned job is still queued, so RunAll removes it and counts it as skipped instead
        // of running its work.
        Assert.Equal(1, q.RunAll(w => w()));
        Assert.False(ran);
    }

    [Fact]
    public void ClosedQueueAnswersNotRunningWithoutQueueing()
    {
        var q = new MainQueue { Ready = false };
        Assert.Equal("down", q.Call(() => "x", 1000, () => "late", () => "down"));
        Assert.False(q.Enqueue(new Job { Work = () => "x" }));
        Assert.Equal(0, q.Count);
    }
}
