/*
 * Exercises CdnRouter's mirror ordering and failover, CdnThrottleMeter's judgement of a slow
 * window against its own peak, and the per-mirror speeds that CdnStats stores and reads back.
 */
using System.IO;
using WebLauncher.Updating;
using WebLauncher.UtillsClasses;
using Xunit;

// Mirror order and failover, throttle detection and the remembered speeds.
public class MirrorTests
{
    [Fact]
    public void AFailingMirrorIsLeftForTheNextAndTheOrderFollowsPinAndLastGood()
    {
        var rig = new Rig();
        var broken = new CdnMirror { Id = "broken", Title = "Broken", Base = Path.Combine(rig.Root, "nowhere") };
        var local = new CdnMirror { Id = "local", Title = "Local", Base = rig.Mirror };
        rig.Router = new CdnRouter(new[] { broken, local }, null, null);
        rig.Join();
        // The check fails on the broken mirror and moves on, which leaves local as the current
        // mirror.
        Assert.True((bool)rig.Call("update/check")["result"]["needsUpdate"]);
        Assert.Equal("local", rig.Router.Current.Id);
        // Local is last in the list, so there is no mirror left to advance to.
        Assert.False(rig.Router.TryAdvance(rig.Router.Current, "test"));

        var c = new CdnMirror { Id = "c", Base = "https://c.invalid/" };
        // The pinned "C" matches c despite its case and goes first, the last good mirror local
        // comes next, and the rest follow.
        var ordered = new CdnRouter(new[] { broken, local, c }, "C", "local");
        Assert.Equal(new[] { "c", "local", "broken" }, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ordered.Mirrors, m => m.Id)));
        Assert.True(ordered.IsPinned);
    }

    [Fact]
    public void ASessionFarBelowItsOwnBestIsThrottled()
    {
        var meter = new CdnThrottleMeter();
        // The ramp-up plus one full window at 2,000,000 per tick with parallelism 4 sets the peak
        // that later windows are judged against.
        for (int second = 0; second < CdnThrottleMeter.RampUpTicks + CdnThrottleMeter.WindowTicks; second++) meter.Tick(2000000, 4);
        Assert.False(meter.IsThrottled);
        // A window at 300,000 per tick, 15 percent of that peak, counts as throttled.
        for (int second = 0; second < CdnThrottleMeter.WindowTicks; second++) meter.Tick(300000, 4);
        Assert.True(meter.IsThrottled);
        // Another parallelism starts a new window, judged against its own peak.
        meter.Tick(300000, 2);
        Assert.False(meter.IsThrottled);
    }

    [Fact]
    public void RecordedSpeedsAreReadBack()
    {
        string folder = Path.Combine(new Rig().Root, "stats");
        CdnStats.Initialize(folder);
        CdnStats.Record("local", 123456);
        // A negative speed is read back as 0.
        CdnStats.Record("other", -5);
        Assert.Equal(123456, CdnStats.Read("LOCAL".ToLowerInvariant()));
        Assert.Equal(0, CdnStats.Read("other"));
        CdnStats.Initialize(null);
    }
}
