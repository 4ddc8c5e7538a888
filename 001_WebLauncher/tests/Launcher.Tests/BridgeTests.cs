/*
 * Drives each bridge module through a joined Rig and checks both the successful results and the
 * refusals, whose replies carry ok false and an error code. xUnit makes a new class instance for
 * every test, so each test gets a fresh Rig with its own temporary folder. Two tests reach past
 * the bridge: one resolves a relative WebView2 folder, and the other reads the packages and the UI
 * page embedded in the launcher assembly.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

// Bridge requests for each module, answered as the modules say, refusals included.
public class BridgeTests
{
    private readonly Rig rig = new Rig().Join();

    [Fact]
    public void EachModuleAnswersItsRequest()
    {
        Assert.Equal("9", (string)rig.Call("launcher/state")["result"]["version"]);
        JObject servers = rig.Call("servers/list");
        // Either reply shape is accepted: servers nested under result.servers, or result as a bare
        // array.
        Assert.Equal("main", (string)servers.SelectToken("result.servers[0].id") ?? (string)servers.SelectToken("result[0].id"));
        Assert.Equal("local", (string)rig.Call("cdn/list").SelectToken("result.servers[0].id"));
        // The pin is requested with an upper-case id, and the reply is compared with the mirror's
        // own id ignoring case.
        Assert.Equal(new { pinned = "local" }.pinned, (string)rig.Call("cdn/pin", new { id = "LOCAL" })["result"]["pinned"], true);
        Assert.True((bool)rig.Call("window/minimize")["ok"]);
        // The window module forwards to the rig's Minimize, which only records the call.
        Assert.Equal(new[] { "minimize" }, rig.WindowCalls);
        // 6 is the rig's default DownloadThreads.
        Assert.Equal(6, (int)rig.Call("settings/get")["result"]["downloadThreads"]);
        Assert.False((bool)rig.Call("selfupdate/state")["result"]["fetching"]);
        // The rig starts with no stored accounts, so the list is empty.
        Assert.Equal(0, rig.Call("accounts/list")["result"].Count());
    }

    [Theory]
    [InlineData("nonsense", null, "bad_verb")]
    [InlineData("nope/x", null, "unknown_verb")]
    [InlineData("update/explode", null, "unknown_action")]
    [InlineData("settings/set", "{\"downloadThreads\": 99}", "bad_args")]
    [InlineData("settings/set", "{\"closeAction\": \"fly\"}", "bad_args")]
    [InlineData("cdn/pin", "{\"id\": \"elsewhere\"}", "unknown_mirror")]
    [InlineData("accounts/select", "{\"id\": 3}", "no_account")]
    public void RefusalsCarryTheirCode(string verb, string args, string code)
    {
        // A null args becomes an empty object inside Rig.Call.
        JObject reply = rig.Call(verb, args == null ? null : JObject.Parse(args));
        Assert.False((bool)reply["ok"]);
        Assert.Equal(code, (string)reply["error"]["code"]);
    }

    [Fact]
    public void MeasuringWhileADownloadRunsIsRefusedAsBusy()
    {
        // Busy feeds the busy predicate that Join hands the cdn module, so it stands in for a
        // running download.
        rig.Busy = true;
        Assert.Equal("busy", (string)rig.Call("cdn/measure")["error"]["code"]);
    }

    [Fact]
    public void ARelativeWebView2FolderIsTakenFromTheLauncherDirectory()
    {
        string runtime = System.IO.Path.Combine(rig.Root, "runtime");
        System.IO.Directory.CreateDirectory(runtime);
        System.IO.File.WriteAllText(System.IO.Path.Combine(runtime, "msedgewebview2.exe"), "");
        // The folder qualifies because it holds msedgewebview2.exe; the relative name is combined
        // with the given root.
        Assert.Equal(runtime, WebLauncher.Shell.WebView2Runtime.ResolveBrowserFolder(rig.Root, "runtime"));
    }

    [Fact]
    public void ThePackagesAndTheBundledPageTravelInsideTheExecutable()
    {
        var embedded = typeof(WebLauncher.Updating.VersionGate).Assembly.GetType("WebLauncher.Embedded.EmbeddedDependencies");
        var resolve = embedded.GetMethod("Resolve", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // The resolve handler is invoked directly with a null sender; an empty Location shows the
        // assembly did not come from a file on disk.
        var core = (System.Reflection.Assembly)resolve.Invoke(null, new object[] { null, new System.ResolveEventArgs("Microsoft.Web.WebView2.Core, Version=1.0.3719.77") });
        Assert.Equal(("Microsoft.Web.WebView2.Core", ""), (core.GetName().Name, core.Location));

        // Requesting the base URL against itself yields the bundled page's path.
        string path = WebLauncher.Shell.EmbeddedContent.RelativePath("https://ui.garlavik/", "https://ui.garlavik/");
        Assert.True(WebLauncher.Shell.EmbeddedContent.TryRead(WebLauncher.Shell.EmbeddedContent.ContentRoot.Ui, path, out byte[] page, out string type));
        Assert.Equal("text/html; charset=utf-8", type);
        Assert.Contains("app.js", System.Text.Encoding.UTF8.GetString(page));
        Assert.True(WebLauncher.Shell.EmbeddedContent.TryRead(WebLauncher.Shell.EmbeddedContent.ContentRoot.Ui, "app.js", out _, out _));
    }
}
