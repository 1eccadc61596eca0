/*
 * Talks to the backup server over one shared HttpClient: it registers a device with credentials,
 * reads status, posts diagnostic events and uploads files. Every call except registration sends a
 * bearer token. An upload goes as one streamed request when the file fits the direct limit.
 * Otherwise it is split into chunks, and the server is first asked which chunk indexes it already
 * holds so those can be skipped. Each upload request is retried up to three times. Failures become
 * HttpRequestException carrying the server's message and its status code in Data.
 */
namespace CyreVia.Backup.Core;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

public sealed class CyreViaApi : IDisposable
{
    /// <summary>
    /// Applies only when reading responses; request bodies are serialized without these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;
    /// <summary>
    /// The 15-minute timeout covers each whole request, including the entire body of a direct
    /// upload. A supplied handler is disposed together with the client.
    /// </summary>
    public CyreViaApi(HttpMessageHandler? handler = null) { _http = handler == null ? new() : new(handler); _http.Timeout = TimeSpan.FromMinutes(15); _http.DefaultRequestHeaders.UserAgent.ParseAdd("CyreViaBackup/1.3"); }
    /// <summary>
    /// Sends no bearer token. The anonymous object's property names become the JSON keys as
    /// written, so device_name and install_id keep their underscores.
    /// </summary>
    public async Task<DeviceRegistrationResponse> RegisterAsync(string serverUrl,string username,string password,string deviceName,string installId,CancellationToken cancellationToken){using var request=new HttpRequestMessage(HttpMethod.Post,BuildUri(serverUrl,"/api/backup/device/register")){Content=JsonContent.Create(new{username,password,device_name=deviceName,install_id=installId})};request.Headers.TryAddWithoutValidation("X-Requested-With","FamilyHub");using var response=await _http.SendAsync(request,cancellationToken).ConfigureAwait(false);return await ReadJsonAsync<DeviceRegistrationResponse>(response,cancellationToken).ConfigureAwait(false);}
    public async Task<BackupServerStatus> StatusAsync(string serverUrl,string token,CancellationToken cancellationToken){using var request=Authorized(HttpMethod.Get,BuildUri(serverUrl,"/api/backup/status"),token);using var response=await _http.SendAsync(request,cancellationToken).ConfigureAwait(false);return await ReadJsonAsync<BackupServerStatus>(response,cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// An empty collection returns without any request. Otherwise the events are wrapped in an
    /// object under "events".
    /// </summary>
    public async Task SendDiagnosticsAsync(string serverUrl,string token,IReadOnlyCollection<ClientDiagnosticEvent> events,CancellationToken cancellationToken){if(events.Count==0)return;using var request=Authorized(HttpMethod.Post,BuildUri(serverUrl,"/api/backup/logs"),token);request.Content=JsonContent.Create(new{events});using var response=await _http.SendAsync(request,cancellationToken).ConfigureAwait(false);await EnsureSuccessAsync(response,cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// Files at or below directLimit go in one request. For example, with a 5 MiB limit a 5 MiB
    /// file goes direct and a file one byte larger is chunked.
    /// </summary>
    public async Task UploadAsync(string serverUrl,string token,BackupFolder folder,FileInfo file,long directLimit,int chunkSize,Action<long,long>? progress,CancellationToken cancellationToken)
    { var rel=BackupRules.RelativePath(folder,file); if(file.Length<=directLimit){await UploadDirectAsync(serverUrl,token,folder,rel,file,progress,cancellationToken);return;} await UploadChunksAsync(serverUrl,token,folder,rel,file,chunkSize,progress,cancellationToken);}
    /// <summary>
    /// The file is reopened inside each attempt so a retry resends from the start. Shared read,
    /// write and delete access lets it be read while other processes hold it. Progress is reported
    /// once, only after success.
    /// </summary>
    private async Task UploadDirectAsync(string serverUrl,string token,BackupFolder folder,string relativePath,FileInfo file,Action<long,long>? progress,CancellationToken cancellationToken){var query=Query(folder,relativePath,file);await RetryAsync(async()=>{using var stream=new FileStream(file.FullName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,1048576,true);using var content=new StreamContent(stream,1048576);content.Headers.ContentType=new("application/octet-stream");using var request=Authorized(HttpMethod.Post,BuildUri(serverUrl,"/api/backup/upload?"+query),token);request.Content=content;using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);progress?.Invoke(file.Length,file.Length);},cancellationToken);}
    private async Task UploadChunksAsync(string serverUrl,string token,BackupFolder folder,string relativePath,FileInfo file,int configuredChunkSize,Action<long,long>? progress,CancellationToken cancellationToken)
    { var chunkSize=Math.Clamp(configuredChunkSize,1048576,33554432); var totalChunks=checked((int)Math.Ceiling((double)file.Length/chunkSize)); var uploadId=BackupRules.StableUploadId(folder,relativePath,file); var common=Query(folder,relativePath,file,new Dictionary<string,string>{["upload_id"]=uploadId,["total"]=totalChunks.ToString(),["total_size"]=file.Length.ToString()});
      // The status lookup itself is not retried. The indexes it returns are the chunks the server
      // already has.
      using var statusRequest=Authorized(HttpMethod.Get,BuildUri(serverUrl,"/api/backup/upload-status?"+common),token);using var statusResponse=await _http.SendAsync(statusRequest,cancellationToken);var status=await ReadJsonAsync<UploadStatusResponse>(statusResponse,cancellationToken);var received=status.Received.ToHashSet();
      // One file handle and one buffer serve every chunk.
      using var source=new FileStream(file.FullName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,1048576,true);var buffer=new byte[chunkSize];
      for(var index=0;index<totalChunks;index++)
      { cancellationToken.ThrowIfCancellationRequested(); var offset=(long)index*chunkSize;var count=(int)Math.Min(chunkSize,file.Length-offset); if(received.Contains(index)){progress?.Invoke(offset+count,file.Length);continue;} source.Position=offset;await source.ReadExactlyAsync(buffer.AsMemory(0,count),cancellationToken);var bytes=buffer.AsSpan(0,count).ToArray();var chunkQuery=$"{common}&index={index}";
        await RetryAsync(async()=>{using var content=new ByteArrayContent(bytes);content.Headers.ContentType=new("application/octet-stream");using var request=Authorized(HttpMethod.Post,BuildUri(serverUrl,"/api/backup/upload-chunk?"+chunkQuery),token);request.Content=content;using var response=await _http.SendAsync(request,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);},cancellationToken);progress?.Invoke(offset+count,file.Length);}}
    /// <summary>
    /// Keys in extra override base keys of the same name. Backslashes become slashes, mtime is Unix
    /// milliseconds, and keys and values are percent-escaped.
    /// </summary>
    private static string Query(BackupFolder folder,string relativePath,FileInfo file,IReadOnlyDictionary<string,string>? extra=null){var values=new Dictionary<string,string>{["root"]=BackupRules.SafeLabel(folder.Label),["relative_path"]=relativePath.Replace('\\','/'),["mtime"]=new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds().ToString()};if(extra!=null)foreach(var pair in extra)values[pair.Key]=pair.Value;return string.Join("&",values.Select(pair=>Uri.EscapeDataString(pair.Key)+"="+Uri.EscapeDataString(pair.Value)));}
    private static HttpRequestMessage Authorized(HttpMethod method,Uri uri,string token){return new(method,uri){Headers={Authorization=new AuthenticationHeaderValue("Bearer",token)}};}
    private static Uri BuildUri(string serverUrl,string path)=>new(serverUrl.TrimEnd('/')+path,UriKind.Absolute);
    /// <summary>
    /// A JSON null body deserializes to null and is turned into an exception.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response,CancellationToken cancellationToken){await EnsureSuccessAsync(response,cancellationToken);return await response.Content.ReadFromJsonAsync<T>(JsonOptions,cancellationToken) ?? throw new InvalidOperationException("Resposta vazia do CyreVia.");}
    /// <summary>
    /// A JSON body with an "error" property supplies the message, a non-JSON body is kept as is,
    /// and an empty one becomes "HTTP 404"-style text.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response,CancellationToken cancellationToken){if(response.IsSuccessStatusCode)return;var body=await response.Content.ReadAsStringAsync(cancellationToken);try{using var document=JsonDocument.Parse(body);if(document.RootElement.TryGetProperty("error",out var error))body=error.GetString()??body;}catch(JsonException){}throw new HttpRequestException(string.IsNullOrWhiteSpace(body)?$"HTTP {(int)response.StatusCode}":body){Data={["StatusCode"]=response.StatusCode}};}
    /// <summary>
    /// Attempts wait 1 s and then 2 s (2^0, 2^1), with no wait after the third. Non-success
    /// statuses are retried as well. A cancelled token ends retries because the delay throws.
    /// </summary>
    private static async Task RetryAsync(Func<Task> action,CancellationToken cancellationToken){Exception? last=null;for(var attempt=0;attempt<3;attempt++){try{await action();return;}catch(Exception ex) when(ex is IOException or HttpRequestException or TaskCanceledException){last=ex;if(attempt==2)break;await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2,attempt)),cancellationToken);}}throw last ?? new IOException("O envio falhou.");}
    public void Dispose()=>_http.Dispose();
}

/// <summary>
/// net48's HttpRequestException has no StatusCode; EnsureSuccessAsync keeps it in Data, and this
/// reads it back so callers can match on it as on current .NET.
/// </summary>
public static class HttpRequestExceptionStatus
{
    extension(HttpRequestException error)
    {
        // Yields null when Data has no StatusCode entry, as for exceptions not raised by
        // EnsureSuccessAsync.
        public System.Net.HttpStatusCode? StatusCode => error.Data["StatusCode"] as System.Net.HttpStatusCode?;
    }
}
