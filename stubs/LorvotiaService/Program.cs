// Stand-in for the Lorvotia file service, used for local runs and tests of the desktop sync client.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var cfg = builder.Configuration.GetSection("Stub");
var driveId = cfg.GetValue<Guid>("DriveId");
var refreshToken = cfg["RefreshToken"];
var tokenLifetime = TimeSpan.FromSeconds(cfg.GetValue<int>("TokenLifetimeSeconds"));
string bucket = cfg["Bucket"], s3Endpoint = cfg["S3Endpoint"].TrimEnd('/'), s3Region = cfg["S3Region"];
string s3Key = cfg["S3AccessKeyId"], s3Secret = cfg["S3SecretAccessKey"];
var userId = new Guid("0b9a7c1e-5d2f-4e8a-b3c6-1f2e3d4c5b6a");
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "cert.pem"), Path.Combine(AppContext.BaseDirectory, "key.pem"));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, cfg.GetValue<int>("Port"), l => l.UseHttps(cert)));

var app = builder.Build();
var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Stub");
var http = new HttpClient();
var gate = new object();
var sendGate = new SemaphoreSlim(1);
var sockets = new ConcurrentDictionary<WebSocket, byte>();
var tokens = new Dictionary<string, DateTime>();
var folders = new Dictionary<Guid, Folder> { [driveId] = new Folder { Id = driveId, Name = "", Created = DateTime.UtcNow } };
var files = new Dictionary<Guid, FileEntry>();
var uploads = new Dictionary<Guid, Upload>();

string NewToken()
{
    var t = Guid.NewGuid().ToString("N");
    lock (gate) tokens[t] = DateTime.UtcNow + tokenLifetime;
    return t;
}

app.Use(async (ctx, next) =>
{
    await next();
    log.LogInformation("{Method} {Path} {Status}", ctx.Request.Method, ctx.Request.Path, ctx.Response.StatusCode);
});
app.Use(async (ctx, next) =>
{
    ctx.Response.OnStarting(() =>
    {
        if (ctx.Response.StatusCode == 200) ctx.Response.Headers["X-Token"] = NewToken();
        return Task.CompletedTask;
    });
    string auth = ctx.Request.Headers.Authorization, t = ctx.Request.Query["token"];
    if (auth != null && auth.StartsWith("token ")) t = auth[6..];
    bool ok;
    lock (gate) ok = t != null && tokens.TryGetValue(t, out var exp) && exp > DateTime.UtcNow;
    if (ok || ctx.Request.Path == "/auth/v1/login") await next();
    else ctx.Response.StatusCode = 401;
});
app.UseWebSockets();

object FolderJson(Folder f) => new { id = f.Id, name = f.Name, created = f.Created };
object FileJson(FileEntry f) => new { id = f.Id, name = f.Name, created = f.Created, activeVersion = new { id = f.Active.Id, timeCreated = f.Active.TimeCreated, size = f.Active.Size } };
List<Folder> Chain(Guid folderId)
{
    var chain = new List<Folder>();
    for (Guid? id = folderId; id != null; id = folders[id.Value].Parent) chain.Insert(0, folders[id.Value]);
    return chain;
}
object Crumbs(Guid? parent) => parent == null ? new object[0] : Chain(parent.Value).Select((f, i) => new { type = 1, id = f.Id, depth = i, name = f.Name }).ToArray();
object BrowseFolder(Folder f) => new
{
    folder = FolderJson(f),
    breadcrumbs = Crumbs(f.Parent),
    folders = folders.Values.Where(c => c.Parent == f.Id).Select(FolderJson).ToArray(),
    files = files.Values.Where(c => c.Parent == f.Id).Select(FileJson).ToArray(),
};
object BrowseFile(FileEntry f) => new { file = FileJson(f), breadcrumbs = Crumbs(f.Parent) };
bool Taken(Guid parent, string name, Guid self = default) =>
    folders.Values.Any(f => f.Parent == parent && f.Name == name) || files.Values.Any(f => f.Parent == parent && f.Name == name && f.Id != self);
object Ev(string type, Guid id, bool removed = false) =>
    removed ? new { type, @event = "removed", id, removeAction = "delete" } : new { type, @event = "changed", id };
// Walks names below start, creating missing folders; null when start is unknown or a name is a file.
Guid? EnsurePath(Guid start, IEnumerable<string> names, List<object> ev)
{
    if (!folders.ContainsKey(start)) return null;
    foreach (var name in names ?? [])
    {
        var next = folders.Values.FirstOrDefault(f => f.Parent == start && f.Name == name);
        if (next == null)
        {
            if (files.Values.Any(f => f.Parent == start && f.Name == name)) return null;
            next = new Folder { Id = Guid.NewGuid(), Parent = start, Name = name, Created = DateTime.UtcNow };
            folders[next.Id] = next;
            ev.Add(Ev("folder", next.Id));
        }
        start = next.Id;
    }
    return start;
}
async Task<IResult> Change(Func<List<object>, IResult> action)
{
    var ev = new List<object>();
    IResult result;
    lock (gate) result = action(ev);
    await sendGate.WaitAsync();
    try
    {
        foreach (var msg in ev.Select(e => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(e, JsonSerializerOptions.Web))))
            foreach (var ws in sockets.Keys)
                try { await ws.SendAsync(msg, WebSocketMessageType.Text, true, default); }
                catch (Exception) { sockets.TryRemove(ws, out _); }
    }
    finally { sendGate.Release(); }
    return result;
}

app.MapPost("/auth/v1/login", (LoginRequest r) => r?.Credential?.Refresh == refreshToken
    ? Results.Ok(new { status = "ok", result = new { userId, token = NewToken() } })
    : Results.StatusCode(401));

app.MapGet("/file/v1/folder/{drive}/{folderId}/{depth}", (Guid drive, Guid folderId, int depth) =>
{
    lock (gate) return drive == driveId && folders.TryGetValue(folderId, out var f) ? Results.Ok(BrowseFolder(f)) : Results.NotFound();
});

app.MapGet("/file/v1/file/{drive}/{fileId}", (Guid drive, Guid fileId) =>
{
    lock (gate) return drive == driveId && files.TryGetValue(fileId, out var f) ? Results.Ok(BrowseFile(f)) : Results.NotFound();
});

app.MapPost("/file/v1/folder", (CreateFolderRequest r) => Change(ev =>
{
    var parent = EnsurePath(r.ParentFolderId, r.Path, ev);
    if (parent == null) return folders.ContainsKey(r.ParentFolderId) ? Results.Conflict() : Results.NotFound();
    if (Taken(parent.Value, r.FolderName)) return Results.Conflict();
    var f = new Folder { Id = Guid.NewGuid(), Parent = parent, Name = r.FolderName, Created = DateTime.UtcNow };
    folders[f.Id] = f;
    ev.Add(Ev("folder", f.Id));
    return Results.Ok(new { folderId = f.Id, browse = BrowseFolder(f) });
}));

app.MapPost("/file/v1/file/move", (MoveFileRequest r) => Change(ev =>
{
    if (!files.TryGetValue(r.SourceFileId, out var f)) return Results.NotFound();
    if (r.Path == null || r.Path.Length == 0) return Results.BadRequest();
    var parent = EnsurePath(r.TargetFolderId, r.Path[..^1], ev);
    if (parent == null) return folders.ContainsKey(r.TargetFolderId) ? Results.Conflict() : Results.NotFound();
    if (Taken(parent.Value, r.Path[^1], f.Id)) return Results.Conflict();
    f.Parent = parent.Value;
    f.Name = r.Path[^1];
    ev.Add(Ev("file", f.Id));
    return Results.Ok(new { fileId = f.Id, fileName = f.Name, browse = BrowseFile(f) });
}));

app.MapPost("/file/v1/file/delete", (DeleteFileRequest r) => Change(ev =>
{
    if (!files.TryGetValue(r.FileId, out var f)) return Results.NotFound();
    if (r.Expectation?.ActiveFileVersionId != f.Active.Id) return Results.Conflict();
    files.Remove(f.Id);
    ev.Add(Ev("file", f.Id, true));
    return Results.Ok(new { });
}));

app.MapPost("/file/v1/folder/delete", (DeleteFolderRequest r) => Change(ev =>
{
    if (!folders.ContainsKey(r.FolderId)) return Results.NotFound();
    if (r.FolderId == driveId) return Results.BadRequest();
    var subtree = folders.Values.Where(f => Chain(f.Id).Any(a => a.Id == r.FolderId)).ToList();
    var subFiles = files.Values.Where(f => subtree.Any(d => d.Id == f.Parent)).ToList();
    var expected = r.Expectation?.Files?.Select(e => e.ActiveFileVersionId).ToHashSet() ?? [];
    if (subFiles.Any(f => !expected.Contains(f.Active.Id))) return Results.Conflict();
    foreach (var f in subFiles) { files.Remove(f.Id); ev.Add(Ev("file", f.Id, true)); }
    foreach (var f in subtree) { folders.Remove(f.Id); ev.Add(Ev("folder", f.Id, true)); }
    return Results.Ok(new { });
}));

app.Map("/file/v1/subscription", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    sockets[ws] = 0;
    try
    {
        var buffer = new byte[4096];
        while ((await ws.ReceiveAsync(buffer, ctx.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
    }
    catch (Exception) { }
    finally { sockets.TryRemove(ws, out _); }
});

app.MapPost("/transfer/v2/prepareupload", (PrepareUploadRequest r) =>
{
    var id = Guid.NewGuid();
    lock (gate)
    {
        if (!folders.ContainsKey(r.DestinationFolderId)) return Results.NotFound();
        uploads[id] = new Upload(r.DestinationFolderId, r.Path ?? [], r.Name);
    }
    var validUntil = DateTimeOffset.UtcNow.Add(tokenLifetime).ToUnixTimeSeconds();
    return Results.Ok(new { uploadId = id, validUntil, accessKeyId = s3Key, secretAccessKey = s3Secret, sessionToken = "stand-in-session", bucket, objectKey = $"uploads/{id}", awsRegion = s3Region });
});

app.MapPost("/transfer/v2/finishupload", async (FinishUploadRequest r) =>
{
    lock (gate) if (!uploads.ContainsKey(r.UploadId)) return Results.NotFound();
    var key = $"uploads/{r.UploadId}";
    using var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, $"{s3Endpoint}/{bucket}/{key}"));
    if (!head.IsSuccessStatusCode) return Results.Conflict();
    var size = head.Content.Headers.ContentLength ?? 0;
    return await Change(ev =>
    {
        if (!uploads.Remove(r.UploadId, out var u)) return Results.NotFound();
        var parent = EnsurePath(u.FolderId, u.Path, ev);
        if (parent == null) return folders.ContainsKey(u.FolderId) ? Results.Conflict() : Results.NotFound();
        if (folders.Values.Any(f => f.Parent == parent && f.Name == u.Name)) return Results.Conflict();
        var file = files.Values.FirstOrDefault(f => f.Parent == parent && f.Name == u.Name);
        var now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (file == null)
        {
            file = new FileEntry { Id = Guid.NewGuid(), Parent = parent.Value, Name = u.Name, Created = DateTime.UtcNow };
            files[file.Id] = file;
        }
        else now = Math.Max(now, file.Active.TimeCreated + 1);
        var version = new FileVersion(Guid.NewGuid(), now, size, key);
        file.Versions.Add(version);
        ev.Add(Ev("file", file.Id));
        return Results.Ok(new
        {
            creatorId = userId, creationDate = now, fileName = file.Name, fileId = file.Id, fileVersionId = version.Id, size,
            path = Chain(parent.Value).Select(f => new { id = f.Id, name = f.Name }).ToArray(),
        });
    });
});

app.MapPost("/transfer/v2/cancelupload", (CancelUploadRequest r) =>
{
    lock (gate) uploads.Remove(r.UploadId);
    return Results.Ok(new { });
});

app.MapGet("/transfer/v2/filedownload/{drive}/{versionId}", (Guid drive, Guid versionId) =>
{
    lock (gate)
    {
        var file = drive == driveId ? files.Values.FirstOrDefault(f => f.Versions.Any(v => v.Id == versionId)) : null;
        if (file == null) return Results.NotFound();
        return Results.Ok(new { accessKeyId = s3Key, secretAccessKey = s3Secret, sessionToken = "stand-in-session", bucket, awsRegion = s3Region, objectKey = file.Versions.First(v => v.Id == versionId).ObjectKey, fileName = file.Name });
    }
});

app.Run();

class Folder { public Guid Id; public Guid? Parent; public string Name; public DateTime Created; }
class FileEntry
{
    public Guid Id; public Guid Parent; public string Name; public DateTime Created;
    public List<FileVersion> Versions = new();
    public FileVersion Active => Versions[^1];
}
record FileVersion(Guid Id, uint TimeCreated, long Size, string ObjectKey);
record Upload(Guid FolderId, string[] Path, string Name);
record LoginCredential(string Refresh);
record LoginRequest(string Type, LoginCredential Credential);
record CreateFolderRequest(Guid TeamId, Guid ParentFolderId, string[] Path, string FolderName);
record MoveFileRequest(Guid SourceTeamId, Guid SourceFileId, Guid TargetTeamId, Guid TargetFolderId, string[] Path);
record VersionExpectation(Guid ActiveFileVersionId);
record DeleteFileRequest(Guid FileId, Guid TeamId, VersionExpectation Expectation);
record FolderExpectation(VersionExpectation[] Files);
record DeleteFolderRequest(Guid TeamId, Guid FolderId, FolderExpectation Expectation);
record PrepareUploadRequest(Guid TeamId, Guid DestinationFolderId, string Name, string[] Path);
record FinishUploadRequest(Guid DriveId, Guid UploadId);
record CancelUploadRequest(Guid UploadId, Guid TeamId);
