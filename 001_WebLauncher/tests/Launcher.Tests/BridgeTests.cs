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
        Assert.True((bool)rig.Call("launcher/state")["ok"]);
        JObject servers = rig.Call("servers/list");
        Assert.Equal("main", (string)servers.SelectToken("result.servers[0].id") ?? (string)servers.SelectToken("result[0].id"));
        Assert.Equal("local", (string)rig.Call("cdn/list").SelectToken("result.servers[0].id"));
        Assert.Equal(new { pinned = "local" }.pinned, (string)rig.Call("cdn/pin", new { id = "LOCAL" })["result"]["pinned"], true);
        Assert.True((bool)rig.Call("window/minimize")["ok"]);
        Assert.Equal(new[] { "minimize" }, rig.WindowCalls);
        Assert.Equal(6, (int)rig.Call("settings/get")["result"]["downloadThreads"]);
        Assert.False((bool)rig.Call("selfupdate/state")["result"]["fetching"]);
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
        JObject reply = rig.Call(verb, args == null ? null : JObject.Parse(args));
        Assert.False((bool)reply["ok"]);
        Assert.Equal(code, (string)reply["error"]["code"]);
    }

    [Fact]
    public void MeasuringWhileADownloadRunsIsRefusedAsBusy()
    {
        rig.Busy = true;
        Assert.Equal("busy", (string)rig.Call("cdn/measure")["error"]["code"]);
    }
}
