/*
 * The concurrency limit that batch login checks run through.
 */
using TikTokLiveAssistant.Services;
using Xunit;

namespace TikTokLiveAssistant.Tests;

public sealed class SchedulerTests
{
    [Fact]
    public async Task RunAsync_HoldsTheLimit_AndHandsSlotsOverInArrivalOrder()
    {
        // With a limit of 2 and four jobs, two run and two queue.
        var s = new Scheduler(2);
        var gates = Enumerable.Range(0, 4).Select(_ => new TaskCompletionSource<bool>()).ToArray();
        var started = new List<int>();
        // Each job records its index as it starts and then blocks on its own gate, so the test
        // decides which slot frees and when.
        var jobs = Enumerable.Range(0, 4).Select(i => s.RunAsync(async _ =>
        {
            lock (started) started.Add(i);
            await gates[i].Task;
        })).ToArray();

        // Polling is needed because jobs start asynchronously. The test waits until both the
        // running count and the queue count have settled.
        await WaitUntil(() => s.Active == 2 && s.Waiting == 2);
        Assert.Equal(new[] { 0, 1 }, started);

        // Releasing job 1 rather than job 0 frees a slot. The job that starts next must be 2, the
        // earliest waiter, not 3.
        gates[1].SetResult(true);
        await WaitUntil(() => started.Count == 3);
        Assert.Equal(2, started[2]);
        // After the handoff, jobs 0 and 2 hold the two slots and job 3 is still waiting.
        Assert.Equal((2, 1), (s.Active, s.Waiting));

        foreach (var g in gates) g.TrySetResult(true);
        await Task.WhenAll(jobs);
        Assert.Equal((0, 0), (s.Active, s.Waiting));
    }

    [Fact]
    public async Task CancelledWaiter_LeavesTheQueue_WithoutTakingASlot()
    {
        // With a limit of 1, the first job holds the only slot until its gate opens, so the second
        // job has to wait.
        var s = new Scheduler(1);
        var gate = new TaskCompletionSource<bool>();
        var first = s.RunAsync(_ => gate.Task);
        using var cts = new CancellationTokenSource();
        var ran = false;
        var second = s.RunAsync(_ => { ran = true; return Task.CompletedTask; }, cts.Token);
        await WaitUntil(() => s.Waiting == 1);

        // Cancelling the queued call must throw. It must also drop the waiting count to 0 while
        // the first job keeps its slot.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => second);
        Assert.Equal((1, 0), (s.Active, s.Waiting));

        gate.SetResult(true);
        await first;
        Assert.False(ran);
        Assert.Equal(0, s.Active);
        // This call completes only if the slot came back once the first job ended, and the
        // cancelled waiter did not keep it.
        await s.RunAsync(_ => Task.CompletedTask);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // The loop polls up to 200 times, 10 ms apart, which is about 2 seconds. The final assert
        // fails the test if the condition never became true.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }
}
