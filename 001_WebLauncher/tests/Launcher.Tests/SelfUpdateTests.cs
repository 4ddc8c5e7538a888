/*
 * Covers the launcher's own update. selfupdate/start fetches the launcher manifest into staging
 * and marks it ready, and LauncherUpdateApply.RunAtStartup later swaps the staged files into the
 * install folder. A feed whose UpdaterVersion is 9 counts as current, while one at 10 is fetched.
 */
using System.Collections.Generic;
using System.IO;
using WebLauncher.Updating;
using Xunit;

// A newer launcher fetched into staging through selfupdate/start, then applied at the next start.
public class SelfUpdateTests
{
    [Fact]
    public void AFetchedLauncherIsAppliedAtStartAndSwapsTheFiles()
    {
        var rig = new Rig();
        // The launcher manifest is written before Join, at the version announced by the
        // constructor's feed.
        rig.WriteManifest("launcher", 10, "launcher", new Dictionary<string, string> { ["GARLAVIK.exe"] = "новый", ["launcher/x.dll"] = "библиотека" });
        rig.Join();
        File.WriteAllText(Path.Combine(rig.Install, "GARLAVIK.exe"), "старый");
        Assert.True((bool)rig.Call("selfupdate/state")["result"]["available"]);
        Assert.True((bool)rig.Call("selfupdate/start")["result"]["started"]);
        Assert.Equal(10, (int)rig.WaitFor("selfupdate/ready")["version"]);
        // The ready marker under launcher/update records the fetched version.
        Assert.Equal(10, LauncherUpdateMarker.Read(Path.Combine(rig.Install, "launcher", "update", "ready")).Version);

        // The replacement is started from the install root; this one is no program, so the start
        // fails after the swap and the caller starts as usual.
        Assert.False(LauncherUpdateApply.RunAtStartup(rig.Install));
        Assert.Equal("новый", File.ReadAllText(Path.Combine(rig.Install, "GARLAVIK.exe")));
        Assert.Equal("библиотека", File.ReadAllText(Path.Combine(rig.Install, "launcher", "x.dll")));
        Assert.Null(LauncherUpdateMarker.Read(Path.Combine(rig.Install, "launcher", "update", "ready")));
    }

    [Fact]
    public void AFetchThatFailsLeavesTheEarlierStagingUnmarked()
    {
        var rig = new Rig();
        rig.WriteManifest("launcher", 10, "launcher", new Dictionary<string, string> { ["GARLAVIK.exe"] = "новый" });
        rig.Join();
        rig.Call("selfupdate/start");
        rig.WaitFor("selfupdate/ready");
        // The second fetch's only file gets a wrong hash, so that fetch fails after the first one
        // has already completed.
        rig.WriteManifest("launcher", 10, "launcher", new Dictionary<string, string> { ["GARLAVIK.exe"] = "новее" }, badHashFor: "GARLAVIK.exe");
        Assert.True((bool)rig.Call("selfupdate/start")["result"]["started"]);
        rig.WaitFor("selfupdate/failed");
        // The first fetch's marker is gone as well, so nothing marks the staging as ready.
        Assert.Null(LauncherUpdateMarker.Read(Path.Combine(rig.Install, "launcher", "update", "ready")));
    }

    [Fact]
    public void ALauncherThatIsCurrentIsNotFetched()
    {
        var rig = new Rig();
        rig.WriteFeed(9);
        // The Feed read by the constructor is changed too, because WriteFeed changes only the
        // mirror's file.
        rig.Feed.UpdaterVersion = 9;
        rig.Join();
        Assert.Equal("up_to_date", (string)rig.Call("selfupdate/start")["error"]["code"]);
    }
}
