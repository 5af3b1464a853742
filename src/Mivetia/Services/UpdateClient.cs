/*
 * Checks a release server for a newer installer, downloads it and verifies it before returning its
 * path. Check fetches a small JSON description, passes it through Validate and compares its
 * version with the caller's. Download validates the same release again, streams the installer into
 * a uniquely named file while hashing it, and then calls VerifyFile on the saved copy. Every
 * network call runs under its own linked cancellation source rather than a client-wide timeout,
 * and CleanupDownloads removes leftover installers that match the naming scheme Download uses.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mivetia.Services;

public enum CaptureIntent
{
    Private,
    PublicLink
}

public enum CaptureMode
{
    Region,
    FullScreen,
    Window
}

/// <summary>
/// Filled from the update response using web JSON defaults, so property names match
/// case-insensitively in camel case.
/// </summary>
public sealed record UpdateRelease(
    string Version,
    string DownloadUrl,
    string Sha256,
    long SizeBytes,
    string PublishedAt,
    string ReleaseNotes);

public sealed class UpdateClient : IDisposable
{
    public const string DownloadUrl = "https://mivetia.example/downloads/Mivetia-Setup.exe";
    public const long MaximumInstallerBytes = 512L * 1024 * 1024;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HttpClient _http;
    /// <summary>
    /// Falls back to 1.1.3 only when the assembly carries no version.
    /// </summary>
    public static Version CurrentVersion => typeof(UpdateClient).Assembly.GetName().Version ?? new(1, 1, 3);

    public static string DisplayVersion => CurrentVersion.ToString(3);
    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches RequireSuccess and fails there because
    /// it accepts only 200.
    /// </summary>
    public UpdateClient() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { }

    internal UpdateClient(HttpMessageHandler handler)
    {
        // The infinite client timeout leaves each call's limit to its own linked token: 30 seconds
        // in Check, 15 minutes in Download.
        _http = new(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Mivetia/" + DisplayVersion + " (Windows; updates)");
    }

    /// <summary>
    /// Throws on the first failed rule and returns a four-part version with revision 0, so "2.0.10"
    /// becomes 2.0.10.0.
    /// </summary>
    public static Version Validate(UpdateRelease? release)
    {
        if (release == null || release.Version == null ||
            !Regex.IsMatch(release.Version, @"^\d{1,5}\.\d{1,5}\.\d{1,5}$") ||
            !Version.TryParse(release.Version, out var version) || version.Major > 65535 ||
            version.Minor > 65535 || version.Build > 65535)
            throw new InvalidDataException("Die Update-Version ist ungültig.");
        // The download URL must equal the constant exactly, the size must lie between 256 bytes
        // and 512 MiB, and the hash must be 64 hex digits.
        if (!string.Equals(release.DownloadUrl, DownloadUrl, StringComparison.Ordinal) ||
            release.SizeBytes is < 256 or > MaximumInstallerBytes ||
            release.Sha256 == null || !Regex.IsMatch(release.Sha256, "^[a-fA-F0-9]{64}$") ||
            !DateTimeOffset.TryParse(release.PublishedAt, out _) ||
            release.ReleaseNotes == null || release.ReleaseNotes.Length > 4000)
            throw new InvalidDataException("Die Update-Informationen sind ungültig.");
        return new(version.Major, version.Minor, version.Build, 0);
    }

    public async Task<UpdateRelease?> Check(Version current, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var response = await _http.GetAsync(
            "https://mivetia.example/api/updates/latest", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        RequireSuccess(response);
        // This header check rejects early, but the header can be absent, so the loop below
        // enforces the same 32768-byte cap on the bytes actually read.
        if (response.Content.Headers.ContentLength > 32768)
            throw new InvalidDataException("Die Update-Antwort ist zu groß.");
        await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var data = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await source.ReadAsync(buffer, timeout.Token)) != 0)
        {
            if (data.Length + read > 32768) throw new InvalidDataException("Die Update-Antwort ist zu groß.");
            data.Write(buffer, 0, read);
        }
        var release = JsonSerializer.Deserialize<UpdateRelease>(data.ToArray(), Json)
            ?? throw new InvalidDataException("Die Update-Antwort ist leer.");
        var safe = Validate(release);
        var normalized = new Version(current.Major, current.Minor, Math.Max(current.Build, 0), Math.Max(current.Revision, 0));
        return safe > normalized ? release : null;
    }

    public async Task<string> Download(UpdateRelease release, string directory, IProgress<double>? progress,
        CancellationToken cancellation)
    {
        Validate(release);
        Directory.CreateDirectory(directory);
        // The "N" format gives 32 lowercase hex digits, which is the shape CleanupDownloads later
        // matches.
        var file = Path.Combine(directory, "Mivetia-Setup-" + Guid.NewGuid().ToString("N") + ".exe");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(15));
        try
        {
            using var response = await _http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            RequireSuccess(response);
            // A Content-Length that differs from the announced size aborts before any bytes are
            // written; a missing header is allowed, and the loop below checks the size instead.
            if (response.Content.Headers.ContentLength is { } length && length != release.SizeBytes)
                throw new InvalidDataException("Die Download-Größe stimmt nicht mit dem Update überein. Bitte erneut prüfen.");
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            await using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 64 * 1024, useAsync: true);
            var buffer = new byte[64 * 1024];
            long total = 0;
            int current;
            while ((current = await input.ReadAsync(buffer, timeout.Token)) != 0)
            {
                total += current;
                if (total > release.SizeBytes) throw new InvalidDataException("Der Update-Download ist größer als angekündigt.");
                hash.AppendData(buffer, 0, current);
                await output.WriteAsync(buffer.AsMemory(0, current), timeout.Token);
                // For example, 1 MiB received of an announced 4 MiB reports 25.
                progress?.Report(100.0 * total / release.SizeBytes);
            }
            if (total != release.SizeBytes || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                hash.GetHashAndReset(), Convert.FromHexString(release.Sha256)))
                throw new InvalidDataException("Die Update-Prüfsumme stimmt nicht. Der Download wurde verworfen.");
            // The writer holds the file with no sharing, so it must be closed before VerifyFile
            // reopens it for reading.
            await output.DisposeAsync();
            await VerifyFile(file, release, timeout.Token);
            return file;
        }
        catch
        {
            // The using-scoped streams are disposed when the try block exits, so the partial file
            // is closed before deletion is attempted.
            TryDelete(file);
            throw;
        }
    }

    /// <summary>
    /// Rehashes the stored file so a copy changed after download is caught, then checks fixed
    /// header bytes.
    /// </summary>
    public static async Task VerifyFile(string file, UpdateRelease release, CancellationToken cancellation)
    {
        Validate(release);
        await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, useAsync: true);
        if (input.Length != release.SizeBytes ||
            !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                await System.Security.Cryptography.SHA256.HashDataAsync(input, cancellation),
                Convert.FromHexString(release.Sha256)))
            throw new InvalidDataException("Die gespeicherte Update-Datei wurde verändert. Bitte erneut herunterladen.");
        input.Position = 0;
        // The reader leaves the stream open for the enclosing using and reads values
        // little-endian.
        using var reader = new BinaryReader(input, System.Text.Encoding.UTF8, true);
        if (reader.ReadUInt16() != 0x5A4D)
            throw new InvalidDataException("Das Update ist keine Windows-Anwendung.");
        input.Position = 0x3C;
        var offset = reader.ReadInt32();
        // The upper bound keeps the four-byte and two-byte reads that follow inside the file.
        if (offset < 64 || offset > input.Length - 6)
            throw new InvalidDataException("Der Installer ist beschädigt.");
        input.Position = offset;
        if (reader.ReadUInt32() != 0x00004550)
            throw new InvalidDataException("Der Installer ist beschädigt.");
        var machine = reader.ReadUInt16();
        if (machine != 0x014C && machine != 0x8664)
            throw new InvalidDataException("Der Installer unterstützt dieses Windows nicht.");
    }
    static void RequireSuccess(HttpResponseMessage response)
    {
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"Der Update-Server antwortet mit Fehler {(int)response.StatusCode}. Bitte später erneut versuchen.");
    }

    internal static void TryDelete(string path)
    {
        // Failures are swallowed so cleanup never hides the exception that triggered it.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    internal static void CleanupDownloads(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return;
            foreach (var path in Directory.EnumerateFiles(directory, "Mivetia-Setup-*.exe", SearchOption.TopDirectoryOnly))
            {
                // The wildcard pattern can match other names, so only files with exactly 32
                // lowercase hex digits are deleted.
                if (Regex.IsMatch(Path.GetFileName(path), "^Mivetia-Setup-[a-f0-9]{32}\\.exe$")) TryDelete(path);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    public void Dispose() => _http.Dispose();
}
