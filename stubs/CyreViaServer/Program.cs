// Stand-in for the CyreVia server, for local runs of CyreVia Backup: it serves the six endpoints
// that CyreViaApi calls, with accounts, storage folder, direct limit and chunk size from the command
// line, e.g. --accounts ana:segredo --storage /tmp/cyrevia --direct-limit 65536 --chunk-size 1048576.
// Devices and their tokens are kept in <storage>/devices.json, sent files under
// <storage>/<user>/<device id>/<root>/<relative path>, client diagnostics in <storage>/client-logs.jsonl.
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var accounts = (app.Configuration["accounts"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
    .Select(account => account.Split(':', 2)).ToDictionary(pair => pair[0], pair => pair.ElementAtOrDefault(1) ?? "");
var storage = Path.GetFullPath(app.Configuration["storage"] ?? "cyrevia-storage");
var directLimit = app.Configuration.GetValue("direct-limit", 8L * 1024 * 1024);
var chunkSize = app.Configuration.GetValue("chunk-size", 8 * 1024 * 1024);
const long MaxChunkSize = 32 * 1024 * 1024;
var devicesPath = Path.Combine(storage, "devices.json");
var devices = File.Exists(devicesPath) ? JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(devicesPath))! : [];
var gate = new object();
Directory.CreateDirectory(storage);

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

Device? Authorize(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    lock (gate) return devices.Find(device => device.Token == header["Bearer ".Length..]);
}

object Info(Device device) => new { id = device.Id, device_name = device.DeviceName, backup_path = $"{device.Username}/{device.Id}" };

// The file the upload names, or null when root or relative_path would leave the device's folder.
string? Target(Device device, IQueryCollection query)
{
    var folder = Path.GetFullPath(Path.Combine(storage, device.Username, device.Id)) + Path.DirectorySeparatorChar;
    var target = Path.GetFullPath(Path.Combine(folder, query["root"].ToString(), query["relative_path"].ToString()));
    var root = Path.GetFullPath(Path.Combine(folder, query["root"].ToString())) + Path.DirectorySeparatorChar;
    return root.StartsWith(folder, StringComparison.Ordinal) && root != folder && target.StartsWith(root, StringComparison.Ordinal) ? target : null;
}

// Moves a finished file into place with the modified time the client sent.
void Place(string temporary, string target, IQueryCollection query)
{
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    File.Move(temporary, target, true);
    if (long.TryParse(query["mtime"], out var mtime))
        File.SetLastWriteTimeUtc(target, DateTimeOffset.FromUnixTimeMilliseconds(mtime).UtcDateTime);
}

// The folder holding the chunks of one upload, or null for an upload id that is not a plain name.
string? ChunkFolder(Device device, IQueryCollection query)
{
    var uploadId = query["upload_id"].ToString();
    return uploadId.Length > 0 && uploadId.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-')
        ? Path.Combine(storage, ".chunks", device.Id, uploadId) : null;
}

int[] Received(string chunks) => Directory.Exists(chunks)
    ? Directory.GetFiles(chunks).Select(Path.GetFileName).Select(name => int.TryParse(name, out var index) ? index : -1)
        .Where(index => index >= 0).Order().ToArray()
    : [];

app.MapPost("/api/backup/device/register", (RegisterRequest request) =>
{
    if (!accounts.TryGetValue(request.Username ?? "", out var password) || password != request.Password)
        return Error(401, "Utilizador ou password incorretos.");
    lock (gate)
    {
        var device = devices.Find(known => known.InstallId == request.InstallId && known.Username == request.Username);
        if (device is null)
        {
            device = new Device { Id = RandomNumberGenerator.GetHexString(12, true), Username = request.Username!, InstallId = request.InstallId ?? "" };
            devices.Add(device);
        }

        device.DeviceName = request.DeviceName ?? "";
        device.Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(devicesPath, JsonSerializer.Serialize(devices));
        return Results.Json(new { authenticated = true, username = device.Username, token = device.Token, device = Info(device) });
    }
});

app.MapGet("/api/backup/status", (HttpRequest request) => Authorize(request) is { } device
    ? Results.Json(new { ok = true, username = device.Username, device = Info(device), direct_limit = directLimit, chunk_size = chunkSize, max_chunk_size = MaxChunkSize })
    : Error(401, "Sessão inválida."));

app.MapPost("/api/backup/upload", async (HttpRequest request) =>
{
    if (Authorize(request) is not { } device) return Error(401, "Sessão inválida.");
    if (Target(device, request.Query) is not { } target) return Error(400, "Caminho inválido.");
    var temporary = Path.Combine(storage, $".upload-{Guid.NewGuid():N}");
    await using (var file = File.Create(temporary))
        await request.Body.CopyToAsync(file);
    Place(temporary, target, request.Query);
    return Results.Json(new { ok = true });
});

app.MapGet("/api/backup/upload-status", (HttpRequest request) =>
{
    if (Authorize(request) is not { } device) return Error(401, "Sessão inválida.");
    if (ChunkFolder(device, request.Query) is not { } chunks) return Error(400, "Envio inválido.");
    return Results.Json(new { ok = true, received = Received(chunks) });
});

app.MapPost("/api/backup/upload-chunk", async (HttpRequest request) =>
{
    if (Authorize(request) is not { } device) return Error(401, "Sessão inválida.");
    var chunks = ChunkFolder(device, request.Query);
    var target = Target(device, request.Query);
    if (chunks is null || target is null || !int.TryParse(request.Query["total"], out var total)
        || !long.TryParse(request.Query["total_size"], out var totalSize)
        || !int.TryParse(request.Query["index"], out var index) || index < 0 || index >= total)
        return Error(400, "Envio inválido.");
    Directory.CreateDirectory(chunks);
    var temporary = Path.Combine(chunks, $"{index}.{Guid.NewGuid():N}.part");
    await using (var file = File.Create(temporary))
        await request.Body.CopyToAsync(file);
    File.Move(temporary, Path.Combine(chunks, index.ToString()), true);
    lock (gate)
    {
        if (!Directory.Exists(chunks) || Received(chunks).Length < total) return Results.Json(new { ok = true, complete = false });
        var joined = Path.Combine(storage, $".upload-{Guid.NewGuid():N}");
        using (var output = File.Create(joined))
            for (var part = 0; part < total; part++)
                using (var input = File.OpenRead(Path.Combine(chunks, part.ToString())))
                    input.CopyTo(output);
        Directory.Delete(chunks, true);
        if (new FileInfo(joined).Length != totalSize)
        {
            File.Delete(joined);
            return Error(400, "O ficheiro juntado não tem o tamanho indicado.");
        }

        Place(joined, target, request.Query);
        return Results.Json(new { ok = true, complete = true });
    }
});

app.MapPost("/api/backup/logs", (HttpRequest request, LogsRequest logs) =>
{
    if (Authorize(request) is not { } device) return Error(401, "Sessão inválida.");
    lock (gate)
        File.AppendAllLines(Path.Combine(storage, "client-logs.jsonl"), (logs.Events ?? [])
            .Select(item => JsonSerializer.Serialize(new { username = device.Username, device_id = device.Id, @event = item })));
    return Results.Json(new { ok = true });
});

app.Run();

record RegisterRequest(string? Username, string? Password, string? DeviceName, string? InstallId);

record LogsRequest(List<JsonElement>? Events);

sealed class Device
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string InstallId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Token { get; set; } = "";
}
