// Stand-in for the Mivetia web API that ApiClient calls: an ASP.NET Core minimal API on this
// machine, with all data in memory. It also stands in for the Discord sign-in: there is one local
// account, and a started device pairing is approved for it at its first poll.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace Mivetia.Stubs;

public static class StubServer
{
    const long MaximumFileBytes = 1073741824L, QuotaBytes = 3_000_000_000L, MaximumThumbnailBytes = 4 * 1024 * 1024;

    public static void Main(string[] args) => Build(args.FirstOrDefault() ?? "http://127.0.0.1:5080").Run();

    /// <summary>Builds the server on the given address; port 0 lets the system pick a free one.</summary>
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url).ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(form => form.MultipartBodyLengthLimit = MaximumFileBytes + 1024 * 1024);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var store = new Store();

        // Every call but pairing and the capabilities needs a token that a pairing handed out.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            bool known;
            lock (store) known = store.Tokens.Contains(Token(context.Request));
            if (path is "/api/devices/start" or "/api/devices/poll" or "/api/health" || known) await next();
            else context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        });

        app.MapPost("/api/devices/start", () =>
        {
            var device = new Device(Id(), Id());
            lock (store) store.Devices.Add(device);
            return Results.Ok(new { device.DeviceId, device.DeviceSecret, VerificationUri = "https://mivetia.com/device?code=" + device.DeviceId, ExpiresIn = 600, Interval = 3 });
        });
        app.MapPost("/api/devices/poll", (Device poll) =>
        {
            lock (store)
            {
                // Each pairing hands out its token once; a second poll finds no pairing.
                if (store.Devices.RemoveAll(d => d == poll) == 0) return Fail(404, "Diese Geräteverbindung ist unbekannt oder abgelaufen.");
                var token = Id();
                store.Tokens.Add(token);
                return Results.Ok(new { Status = "approved", Token = token });
            }
        });
        app.MapPost("/api/devices/revoke", (HttpRequest request) =>
        {
            lock (store) store.Tokens.Remove(Token(request));
            return Results.Ok(new { });
        });
        app.MapGet("/api/health", () => Results.Ok(new { MaxFileBytes = MaximumFileBytes, PrivateUploads = true, FilesApiVersion = 1 }));
        app.MapGet("/api/me", () =>
        {
            lock (store)
                return Results.Ok(new
                {
                    User = new { Id = "1", Username = "mivetia-test", DisplayName = "Testkonto", AvatarUrl = "", IsUnlimited = false, UsedBytes = store.UsedBytes, QuotaBytes },
                    CsrfToken = Id()
                });
        });
        app.MapGet("/api/me/embed", () => { lock (store) return Results.Ok(new { store.Embed.Title, store.Embed.Description }); });
        app.MapPatch("/api/me/embed", (TextChange change) =>
        {
            if (TextError(change.Title, change.Description) is { } error) return error;
            lock (store) return Results.Ok(store.Embed = new(Blank(change.Title), Blank(change.Description)));
        });

        app.MapGet("/api/files", (HttpRequest request, int? page, int? limit, string? q, string? kind) =>
        {
            var size = Math.Clamp(limit ?? 24, 1, 100);
            var number = Math.Max(page ?? 1, 1);
            // Without a folderId every folder is searched; an empty one means the top level.
            var folder = request.Query.TryGetValue("folderId", out var value) ? Blank(value) : null;
            var all = !request.Query.ContainsKey("folderId");
            lock (store)
            {
                var found = store.Files.Where(f => (all || f.FolderId == folder)
                        && (string.IsNullOrEmpty(q) || f.Filename.Contains(q, StringComparison.OrdinalIgnoreCase))
                        && (string.IsNullOrEmpty(kind) || f.Kind == kind))
                    .OrderByDescending(f => f.CreatedAt).ToList();
                return Results.Ok(new { Items = found.Skip((number - 1) * size).Take(size).Select(store.View), Total = found.Count, Limit = size });
            }
        });
        app.MapPost("/api/files", async (HttpRequest request) =>
        {
            var key = request.Headers["Idempotency-Key"].ToString();
            if (key.Length == 0) return Fail(400, "Der Idempotency-Key fehlt.");
            if (!request.HasFormContentType) return Fail(400, "Es wurde keine Datei gesendet.");
            var form = await request.ReadFormAsync();
            var upload = form.Files["file"];
            if (upload is null) return Fail(400, "Es wurde keine Datei gesendet.");
            if (upload.Length > MaximumFileBytes) return Fail(413, "Eine Datei darf höchstens 1 GiB groß sein.");
            using var bytes = new MemoryStream();
            await upload.CopyToAsync(bytes);
            var folder = Blank(form["folderId"]);
            lock (store)
            {
                // A retried upload with the same key returns the file of the first attempt.
                if (store.Uploads.TryGetValue(key, out var earlier)) return Results.Ok(store.View(earlier));
                if (folder is not null && store.Folder(folder) is null) return Fail(404, "Der Zielordner existiert nicht.");
                if (store.UsedBytes + bytes.Length > QuotaBytes) return Fail(413, "Dein Speicherplatz ist voll.");
                if (!new FileExtensionContentTypeProvider().TryGetContentType(upload.FileName, out var type)) type = "application/octet-stream";
                var file = new StoredFile(Id(), bytes.ToArray(), type, type.Split('/')[0] is "image" or "video" or "audio" ? type.Split('/')[0] : "other", DateTime.UtcNow)
                    { Filename = Path.GetFileName(upload.FileName), FolderId = folder };
                store.Files.Add(file);
                store.Uploads[key] = file;
                return Results.Ok(store.View(file));
            }
        });
        app.MapPatch("/api/files/{id}", (string id, JsonElement change) =>
        {
            lock (store)
            {
                if (store.File(id) is not { } file) return Fail(404, "Die Datei existiert nicht.");
                if (change.TryGetProperty("filename", out var name))
                {
                    if (NameError(name.GetString()) is { } error) return error;
                    file.Filename = name.GetString()!.Trim();
                }
                if (change.TryGetProperty("folderId", out var folder))
                {
                    var target = Blank(folder.GetString());
                    if (target is not null && store.Folder(target) is null) return Fail(404, "Der Zielordner existiert nicht.");
                    file.FolderId = target;
                }
                return Results.Ok(store.View(file));
            }
        });
        app.MapDelete("/api/files/{id}", (string id) =>
        {
            lock (store)
            {
                if (store.Files.RemoveAll(f => f.Id == id) == 0) return Fail(404, "Die Datei existiert nicht.");
                store.Shares.RemoveAll(s => s.FileId == id);
                return Results.Ok(new { });
            }
        });
        app.MapGet("/api/files/{id}/thumbnail", (string id) =>
        {
            lock (store)
            {
                if (store.File(id) is not { } file) return Fail(404, "Die Datei existiert nicht.");
                var bytes = file.Bytes;
                // Only a stored image that the app can show as it is, recognised by its signature.
                var type = bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) ? "image/png"
                    : bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "image/jpeg"
                    : bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8) ? "image/webp" : null;
                if (type is null || bytes.Length > MaximumThumbnailBytes) return Fail(404, "Für diese Datei gibt es keine Bildvorschau.");
                return Results.Bytes(bytes, type);
            }
        });

        app.MapGet("/api/folders", () => { lock (store) return Results.Ok(new { Items = store.Folders.ToList() }); });
        app.MapPost("/api/folders", (FolderChange change) =>
        {
            if (NameError(change.Name) is { } error) return error;
            lock (store)
            {
                if (change.ParentId is not null && store.Folder(change.ParentId) is null) return Fail(404, "Der übergeordnete Ordner existiert nicht.");
                var folder = new Folder(Id(), change.Name!.Trim(), change.ParentId);
                store.Folders.Add(folder);
                return Results.Ok(folder);
            }
        });
        app.MapPatch("/api/folders/{id}", (string id, JsonElement change) =>
        {
            lock (store)
            {
                if (store.Folder(id) is not { } folder) return Fail(404, "Der Ordner existiert nicht.");
                if (change.TryGetProperty("name", out var name))
                {
                    if (NameError(name.GetString()) is { } error) return error;
                    folder = folder with { Name = name.GetString()!.Trim() };
                }
                if (change.TryGetProperty("parentId", out var parent))
                {
                    var target = parent.GetString();
                    if (target is not null && store.Folder(target) is null) return Fail(404, "Der Zielordner existiert nicht.");
                    // Walks up from the target: meeting the folder itself means it would move below itself.
                    for (var above = target; above is not null; above = store.Folder(above)!.ParentId)
                        if (above == id) return Fail(400, "Ein Ordner kann nicht in sich selbst verschoben werden.");
                    folder = folder with { ParentId = target };
                }
                store.Folders[store.Folders.FindIndex(f => f.Id == id)] = folder;
                return Results.Ok(folder);
            }
        });
        app.MapDelete("/api/folders/{id}", (string id) =>
        {
            lock (store)
            {
                if (store.Folder(id) is null) return Fail(404, "Der Ordner existiert nicht.");
                if (store.Files.Any(f => f.FolderId == id) || store.Folders.Any(f => f.ParentId == id)) return Fail(409, "Der Ordner ist nicht leer.");
                store.Folders.RemoveAll(f => f.Id == id);
                return Results.Ok(new { });
            }
        });

        app.MapGet("/api/files/{id}/shares", (string id) =>
        {
            lock (store)
                return store.File(id) is null ? Fail(404, "Die Datei existiert nicht.") : Results.Ok(new { Items = store.Shares.Where(s => s.FileId == id).ToList() });
        });
        app.MapPost("/api/files/{id}/shares", (string id, HttpRequest request, ShareRequest body) =>
        {
            if (body.Password is { Length: > 0 and < 4 }) return Fail(400, "Ein Passwort benötigt mindestens 4 Zeichen.");
            if (TextError(body.EmbedTitle, body.EmbedDescription) is { } error) return error;
            DateTime? expires = null;
            if (body.ExpiresAt is not null)
            {
                if (!DateTime.TryParse(body.ExpiresAt, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed)) return Fail(400, "Das Ablaufdatum ist ungültig.");
                expires = parsed;
            }
            var key = request.Headers["Idempotency-Key"].ToString();
            lock (store)
            {
                if (key.Length > 0 && store.ShareRequests.TryGetValue(key, out var earlier)) return Results.Ok(earlier);
                if (store.File(id) is null) return Fail(404, "Die Datei existiert nicht.");
                var shareId = Id();
                var share = new Share(shareId, id, $"{request.Scheme}://{request.Host}/s/{shareId}", !string.IsNullOrEmpty(body.Password), expires, DateTime.UtcNow, Blank(body.EmbedTitle), Blank(body.EmbedDescription), null, null);
                store.Shares.Add(share);
                if (key.Length > 0) store.ShareRequests[key] = share;
                return Results.Ok(share);
            }
        });
        app.MapPatch("/api/shares/{id}", (string id, TextChange change) =>
        {
            if (TextError(change.Title, change.Description) is { } error) return error;
            lock (store)
            {
                var index = store.Shares.FindIndex(s => s.Id == id && s.Revoked is null);
                if (index < 0) return Fail(404, "Die Freigabe existiert nicht.");
                return Results.Ok(store.Shares[index] = store.Shares[index] with { Title = Blank(change.Title), Description = Blank(change.Description) });
            }
        });
        app.MapDelete("/api/shares/{id}", (string id) =>
        {
            lock (store)
            {
                var index = store.Shares.FindIndex(s => s.Id == id && s.Revoked is null);
                if (index < 0) return Fail(404, "Die Freigabe existiert nicht.");
                store.Shares[index] = store.Shares[index] with { Revoked = DateTime.UtcNow };
                return Results.Ok(new { });
            }
        });
        return app;
    }

    static string Token(HttpRequest request) => request.Headers.Authorization.ToString().Replace("Bearer ", "");
    static string Id() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    static IResult Fail(int status, string detail) => Results.Json(new { detail }, statusCode: status);
    static IResult? NameError(string? name) => string.IsNullOrWhiteSpace(name) || name.Any(c => c is '/' or '\\' || char.IsControl(c)) ? Fail(400, "Bitte einen Namen ohne Schrägstriche oder Steuerzeichen eingeben.") : null;
    static IResult? TextError(string? title, string? description)
        => title?.Length > 120 ? Fail(400, "Der Titel darf höchstens 120 Zeichen lang sein.")
        : description?.Length > 300 ? Fail(400, "Die Beschreibung darf höchstens 300 Zeichen lang sein.") : null;

    record Device(string DeviceId, string DeviceSecret);
    record TextChange(string? Title, string? Description);
    record FolderChange(string? Name, string? ParentId);
    record ShareRequest(string? Password, string? ExpiresAt, string? EmbedTitle, string? EmbedDescription);
    record Folder(string Id, string Name, string? ParentId);
    record Share(string Id, string FileId, string Url, bool HasPassword, DateTime? ExpiresAt, DateTime CreatedAt, string? Title, string? Description, DateTime? Revoked, int? MaximumViews);
    sealed class StoredFile(string id, byte[] bytes, string contentType, string kind, DateTime createdAt)
    {
        public readonly string Id = id, ContentType = contentType, Kind = kind;
        public readonly byte[] Bytes = bytes;
        public readonly DateTime CreatedAt = createdAt;
        public required string Filename;
        public string? FolderId;
    }

    sealed class Store
    {
        public readonly List<Device> Devices = [];
        public readonly HashSet<string> Tokens = [];
        public readonly List<StoredFile> Files = [];
        public readonly List<Folder> Folders = [];
        public readonly List<Share> Shares = [];
        public readonly Dictionary<string, StoredFile> Uploads = [];
        public readonly Dictionary<string, Share> ShareRequests = [];
        public TextChange Embed = new(null, null);
        public long UsedBytes => Files.Sum(f => (long)f.Bytes.Length);
        public StoredFile? File(string id) => Files.Find(f => f.Id == id);
        public Folder? Folder(string id) => Folders.Find(f => f.Id == id);
        public object View(StoredFile file) => new
        {
            file.Id, file.Filename, SizeBytes = file.Bytes.Length, file.ContentType, file.Kind, file.FolderId, file.CreatedAt,
            IsLegacyPublic = false, ActiveShares = Shares.Where(s => s.FileId == file.Id && s.Revoked is null).ToList()
        };
    }
}
