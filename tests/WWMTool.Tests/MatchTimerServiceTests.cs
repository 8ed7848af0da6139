/*
 * Tests MatchTimerService on a clock that counts down. The expected texts place the first boss and
 * jungle at 25:00, halftime at 20:00, the buff boss at 15:00 and jungle every five minutes.
 * Readings under 30 s don't start a match, a jump is accepted only on its third reading, and a
 * forced time both starts the clock and moves its baseline.
 */
using WWMTool.Services;
using Xunit;

namespace WWMTool.Tests;

public class MatchTimerServiceTests
{
    private static TimeSpan Clock(int minutes, int seconds) => new(0, minutes, seconds);

    /// <summary>
    /// A fresh service each time, so every state is what a first reading gives.
    /// </summary>
    private static MatchTimerState At(TimeSpan clock)
    {
        var service = new MatchTimerService();
        return service.ProcessScannedTime(clock);
    }

    [Fact]
    public void ReadingsUnderThirtySecondsDoNotStartTheMatch()
    {
        var service = new MatchTimerService();
        Assert.Null(service.ProcessScannedTime(Clock(0, 29)).CurrentMatchTime);
        // A null reading, meaning the clock was not read, also leaves the match unstarted.
        Assert.Null(service.ProcessScannedTime(null).CurrentMatchTime);
        Assert.Equal(Clock(0, 30), service.ProcessScannedTime(Clock(0, 30)).CurrentMatchTime);
    }

    [Fact]
    public void TimersBeforeTheFirstBossAndJungle()
    {
        var state = At(Clock(25, 30));
        // 25:30 is 30 s before the 25:00 spawns and 5:30 before halftime; the jungle shows orange
        // until it spawns.
        Assert.Equal(("Jungle in: 00:30", "#FF4500", "BOSS in: 00:30", "Halftime in: 05:30"),
            (state.JungleTimerText, state.JungleColor, state.BossTimerText, state.HalftimeTimerText));
        // Both spawns are within 60 s, so both 60 s alerts play, the boss's first.
        Assert.Equal(["Boss60.mp3", "Jungle60.mp3"], state.VoiceAlerts);
    }

    [Fact]
    public void SpawnWindowsAlertOnlyOnce()
    {
        var service = new MatchTimerService();
        var spawn = service.ProcessScannedTime(Clock(24, 30));
        Assert.Equal(("SPAWNED", "#00FF00", "SPAWNED", true), (spawn.JungleTimerText, spawn.JungleColor, spawn.BossTimerText, spawn.PlayBossSound));
        Assert.Equal(["BossSpawning.mp3", "JungleSpawning.mp3"], spawn.VoiceAlerts);

        // Still inside the spawn window, but its sound and alerts don't repeat.
        var again = service.ProcessScannedTime(Clock(24, 29));
        Assert.Equal(("SPAWNED", false), (again.BossTimerText, again.PlayBossSound));
        Assert.Empty(again.VoiceAlerts);
    }

    [Fact]
    public void HalftimeAndBuffBoss()
    {
        // At 20:50 the next jungle is 20:00 and the buff boss 15:00, so 0:50 and 5:50.
        var warning = At(Clock(20, 50));
        Assert.Equal(("Halftime in: 00:50", "Buff BOSS in: 05:50", "Jungle in: 00:50"),
            (warning.HalftimeTimerText, warning.BossTimerText, warning.JungleTimerText));
        Assert.Equal(["HALF-TIME.mp3", "Jungle60.mp3"], warning.VoiceAlerts);

        Assert.Equal("HALFTIME STARTS!", At(Clock(19, 40)).HalftimeTimerText);
        Assert.Equal(["Boss60.mp3", "Jungle60.mp3"], At(Clock(15, 50)).VoiceAlerts);
        var buffSpawn = At(Clock(14, 30));
        Assert.Equal(("SPAWNED", true, false), (buffSpawn.BossTimerText, buffSpawn.PlayBossSound, buffSpawn.ShowHalftimeTimer));

        // After the buff boss no boss timer is shown; the next jungle is at 10:00.
        var late = At(Clock(13, 20));
        Assert.Equal((false, "Jungle in: 03:20"), (late.ShowBossTimer, late.JungleTimerText));
        Assert.Equal(("SPAWNED", true), (At(Clock(4, 30)).JungleTimerText, At(Clock(4, 30)).ShowJungleTimer));
        Assert.False(At(Clock(3, 20)).ShowJungleTimer);
    }

    [Fact]
    public void AnOutlierIsDroppedTwiceThenAccepted()
    {
        var service = new MatchTimerService();
        service.ProcessScannedTime(Clock(20, 0));

        // The 2:00 jump is dropped, so the time stays just under 20:00 and above 19:55.
        Assert.True(service.ProcessScannedTime(Clock(18, 0)).CurrentMatchTime > Clock(19, 55));
        Assert.True(service.ProcessScannedTime(Clock(18, 0)).CurrentMatchTime > Clock(19, 55));
        Assert.Equal(Clock(18, 0), service.ProcessScannedTime(Clock(18, 0)).CurrentMatchTime);
    }

    [Fact]
    public void ForcedTimeStartsTheMatchAndMovesTheBaseline()
    {
        var service = new MatchTimerService();
        service.ProcessScannedTime(Clock(20, 0));

        // Forcing moves the baseline, so the jump to 0:10 that follows is taken at once instead of
        // being dropped as an outlier.
        service.ForceSetMatchTime(Clock(0, 10));
        Assert.Equal(Clock(0, 10), service.ProcessScannedTime(Clock(0, 10)).CurrentMatchTime);

        var fresh = new MatchTimerService();
        fresh.ForceSetMatchTime(Clock(0, 20));
        // With no reading at all, the forced time starts the match and keeps running from 0:20.
        Assert.True(fresh.ProcessScannedTime(null).CurrentMatchTime > Clock(0, 19));
    }
}
