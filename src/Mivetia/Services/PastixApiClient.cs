/*
 * Defines records that describe server files, folders, shares, pages and capabilities, an upload
 * body that streams a fixed number of bytes while reporting progress, and a holder for two global
 * capture shortcuts. ProgressFileContent copies exactly the declared length from its stream and
 * fails if the stream is shorter or longer. CaptureHotkeys works through injected register and
 * unregister callbacks. Set replaces both shortcuts together and, if a registration fails,
 * restores the last accepted pair and leaves a message in Error.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mivetia.Services
{
    public record RemoteShare(string Id, string Url, bool HasPassword, DateTime? ExpiresAt, DateTime CreatedAt, string? Title = null, string? Description = null, DateTime? Revoked = null, int? MaximumViews = null);
    public record RemoteFile(string Id, string Filename, long SizeBytes, string ContentType, string Kind, string? FolderId, DateTime CreatedAt, bool IsLegacyPublic, List<RemoteShare> ActiveShares);
    public record RemoteFolder(string Id, string Name, string? ParentId);
    public record FilePage(List<RemoteFile> Items, int Total, int Limit);
    public record FolderPage(List<RemoteFolder> Items);
    public record SharePage(List<RemoteShare> Items);
    /// <summary>Titel- und Beschreibungsvorgaben für das Teilen eines Dateiinhalts.</summary>
    public record EmbedPreferences(string? Title, string? Description);
    /// <summary>Dateigrenzen und Fähigkeiten des aktuellen Servers.</summary>
    public record FileCapabilities(long MaxFileBytes, bool PrivateUploads, int FilesApiVersion);

    internal sealed class ProgressFileContent(Stream source, long length, IProgress<long>? progress) : HttpContent
    {
        private readonly Stream _source = source;
        private readonly long _length = length;
        private readonly IProgress<long>? _progress = progress;
        /// <summary>
        /// Always reports the declared length, so the request can carry a Content-Length header
        /// instead of being chunked.
        /// </summary>
        protected override bool TryComputeLength(out long result)
        {
            result = _length;
            return true;
        }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellation)
        {
            var buffer = new byte[64 * 1024];
            long sent = 0;
            // Each read asks for at most the remaining bytes. For 150 KiB the reads request 64, 64
            // and 22 KiB, and progress reports the running total after each write.
            while (sent < _length)
            {
                var count = await _source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, _length - sent)), cancellation);
                if (count == 0) throw new IOException("Die Quelldatei wurde während des Uploads verändert oder abgeschnitten.");
                await stream.WriteAsync(buffer.AsMemory(0, count), cancellation);
                sent += count;
                _progress?.Report(sent);
            }
            cancellation.ThrowIfCancellationRequested();
            // A one-byte probe after the loop detects a source that grew. The cancellation check
            // before it keeps a cancelled upload from doing that extra read.
            if (await _source.ReadAsync(buffer.AsMemory(0, 1), cancellation) != 0)
                throw new IOException("Die Quelldatei wurde während des Uploads vergrößert.");
            // Final report of the full length. With a length of zero the loop never runs, so this
            // is the only report.
            _progress?.Report(_length);
        }
    }

    public readonly record struct CaptureHotkey(uint Modifiers, uint Key);

    /// <summary>Registriert, tauscht und stellt unterschiedliche globale Kürzel für öffentliche und private Aufnahmen fehlerfrei wieder her.</summary>
    internal sealed class CaptureHotkeys(Func<int, uint, uint, bool> register, Action<int> unregister)
    {
        public const int PublicId = 0x5058, PrivateId = 0x5059;
        /// <summary>
        /// The last pair that registered successfully. It stays null until Set first succeeds and
        /// is used to restore after a failed Set.
        /// </summary>
        private CaptureHotkey? _public, _private;
        public string Error { get; private set; } = "";
        public bool Set(CaptureHotkey publicKey, CaptureHotkey privateKey)
        {
            // Equal or invalid pairs are rejected before anything is unregistered, so the current
            // shortcuts stay active.
            if (publicKey == privateKey) { Error = "Öffentliche und private Aufnahme benötigen verschiedene Tastenkombinationen."; return false; }
            if (!Valid(publicKey) || !Valid(privateKey)) { Error = "Wähle eine gültige Taste. Buchstaben benötigen mindestens Strg, Alt oder Umschalt."; return false; }
            // Both ids are released first so the new pair can reuse keys the old pair held, as
            // when public and private are swapped.
            unregister(PublicId);
            unregister(PrivateId);
            if (!register(PublicId, publicKey.Modifiers, publicKey.Key)) Error = "Die Tastenkombination für öffentliches Teilen ist bereits belegt.";
            else if (!register(PrivateId, privateKey.Modifiers, privateKey.Key)) { unregister(PublicId); Error = "Die Tastenkombination für private Aufnahmen ist bereits belegt."; }
            else { _public = publicKey; _private = privateKey; Error = ""; return true; }
            // Reached only after a failed registration, when neither id is registered. The
            // previous pair is registered again. On the first call there is none, so nothing is
            // restored.
            var restored = true;
            if (_public is { } p) restored &= register(PublicId, p.Modifiers, p.Key);
            if (_private is { } q) restored &= register(PrivateId, q.Modifiers, q.Key);
            if (!restored) Error += " Die bisherigen Kürzel konnten nicht vollständig wiederhergestellt werden. Bitte erneut speichern.";
            return false;
        }
        /// <summary>
        /// Only the lowest three modifier bits may be set. Keys 0x41–0x5A need a nonzero modifier,
        /// and any other key must be 0x70–0x7B or 0x2C. For example, 0x70 with modifiers 0 passes,
        /// 0x41 with 0 fails, and modifiers 0x8 always fail.
        /// </summary>
        public static bool Valid(CaptureHotkey key) => (key.Modifiers & ~0x7u) == 0 &&
            (key is { Key: >= 0x41 and <= 0x5A } ? key.Modifiers != 0 : key.Key is >= 0x70 and <= 0x7B or 0x2C);
    }
}
