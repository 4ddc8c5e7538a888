/*
 * Stands in for the launcher window. It builds a temporary mirror with an update feed and zipped,
 * CRC-checked manifests, implements every host interface the bridge modules call back into, and
 * records what those modules do. Tests construct a Rig, may rewrite manifests or swap the router,
 * and then call Join to create the modules and the dispatcher. Call sends one JSON request through
 * the dispatcher and returns the parsed reply, while work that continues after the reply reports
 * through Send into Events, which WaitFor polls. Storage interfaces keep their values in plain
 * fields, so tests can read and set them directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebLauncher.Bridge;
using WebLauncher.Bridge.Modules;
using WebLauncher.DataContractModels;
using WebLauncher.HashCalc;
using WebLauncher.Presence;
using WebLauncher.Updating;
using WebLauncher.UtillsClasses;

// Downloads record their mirror in the process's one user.config (LauncherSettings); two test classes
// downloading at once would write it together, as the launcher, one process, never does.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A launcher as LauncherWindow joins it, without the window: a local mirror with a feed and
/// manifests made for the test, an install folder, and the bridge's modules.
/// </summary>
internal sealed class Rig : ILauncherContext, IWindowCommands, IFolderPicker, IBridgeEvents, IAccountsStorage, IInstallFolderStorage, ILauncherPreferences
{
    /// <summary>
    /// Each rig gets a new GUID-named folder, so tests never share files.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    public string Mirror => Path.Combine(Root, "mirror");
    public string Install => Path.Combine(Root, "install");
    /// <summary>
    /// Filled by Send, possibly from the work that update/start and selfupdate/start leave running,
    /// while WaitFor scans it from the test thread.
    /// </summary>
    public readonly ConcurrentQueue<JObject> Events = new ConcurrentQueue<JObject>();
    public readonly List<string> WindowCalls = new List<string>();
    public string StoredAccounts;
    /// <summary>
    /// Ored with update.IsRunning in every busy predicate that Join hands out.
    /// </summary>
    public bool Busy;
    public BridgeDispatcher Dispatcher;
    public VersionGate Gate;
    /// <summary>
    /// Holds the gate's stored versions, for example "main/ru=3:5" after a full update.
    /// </summary>
    public MemoryVersions Versions = new MemoryVersions();

    /// <summary>
    /// Feed and Selection are read only once, here: from a feed at version 10, a client manifest at
    /// 3 and a server manifest at 5, all on a single local mirror. Selection is resolved with no
    /// saved server or locale.
    /// </summary>
    public Rig()
    {
        Directory.CreateDirectory(Install);
        // The client holds the game, the server the patch with a folder for the one locale.
        WriteManifest("client", 3, "game", new Dictionary<string, string> { ["a.txt"] = "клиент", ["data/b.txt"] = "данные" });
        WriteManifest("server", 5, "patch", new Dictionary<string, string> { ["ru/c.txt"] = "патч" });
        WriteFeed(10);
        Router = new CdnRouter(new[] { new CdnMirror { Id = "local", Title = "Local", Base = Mirror } }, null, null);
        Feed = DownloadUtills.GetUpdateConfig(Router);
        Selection = ServerCatalog.Resolve(Feed, null, null);
    }

    /// <summary>
    /// Only the file on the mirror changes, because Feed keeps what the constructor read; a test
    /// that needs the two to agree must set Feed as well.
    /// </summary>
    public void WriteFeed(int updaterVersion)
    {
        Directory.CreateDirectory(Mirror);
        File.WriteAllText(Path.Combine(Mirror, "UpdateConfig.xml"), "<UpdateConfig><UpdaterTitle>Тест</UpdaterTitle><UpdaterVersion>" + updaterVersion
            + "</UpdaterVersion><ClientPath>client/</ClientPath><Servers><Server id=\"main\" title=\"Main\"><PatchPath>server/</PatchPath>"
            + "<Locale lang=\"ru\" dir=\"ru\" exe=\"game.exe\" /></Server></Servers></UpdateConfig>");
    }

    /// <summary>Writes base/UpdateInfo.xml and base/top/…/name.zip for each file.</summary>
    public void WriteManifest(string baseFolder, int version, string top, IDictionary<string, string> files, string badHashFor = null)
    {
        var root = new FolderModel { Name = top, Files = new List<FileModel>(), Folders = new List<FolderModel>() };
        foreach (var pair in files)
        {
            // The key is split on '/', so "data/b.txt" under top "game" becomes folder game/data
            // holding file b.txt, with its archive at mirror/client/game/data/b.txt.zip.
            string[] parts = pair.Key.Split('/');
            FolderModel folder = root;
            foreach (string part in parts.Take(parts.Length - 1))
            {
                FolderModel next = folder.Folders.FirstOrDefault(f => f.Name == part);
                if (next == null) folder.Folders.Add(next = new FolderModel { Name = part, Files = new List<FileModel>(), Folders = new List<FolderModel>() });
                folder = next;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(pair.Value);
            string name = parts.Last();
            // The file named by badHashFor gets a fixed hash in place of the CRC of its bytes, so
            // its download fails verification.
            string hash = pair.Key == badHashFor ? "00000000" : Crc32.ToHex(new Crc32().ComputeHash(bytes));
            // Size is the UTF-8 byte count, not the character count: "патч" is 8 bytes.
            folder.Files.Add(new FileModel { Name = name, Size = bytes.Length, Hash = hash });
            string archive = Path.Combine(Mirror, baseFolder, top, Path.Combine(parts)) + ".zip";
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            // ZipFile.Open in Create mode fails on an existing file, so a rewritten manifest
            // deletes the old archive first.
            File.Delete(archive);
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            using (Stream entry = zip.CreateEntry(name).Open())
                entry.Write(bytes, 0, bytes.Length);
        }
        Directory.CreateDirectory(Path.Combine(Mirror, baseFolder));
        using (var stream = File.Create(Path.Combine(Mirror, baseFolder, "UpdateInfo.xml")))
            new System.Xml.Serialization.XmlSerializer(typeof(UpdateInfoModel)).Serialize(stream, new UpdateInfoModel { Version = version, Folder = root });
    }

    /// <summary>The modules and the dispatcher, made as LauncherWindow.OnCoreReady makes them.</summary>
    public Rig Join()
    {
        var progress = new ProgressCoalescer(this, () => 0, 0);
        var accounts = new AccountsModule(this);
        Gate = new VersionGate(Versions);
        // Every outcome is kept as LastCheck, but it reaches the gate only while a server is
        // selected.
        var update = new UpdateModule(this, progress, outcome => { LastCheck = outcome; if (Selection != null) Gate.RecordOutcome(outcome); });
        update.Gate = Gate;
        // The lambda reads Router and Selection when it is called, so a router swapped in after
        // Join is the one used.
        update.RefreshVersion = () => Gate.Refresh(Router, Selection.ClientBaseUrl, Selection.ServerBaseUrl);
        // The same busy test is given to the servers module and the cdn module.
        var launcher = new LauncherModule(this, () => update.IsRunning || Busy) { Gate = Gate };
        var game = new GameModule(this, accounts) { Gate = Gate };
        // This executable path matches the one StateTests expects to see in the autostart command.
        var settings = new SettingsModule(this, this) { Preferences = this, AutostartStore = new MemoryAutostart(), ExecutablePath = "/opt/GARLAVIK.exe" };
        // Choosing a server re-resolves Selection against the Feed held at that moment, and the
        // cdn module's pin callback does nothing.
        Dispatcher = new BridgeDispatcher(new IBridgeModule[]
        {
            launcher, update, accounts, game, new WindowModule(this), settings,
            new ServersModule(this, () => update.IsRunning || Busy, (server, lang) => Selection = ServerCatalog.Resolve(Feed, server, lang)),
            new CdnModule(this, () => update.IsRunning || Busy, id => { }, this),
            new SelfUpdateModule(this, this, Install, this),
        });
        return this;
    }

    public JObject Call(string verb, object args = null)
    {
        // The id is always 1; args, when given, is serialized from any object, including an
        // anonymous type.
        var request = new JObject { ["id"] = 1, ["verb"] = verb, ["args"] = args == null ? new JObject() : JObject.FromObject(args) };
        return JObject.Parse(Dispatcher.Handle(request.ToString()));
    }

    /// <summary>
    /// Matching events stay in the queue, so an earlier event with the same name matches again,
    /// which is why tests that update twice drain Events in between. The queue is polled every 20
    /// ms, and a TimeoutException carrying the name is thrown once the deadline passes.
    /// </summary>
    public JObject WaitFor(string name, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            JObject found = Events.FirstOrDefault(e => (string)e["event"] == name);
            if (found != null) return found;
            Thread.Sleep(20);
        }
        throw new TimeoutException(name);
    }

    // ILauncherContext
    public string SavePath => Install;
    public UpdateConfig Feed { get; set; }
    public string FeedError => null;
    public string PatchBaseUrl => Feed?.PatchPath;
    public ServerSelection Selection { get; set; }
    public UpdateTarget Target => Selection == null ? null : new UpdateTarget { ClientBaseUrl = Selection.ClientBaseUrl, ServerBaseUrl = Selection.ServerBaseUrl, LocaleDir = Selection.Dir };
    public CheckOutcome LastCheck { get; set; }
    public string UiSource => "remote";
    public CdnRouter Router { get; set; }

    // IWindowCommands, IFolderPicker, IBridgeEvents
    public void Minimize() => WindowCalls.Add("minimize");
    public void Close() => WindowCalls.Add("close");
    public void BeginDrag() => WindowCalls.Add("drag");
    public string PickFolder(string current) => Install;
    public void Send(string name, object payload)
    {
        // The payload's properties and an "event" field holding the name are combined into one
        // flat object.
        JObject envelope = payload == null ? new JObject() : JObject.FromObject(payload);
        envelope["event"] = name;
        Events.Enqueue(envelope);
    }

    // IAccountsStorage, IInstallFolderStorage
    public string Read() => StoredAccounts;
    public void Write(string value) => StoredAccounts = value;
    /// <summary>
    /// Implemented explicitly because IInstallFolderStorage.Write has the same signature as the
    /// accounts Write above, and here it must do nothing.
    /// </summary>
    string IInstallFolderStorage.Resolve() => Install;
    void IInstallFolderStorage.Write(string folder) { }

    // ILauncherPreferences
    public int SpeedLimitMbps { get; set; }
    public int DownloadThreads { get; set; } = 6;
    public bool BackgroundCheck { get; set; } = true;
    public string CloseAction { get; set; } = "close";
    public string Autostart { get; set; } = "off";
    /// <summary>
    /// Counts calls to Save; a single settings/set is expected to save exactly once.
    /// </summary>
    public int Saves;
    public void Save() => Saves++;

    internal sealed class MemoryVersions : IPatchVersionStorage
    {
        public string Value;
        public string Read() => Value;
        public void Write(string value) => Value = value;
    }

    internal sealed class MemoryAutostart : IAutostartStore
    {
        public string Value;
        public string Read() => Value;
        public void Write(string command) => Value = command;
        public void Delete() => Value = null;
    }
}
