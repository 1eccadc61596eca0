using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using CyreVia.Backup.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyreVia.Backup.Tests;

/// <summary>
/// The server's side of the tests, handed to CyreViaApi as its handler: it keeps what is sent in
/// memory and answers as the CyreVia server does.
/// </summary>
internal sealed class FakeServer : HttpMessageHandler
{
    private readonly object _gate = new();
    public long DirectLimit { get; set; } = 1024;
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public Dictionary<string, SortedDictionary<int, byte[]>> Chunks { get; } = [];
    private readonly List<string> _requests = [];
    private readonly List<string> _logMessages = [];
    /// <summary>Copies, since the diagnostics sender may call the server while a test reads.</summary>
    public List<string> Requests { get { lock (_gate) return [.. _requests]; } }
    public List<string> LogMessages { get { lock (_gate) return [.. _logMessages]; } }
    /// <summary>Runs first on every request; a status it returns is the answer.</summary>
    public Func<string, Dictionary<string, string>, HttpStatusCode?> Intercept { get; set; } = (_, _) => null;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        var query = request.RequestUri.Query.TrimStart('?').Split(['&'], StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=')).ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair[1]));
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync();
        lock (_gate)
        {
            _requests.Add(path + (query.TryGetValue("relative_path", out var file) ? " " + file : "") + (query.TryGetValue("index", out var index) ? "#" + index : ""));
            if (Intercept(path, query) is { } status)
                return Json(new { error = "recusado" }, status);
            var name = query.ContainsKey("root") ? query["root"] + "/" + query["relative_path"] : "";
            switch (path)
            {
                case "/api/backup/device/register":
                    var user = JsonDocument.Parse(body).RootElement.GetProperty("username").GetString();
                    return Json(new { authenticated = true, username = user, token = "token-" + user, device = new { id = "d1", device_name = "pc" } });
                case "/api/backup/status":
                    return Json(new { ok = true, direct_limit = DirectLimit, chunk_size = 1, max_chunk_size = 33554432 });
                case "/api/backup/upload":
                    Files[name] = body;
                    return Json(new { ok = true });
                case "/api/backup/upload-status":
                    return Json(new { ok = true, received = Chunks.TryGetValue(query["upload_id"], out var held) ? held.Keys.ToArray() : [] });
                case "/api/backup/upload-chunk":
                    if (!Chunks.TryGetValue(query["upload_id"], out var chunks))
                        Chunks[query["upload_id"]] = chunks = [];
                    chunks[int.Parse(query["index"])] = body;
                    if (chunks.Count == int.Parse(query["total"]))
                        Files[name] = chunks.Values.SelectMany(chunk => chunk).ToArray();
                    return Json(new { ok = true });
                case "/api/backup/logs":
                    foreach (var item in JsonDocument.Parse(body).RootElement.GetProperty("events").EnumerateArray())
                        _logMessages.Add(item.GetProperty("event").GetString() + ": " + item.GetProperty("message").GetString());
                    return Json(new { ok = true });
                default:
                    return Json(new { error = "not found" }, HttpStatusCode.NotFound);
            }
        }
    }

    private static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };
}

/// <summary>
/// The program's parts joined as Program.Main joins them, over a temporary data folder and an
/// associated config whose server is the FakeServer.
/// </summary>
internal sealed class TestApp : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "cyrevia-tests", Guid.NewGuid().ToString("N"));
    public FakeServer Server { get; } = new();
    public ConfigStore Store { get; }
    public CyreViaApi Api { get; }
    public AppDiagnostics Diagnostics { get; }
    public BackupEngine Engine { get; }
    public List<BackupRunStatus> Statuses { get; } = [];

    public TestApp(bool associated = true)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Store = new ConfigStore();
        Store.Update(config =>
        {
            config.ServerUrl = "http://cyrevia.test/";
            config.ScheduleMode = BackupSchedule.Manual;
            config.Folders = [];
            config.ProtectedToken = associated ? Store.ProtectToken("token-ana") : "";
        });
        Api = new CyreViaApi(Server);
        Diagnostics = new AppDiagnostics(Store, Api);
        Engine = new BackupEngine(Store, Api, Diagnostics, false);
        Engine.StatusChanged += status => { lock (Statuses) Statuses.Add(status); };
    }

    public BackupRunStatus Last { get { lock (Statuses) return Statuses[^1]; } }

    /// <summary>Creates a folder of files with the given sizes and adds it to the config.</summary>
    public BackupFolder AddFolder(string label, params (string Name, int Size)[] files)
    {
        var folder = new BackupFolder { Path = Path.Combine(Root, label), Label = label };
        foreach (var (name, size) in files)
        {
            var path = Path.Combine(folder.Path, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + name.Length)).ToArray());
        }

        Store.Update(config => config.Folders.Add(folder));
        return folder;
    }

    public void Dispose()
    {
        Engine.Dispose();
        Diagnostics.Dispose();
        Api.Dispose();
        Store.Dispose();
        try { Directory.Delete(Root, true); }
        catch (IOException) { }
    }
}
