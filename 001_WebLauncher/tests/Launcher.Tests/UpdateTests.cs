/*
 * Runs quick and full checks, and full updates, against the rig's local mirror. Files are fetched
 * as zip archives, unpacked into the locale folder, and then compared with the sizes and hashes in
 * their manifests. A quick check compares sizes only, while a full check also catches content
 * changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

// Checks and updates from a local mirror, through update/check and update/start.
public class UpdateTests
{
    [Fact]
    public void QuickAndFullChecksAndARunFetchUnpackAndVerifyTheFiles()
    {
        var rig = new Rig().Join();
        JObject check = rig.Call("update/check", new { type = "quick" });
        // 32 bytes is the UTF-8 size of "клиент" (12), "данные" (12) and "патч" (8).
        Assert.Equal("{\"needsUpdate\":true,\"files\":3,\"bytes\":32,\"type\":\"Quick\"}", check["result"].ToString(Newtonsoft.Json.Formatting.None));

        Assert.True((bool)rig.Call("update/start", new { type = "full" })["result"]["started"]);
        Assert.True((bool)rig.WaitFor("update/finished")["completed"]);
        // Client files and the server's ru folder both end up under install/ru.
        Assert.Equal("клиент", File.ReadAllText(Path.Combine(rig.Install, "ru", "a.txt")));
        Assert.Equal("данные", File.ReadAllText(Path.Combine(rig.Install, "ru", "data", "b.txt")));
        Assert.Equal("патч", File.ReadAllText(Path.Combine(rig.Install, "ru", "c.txt")));
        // The downloaded archive is not left beside the unpacked file.
        Assert.False(File.Exists(Path.Combine(rig.Install, "ru", "c.txt.zip")));

        Assert.False((bool)rig.Call("update/check", new { type = "full" })["result"]["needsUpdate"]);
        // A file changed on disk keeps its size: only a full check sees it.
        File.WriteAllText(Path.Combine(rig.Install, "ru", "c.txt"), "пАтч");
        Assert.False((bool)rig.Call("update/check", new { type = "quick" })["result"]["needsUpdate"]);
        Assert.Equal(1, (int)rig.Call("update/check", new { type = "full" })["result"]["files"]);
    }

    [Fact]
    public void AFileThatDoesNotMatchItsHashIsRefused()
    {
        var rig = new Rig();
        rig.WriteManifest("server", 5, "patch", new Dictionary<string, string> { ["ru/c.txt"] = "патч" }, badHashFor: "ru/c.txt");
        rig.Join();
        rig.Call("update/start", new { type = "full" });
        // The run ends incomplete and also sends update/error.
        Assert.False((bool)rig.WaitFor("update/finished")["completed"]);
        Assert.Contains(rig.Events, e => (string)e["event"] == "update/error");
    }

    [Fact]
    public void ALocaleTheServerDoesNotHaveIsNamed()
    {
        var rig = new Rig().Join();
        // The server patch holds only an ru folder.
        rig.Selection.Dir = "en";
        Assert.Equal("locale_missing", (string)rig.Call("update/check")["error"]["code"]);
    }
}
