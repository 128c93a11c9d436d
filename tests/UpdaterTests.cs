/*
 * Covers Updater with the embedded configuration and the native library, the UpdatePolicy timing
 * rules, and the version comparison used before an installer is launched.
 */
namespace Prinora.Tests;

public class UpdaterTests
{
    [Fact]
    public void ChecksRunThroughTheShippedConfigurationAndThePolicy()
    {
        int dispatched = 0;
        // dispatch counts and runs each callback it is handed, so every count below is one error
        // or finished callback that also called policy.Finish.
        var updater = new Updater(() => { }, () => true, action => { dispatched++; action(); });

        Assert.True(updater.Available);
        Assert.Equal(1, dispatched);
        // An automatic check less than six hours after the constructor's check is refused by the
        // policy, so nothing is dispatched.
        updater.WebActivity();
        Assert.Equal(1, dispatched);
        // A user check skips the interval and starts a second check.
        updater.Check(true);
        Assert.Equal(2, dispatched);
        updater.PowerChanged(true);
        // While sleeping even a user check is refused.
        updater.Check(true);
        Assert.Equal(2, dispatched);

        updater.Dispose();
        Assert.False(updater.Available);
    }

    [Fact]
    public void PolicyKeepsTheIntervalOneCheckAtATimeAndSleep()
    {
        var start = DateTimeOffset.UnixEpoch;
        var policy = new UpdatePolicy();

        Assert.True(policy.TryBegin(start, false));
        // A check is still busy, so even a user request at the same instant is refused.
        Assert.False(policy.TryBegin(start, true));
        policy.Finish();
        // Hour 5 is under the six-hour interval from the check recorded at hour 0.
        Assert.False(policy.TryBegin(start.AddHours(5), false));
        Assert.True(policy.TryBegin(start.AddHours(6), false));
        policy.Finish();
        // A user request at hour 7 skips the interval counted from the hour 6 check.
        Assert.True(policy.TryBegin(start.AddHours(7), true));
        policy.Finish();
        policy.Sleeping = true;
        Assert.False(policy.TryBegin(start.AddHours(7), true));
        // Sleeping refuses automatic checks too, even a full day later.
        Assert.False(policy.TryBegin(start.AddHours(24), false));
    }

    [Theory]
    [InlineData("1.0.1", "1.0.0", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("0.9.9", "1.0.0", false)]
    [InlineData("1.0.0.1", "1.0.0", true)]
    [InlineData("1.0.0.0", "1.0.0", false)]
    [InlineData("latest", "1.0.0", false)]
    public void IsNewerInstallerComparesVersions(string candidate, string current, bool newer)
    {
        Assert.Equal(newer, Updater.IsNewerInstaller(candidate, current));
    }
}
