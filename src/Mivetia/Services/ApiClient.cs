/*
 * Wraps one HttpClient for the app's server API. Each typed method builds an HttpRequestMessage
 * for an endpoint and hands it to Read, which sets a time limit, turns non-success statuses into
 * ApiException with a German message or the server's "detail" text, and deserializes the JSON
 * body. Authentication is the bearer header on the shared client: SetToken sets or clears it, and
 * RememberToken and ForgetToken also save or clear it through TokenVault. Thumbnail and UploadFile
 * leave the plain JSON path. The first streams a capped image into memory, and the second sends a
 * multipart upload with progress and an idempotency key.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Mivetia.Services;

public record MeResponse(UserInfo User, string CsrfToken);
/// <summary>
/// Returned by StartPairing; Poll sends back only DeviceId and DeviceSecret from it.
/// </summary>
public record DeviceStart(string DeviceId, string DeviceSecret, string VerificationUri, int ExpiresIn, int Interval);
public record DevicePoll(string Status, string? Token);

public sealed class ApiClient : IDisposable
{
    public const string Website = "https://share.example";
    private readonly HttpClient _http;
    /// <summary>
    /// 1073741824 is 2^30 bytes, the 1 GiB upper bound UploadFile checks before building any
    /// request.
    /// </summary>
    public const long MaximumFileBytes = 1073741824L;
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so new { device.DeviceId }
    /// goes out as "deviceId".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// True as soon as a bearer header is set; the token itself is not checked with the server
    /// here.
    /// </summary>
    public bool IsAuthenticated => _http.DefaultRequestHeaders.Authorization is not null;

    /// <summary>
    /// The public path turns off redirects and cookies and loads any saved token; the internal
    /// constructor accepts another handler and skips the vault unless asked.
    /// </summary>
    public ApiClient(string server = Website) : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, true, server) { }
    internal ApiClient(HttpMessageHandler handler, bool loadSavedToken = false, string server = Website)
    {
        // The client-wide timeout is infinite because each call sets its own deadline through a
        // linked cancellation source: 90 seconds by default, 30 for thumbnails and 2 hours for
        // uploads.
        _http = new HttpClient(handler) { BaseAddress = new Uri(server), Timeout = Timeout.InfiniteTimeSpan };
        // SetToken treats a null or empty saved value as no token, so the client starts
        // unauthenticated.
        if (loadSavedToken) SetToken(TokenVault.Load());
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Mivetia/1.1 (Windows)");
    }

    /// <summary>
    /// Null or empty removes the Authorization header; any other value is sent as "Bearer
    /// &lt;token&gt;" on every later request from this client.
    /// </summary>
    public void SetToken(string? token)
        => _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);

    public void RememberToken(string token)
    {
        // Saving comes first, so if the vault throws, the header is left as it was.
        TokenVault.Save(token);
        SetToken(token);
    }

    public void ForgetToken()
    {
        TokenVault.Clear();
        SetToken(null);
    }

    public Task<MeResponse> Me(CancellationToken cancellation = default)
        => Read<MeResponse>(new HttpRequestMessage(HttpMethod.Get, "/api/me"), cancellation);

    public Task<DeviceStart> StartPairing(CancellationToken cancellation = default)
        => Read<DeviceStart>(new HttpRequestMessage(HttpMethod.Post, "/api/devices/start"), cancellation);

    public Task<DevicePoll> Poll(DeviceStart device, CancellationToken cancellation)
        => Read<DevicePoll>(new HttpRequestMessage(HttpMethod.Post, "/api/devices/poll") { Content = JsonContent.Create(new { device.DeviceId, device.DeviceSecret }, options: Json) }, cancellation);

    public async Task Revoke()
    {
        // The local token is forgotten only after the server accepts the revoke; an ApiException
        // from Read leaves it in place.
        await Read<JsonElement>(new HttpRequestMessage(HttpMethod.Post, "/api/devices/revoke"));
        ForgetToken();
    }

    /// <summary>
    /// Read takes ownership of the request and disposes it, so callers must not reuse it.
    /// </summary>
    private async Task<T> Read<T>(HttpRequestMessage request, CancellationToken cancellation = default, TimeSpan? timeout = null)
    {
        // Linking the caller's token with a deadline ends the call on whichever fires first;
        // reassigning cancellation makes every later await, body reading included, use the bounded
        // token.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        bounded.CancelAfter(timeout ?? TimeSpan.FromSeconds(90));
        cancellation = bounded.Token;
        using (request)
        {
            // ResponseHeadersRead returns once headers arrive, so the body reads below still run
            // under the same deadline.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            if (!response.IsSuccessStatusCode)
            {
                // 401 and 429 get fixed texts; any other status falls through, e.g. 500 gives "Der
                // Server antwortet mit Fehler 500."
                var message = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "Bitte verbinde dein Discord-Konto erneut.",
                    HttpStatusCode.TooManyRequests => "Zu viele Anfragen. Bitte warte kurz und versuche es erneut.",
                    _ => $"Der Server antwortet mit Fehler {(int)response.StatusCode}."
                };
                // A JSON body with a string "detail" replaces the message; a body that isn't JSON
                // raises JsonException, which is swallowed so the status-based text stands.
                try
                {
                    var error = await response.Content.ReadFromJsonAsync<JsonElement>(cancellation);
                    if (error.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String) message = detail.GetString() ?? message;
                }
                catch (JsonException) { }
                throw new ApiException(message, response.StatusCode);
            }
            // A body that deserializes to null becomes an ApiException with no status.
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellation) ?? throw new ApiException("Die Serverantwort ist unvollständig.");
        }
    }

    public void Dispose() => _http.Dispose();

    public Task<FileCapabilities> Capabilities(CancellationToken cancellation = default)
        => Read<FileCapabilities>(new HttpRequestMessage(HttpMethod.Get, "/api/health"), cancellation);

    /// <summary>
    /// Page size is fixed at 24, and q and kind are always sent even when empty. folderId is
    /// appended only when allFolders is false, with null sent empty. For example, page 2, search "a
    /// b" and allFolders true give "/api/files?page=2&amp;limit=24&amp;q=a%20b&amp;kind=".
    /// </summary>
    public Task<FilePage> Files(string folderId, int page = 1, string search = "", string kind = "", bool allFolders = false)
        => Read<FilePage>(new HttpRequestMessage(HttpMethod.Get, $"/api/files?page={page}&limit=24&q={Uri.EscapeDataString(search)}&kind={Uri.EscapeDataString(kind)}{(allFolders ? "" : "&folderId=" + Uri.EscapeDataString(folderId ?? ""))}"));

    public Task<FolderPage> Folders() => Read<FolderPage>(new HttpRequestMessage(HttpMethod.Get, "/api/folders"));

    /// <summary>
    /// A null parentId is serialized as JSON null rather than left out.
    /// </summary>
    public Task<RemoteFolder> CreateFolder(string name, string? parentId) => Read<RemoteFolder>(new HttpRequestMessage(HttpMethod.Post, "/api/folders") { Content = JsonContent.Create(new { name, parentId }, options: Json) });

    public Task<RemoteFolder> RenameFolder(string id, string name) => Read<RemoteFolder>(new HttpRequestMessage(HttpMethod.Patch, "/api/folders/" + Uri.EscapeDataString(id)) { Content = JsonContent.Create(new { name }, options: Json) });

    /// <summary>
    /// Shares the PATCH endpoint with RenameFolder; each sends only the one field it changes.
    /// </summary>
    public Task<RemoteFolder> MoveFolder(string id, string? parentId) => Read<RemoteFolder>(new HttpRequestMessage(HttpMethod.Patch, "/api/folders/" + Uri.EscapeDataString(id)) { Content = JsonContent.Create(new { parentId }, options: Json) });

    /// <summary>
    /// The JSON reply is read and discarded; only a success status matters.
    /// </summary>
    public async Task DeleteFolder(string id) => await Read<JsonElement>(new HttpRequestMessage(HttpMethod.Delete, "/api/folders/" + Uri.EscapeDataString(id)));

    public Task<RemoteFile> RenameFile(string id, string filename) => Read<RemoteFile>(new HttpRequestMessage(HttpMethod.Patch, "/api/files/" + Uri.EscapeDataString(id)) { Content = JsonContent.Create(new { filename }, options: Json) });

    /// <summary>
    /// Same PATCH endpoint as RenameFile, sending only folderId.
    /// </summary>
    public Task<RemoteFile> MoveFile(string id, string folderId) => Read<RemoteFile>(new HttpRequestMessage(HttpMethod.Patch, "/api/files/" + Uri.EscapeDataString(id)) { Content = JsonContent.Create(new { folderId }, options: Json) });

    public async Task DeleteFile(string id) => await Read<JsonElement>(new HttpRequestMessage(HttpMethod.Delete, "/api/files/" + Uri.EscapeDataString(id)));

    public Task<SharePage> Shares(string id) => Read<SharePage>(new HttpRequestMessage(HttpMethod.Get, "/api/files/" + Uri.EscapeDataString(id) + "/shares"));

    public Task<EmbedPreferences> EmbedDefaults() => Read<EmbedPreferences>(new HttpRequestMessage(HttpMethod.Get, "/api/me/embed"));

    public Task<EmbedPreferences> SaveEmbedDefaults(string title, string description)
        => Read<EmbedPreferences>(new HttpRequestMessage(HttpMethod.Patch, "/api/me/embed") { Content = JsonContent.Create(new { title, description }, options: Json) });

    public Task<RemoteShare> Share(string id, string? password, DateTimeOffset? expiresAt, string? title = null, string? description = null, string? requestId = null, CancellationToken cancellation = default)
    {
        // expiresAt is converted to UTC with six fractional digits and a literal Z, so 14:30:00 at
        // +02:00 is sent as "…T12:30:00.000000Z"; null stays null.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/files/" + Uri.EscapeDataString(id) + "/shares")
        {
            Content = JsonContent.Create(new
            {
                password,
                expiresAt = expiresAt?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture),
                embedTitle = title,
                embedDescription = description
            }, options: Json)
        };
        // The Idempotency-Key header is added only when a requestId is given.
        if (requestId is not null) request.Headers.Add("Idempotency-Key", requestId);
        return Read<RemoteShare>(request, cancellation);
    }

    public Task<RemoteShare> UpdateShareEmbed(string id, string title, string description)
        => Read<RemoteShare>(new HttpRequestMessage(HttpMethod.Patch, "/api/shares/" + Uri.EscapeDataString(id)) { Content = JsonContent.Create(new { title, description }, options: Json) });

    public async Task RevokeShare(string id) => await Read<JsonElement>(new HttpRequestMessage(HttpMethod.Delete, "/api/shares/" + Uri.EscapeDataString(id)));

    public async Task<byte[]> Thumbnail(string id, CancellationToken cancellation)
    {
        // The thumbnail has its own 30-second limit, linked to the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        cancellation = timeout.Token;
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/files/" + Uri.EscapeDataString(id) + "/thumbnail");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (!response.IsSuccessStatusCode)
            throw new ApiException("Die Bildvorschau konnte nicht geladen werden.", response.StatusCode);
        // Rejects up front a declared length over 4 MiB or a type other than JPEG, PNG or WebP; a
        // missing Content-Length passes, which is why the loop below counts bytes.
        if (response.Content.Headers.ContentLength is > 4 * 1024 * 1024 || response.Content.Headers.ContentType?.MediaType is not ("image/jpeg" or "image/png" or "image/webp"))
            throw new ApiException("Ungültige Bildvorschau.");
        using var output = new MemoryStream();
        await using var input = await response.Content.ReadAsStreamAsync(cancellation);
        var buffer = new byte[32768]; int read;
        while ((read = await input.ReadAsync(buffer, cancellation)) != 0)
        {
            // Counts the bytes actually received: with 4,194,300 buffered, a 32768-byte read would
            // pass 4,194,304 and throws.
            if (output.Length + read > 4L * 1024 * 1024) throw new ApiException("Die Bildvorschau ist zu groß.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
        }
        return output.ToArray();
    }

    public Task<RemoteFile> UploadFile(Stream source, long length, string filename, string requestId, string? folderId, IProgress<long> progress, CancellationToken cancellation)
    {
        // The check runs before anything is built or sent; zero is allowed, negative is not.
        if (length is < 0 or > MaximumFileBytes) throw new ApiException("Eine Datei darf höchstens 1 GiB groß sein.");
        var content = new MultipartFormDataContent();
        var file = new ProgressFileContent(source, length, progress);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // folderId is always sent as a form field, with null sent as an empty string.
        content.Add(new StringContent(folderId ?? ""), "folderId");
        // Path.GetFileName drops any directory part, so "C:\shots\a.png" is sent as "a.png".
        content.Add(file, "file", Path.GetFileName(filename));
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/files") { Content = content };
        request.Headers.Add("Idempotency-Key", requestId);
        // requestId is required here and always sent as Idempotency-Key; the two-hour limit
        // replaces Read's 90-second default.
        return Read<RemoteFile>(request, cancellation, TimeSpan.FromHours(2));
    }
}

/// <summary>
/// Status stays null for errors raised on the client side, such as an invalid thumbnail, an
/// oversized file or a null response body.
/// </summary>
public sealed class ApiException(string message, HttpStatusCode? status = null) : Exception(message) { public HttpStatusCode? Status { get; } = status; }
