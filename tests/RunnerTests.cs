/*
 * Drives the runner stub through Runner and checks the state keys, a reapply, the single
 * web-activity event and a clean stop.
 */
namespace Prinora.Tests;

public class RunnerTests
{
    [Fact]
    public async Task StatesReapplyAndStopReachTheSubscribers()
    {
        var states = new List<(string State, long Key)>();
        int webActivity = 0;
        using var runner = new Runner();
        runner.StateChanged += (state, key) => { lock (states) states.Add((state, key)); };
        runner.WebActivity += () => Interlocked.Increment(ref webActivity);
        var run = runner.RunAsync();
        int Count() { lock (states) return states.Count; }

        // The stub reports three states on start; Reapply adds configuring and configured,
        // bringing the count to five.
        Assert.True(SpinWait.SpinUntil(() => Count() == 3, TimeSpan.FromSeconds(30)));
        runner.Reapply();
        Assert.True(SpinWait.SpinUntil(() => Count() == 5, TimeSpan.FromSeconds(30)));
        await runner.StopAsync();
        await run.WaitAsync(TimeSpan.FromSeconds(30));

        // This is the first launch, so every key is 1 << 32 plus the stub's sequence; StopAsync
        // sets stopping first, so no runnerUnavailable event follows the quit.
        const long Run = 1L << 32;
        Assert.Equal([("waiting", Run + 1), ("configuring", Run + 2), ("configured", Run + 3), ("configuring", Run + 4), ("configured", Run + 5)], states);
        Assert.Equal(1, webActivity);
    }
}
