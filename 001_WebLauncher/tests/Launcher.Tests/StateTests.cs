/*
 * Checks the state the launcher keeps: the accounts list through the bridge, settings and the
 * autostart command, the server choice and pinned mirror saved through LauncherSettings, and the
 * version gate that allows or refuses game/start. The gate test runs two full updates, then
 * refreshes against a newer server and finally against an unreachable mirror.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using WebLauncher.Presence;
using WebLauncher.Updating;
using WebLauncher.UtillsClasses;
using WebLauncher.ViewModels;
using Xunit;

// What the launcher keeps: accounts, settings, the chosen server, autostart and the version gate.
public class StateTests
{
    [Fact]
    public void AccountsKeepTheirSelectionAndRemoval()
    {
        var rig = new Rig().Join();
        // The second of the three accounts starts out selected.
        rig.StoredAccounts = AccountStore.Serialize(new[]
        {
            new LoginVM { Name = "Первый", Login = "one" }, new LoginVM { Name = "Второй", Login = "two", IsSelected = true }, new LoginVM { Name = "Третий", Login = "three" },
        });
        Assert.True((bool)rig.Call("accounts/list")["result"][1]["selected"]);
        // Ids are list positions: select the third account, then remove the first, which leaves
        // the selected account at index 1.
        rig.Call("accounts/select", new { id = 2 });
        rig.Call("accounts/remove", new { id = 0 });
        LoginVM[] stored = AccountStore.Deserialize(rig.StoredAccounts);
        Assert.Equal(new[] { "two", "three" }, stored.Select(a => a.Login));
        Assert.True(stored[1].IsSelected);
        // Malformed JSON yields null.
        Assert.Null(AccountStore.Deserialize("{not json"));
    }

    [Fact]
    public void SettingsKeepWhatTheyAreGivenAndAutostartFollows()
    {
        var rig = new Rig().Join();
        JObject result = (JObject)rig.Call("settings/set", new { speedLimitMbps = 5, downloadThreads = 3, autostart = "tray" })["result"];
        Assert.Equal((5, 3, "tray"), ((int)result["speedLimitMbps"], (int)result["downloadThreads"], (string)result["autostart"]));
        // One settings/set call saves once.
        Assert.Equal(1, rig.Saves);

        var store = new RegistryAutostartStore();
        // "tray" stores the quoted executable path followed by --tray, and "off" removes the
        // value.
        Assert.True(AutostartRegistration.Apply(store, "tray", "/opt/GARLAVIK.exe"));
        Assert.Equal("\"/opt/GARLAVIK.exe\" --tray", store.Read());
        Assert.True(AutostartRegistration.Apply(store, "off", "/opt/GARLAVIK.exe"));
        Assert.Null(store.Read());
    }

    [Fact]
    public void TheChosenServerIsSavedAndResolvedAgainstTheFeed()
    {
        var rig = new Rig();
        // Although it was saved in upper case, the id resolves to the feed's "main", so
        // Substituted stays false.
        LauncherSettings.SaveSelection("MAIN", "ru");
        ServerSelection selection = LauncherSettings.ResolveSelection(rig.Feed);
        Assert.Equal(("main", "ru", "client/", "server/", false), (selection.ServerId, selection.Lang, selection.ClientBaseUrl, selection.ServerBaseUrl, selection.Substituted));
        LauncherSettings.SavePinnedCdn("local");
        Assert.Equal("local", LauncherSettings.ResolvePinnedCdn());
        LauncherSettings.SavePinnedCdn(null);
        Assert.Null(LauncherSettings.ResolvePinnedCdn());
    }

    [Fact]
    public void TheVersionGateLetsACheckedInstallStartUntilTheServerMovesOn()
    {
        var rig = new Rig().Join();
        rig.Gate.Select("main", "ru");
        // With nothing stored yet, the gate reads client 3 and server 5 and reports Outdated.
        rig.Gate.Refresh(rig.Router, "client/", "server/");
        Assert.Equal(PatchVersionStatus.Outdated, rig.Gate.Status);
        Assert.Equal("update_required", (string)rig.Call("game/start")["error"]["code"]);

        rig.Call("update/start", new { type = "full" });
        rig.WaitFor("update/finished");
        Assert.Equal(PatchVersionStatus.Current, rig.Gate.Status);
        // The stored form is server/locale=client version:server version.
        Assert.Equal("main/ru=3:5", rig.Versions.Value);

        // The server moves on and the player updates before any refresh: the update's own reading counts.
        rig.WriteManifest("server", 6, "patch", new System.Collections.Generic.Dictionary<string, string> { ["ru/c.txt"] = "патч" });
        // Drained so that WaitFor does not match the first update/finished again.
        while (rig.Events.TryDequeue(out _)) { }
        rig.Call("update/start", new { type = "full" });
        rig.WaitFor("update/finished");
        Assert.Equal((PatchVersionStatus.Current, "main/ru=3:6"), (rig.Gate.Status, rig.Versions.Value));

        rig.WriteManifest("server", 7, "patch", new System.Collections.Generic.Dictionary<string, string> { ["ru/c.txt"] = "патч 7" });
        rig.Gate.Refresh(rig.Router, "client/", "server/");
        Assert.Equal(PatchVersionStatus.Outdated, rig.Gate.Status);
        // A refresh that reaches no mirror leaves launch allowed, even after the Outdated reading
        // above.
        rig.Router = new CdnRouter(new[] { new CdnMirror { Id = "gone", Base = System.IO.Path.Combine(rig.Root, "gone") } }, null, null);
        rig.Gate.Refresh(rig.Router, "client/", "server/");
        Assert.True(rig.Gate.AllowsLaunch);
        rig.Gate.Drop();
        Assert.Equal(PatchVersionStatus.Unknown, rig.Gate.Status);
    }
}
