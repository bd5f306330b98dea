/*
 * Tests IdleScreensaverService by feeding fixed idle samples and calling Poll by hand, counting
 * each IdleThresholdReached event. The service reads the screensaver mode from a shared
 * AppStateManager and the lock state from a callback, and each Poll returns the delay before the
 * next poll should happen.
 */
using SyveTor.App.Core;
using SyveTor.App.Services;
using Xunit;

namespace SyveTor.App.Tests;

public class IdleScreensaverServiceTests
{
    private readonly AppStateManager _state = new();
    private readonly FakeIdle _idle = new();
    private bool _locked;
    private int _raised;

    private IdleScreensaverService Create(bool enabled = true, int minutes = 1)
    {
        // With the timer disabled, only the test's Poll calls drive the service, and the lock
        // callback reads the _locked field, so tests can switch it between polls.
        var service = new IdleScreensaverService(_state, _idle, () => _locked, enableTimer: false);
        service.IdleThresholdReached += (_, _) => _raised++;
        service.Configure(enabled, minutes);
        return service;
    }

    private void PollAt(IdleScreensaverService service, params double[] idleSeconds)
    {
        foreach (var seconds in idleSeconds)
        {
            _idle.Sample = new UserIdleSample(TimeSpan.FromSeconds(seconds), true);
            service.Poll();
        }
    }

    [Fact]
    public void Threshold_RaisedOncePerIdlePeriod()
    {
        var service = Create(minutes: 1);

        // With a 1-minute threshold, the event fires once at 60 s and not again at 90 or 300. The
        // idle time then falls to 2 s, which starts a new period, so 61 s fires a second time.
        PollAt(service, 30, 60, 90, 300);
        Assert.Equal(1, _raised);

        PollAt(service, 2, 61);
        Assert.Equal(2, _raised);
    }

    [Fact]
    public void LockedOrScreensaver_SkipsWithoutEndingThePeriod()
    {
        var service = Create(minutes: 1);

        // A locked session at 70 s and screensaver mode at 80 s both skip the check without
        // marking the period as fired, so the poll at 90 s after exiting still raises it once.
        _locked = true;
        PollAt(service, 70);
        _state.EnterScreensaver();
        _locked = false;
        PollAt(service, 80);
        Assert.Equal(0, _raised);

        _state.ExitScreensaver();
        PollAt(service, 90);
        Assert.Equal(1, _raised);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void DisabledOrUnavailable_NeverRaises(bool enabled, bool available)
    {
        var service = Create(enabled);
        _idle.Sample = new UserIdleSample(TimeSpan.FromHours(1), available);

        // When disabled or when the sample is unavailable, Poll raises nothing and waits the
        // longest default interval.
        Assert.Equal(IdleScreensaverService.DefaultMaxPollInterval, service.Poll());
        Assert.Equal(0, _raised);
    }

    [Theory]
    [InlineData(0, 59, 60)]
    [InlineData(1000, 240 * 60 - 1, 240 * 60)]
    public void Configure_ClampsMinutesTo1To240(int minutes, double below, double at)
    {
        var service = Create(minutes: minutes);

        PollAt(service, below);
        Assert.Equal(0, _raised);
        PollAt(service, at);
        Assert.Equal(1, _raised);
    }

    [Theory]
    [InlineData(0, 30)]
    [InlineData(590, 10)]
    [InlineData(599.8, 1)]
    public void Poll_WaitsUntilTheThresholdWithinMinAndMax(double idleSeconds, double expectedDelay)
    {
        var service = Create(minutes: 10);
        _idle.Sample = new UserIdleSample(TimeSpan.FromSeconds(idleSeconds), true);

        Assert.Equal(TimeSpan.FromSeconds(expectedDelay), service.Poll());
    }

    private sealed class FakeIdle : IUserIdleTimeProvider
    {
        public UserIdleSample Sample { get; set; }

        public UserIdleSample GetUserIdleSample() => Sample;
    }
}
