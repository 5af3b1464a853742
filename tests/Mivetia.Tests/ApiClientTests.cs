/*
 * Drives ApiClient against the stub server. Each test starts its own stub with Stub.Start and
 * disposes it at the end, so counts such as totals begin from an empty account. The Upload helper
 * supplies a fresh request id and a progress recorder unless a test passes its own, which only the
 * idempotency and progress tests do. Most tests check the returned object and then list files,
 * folders or shares to confirm the effect on the server.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Mivetia.Services;

namespace Mivetia.Tests;

public class ApiClientTests
{
    /// <summary>
    /// Without a requestId, each call gets a new Guid, so repeated calls store separate files. The
    /// byte count is passed along with the stream.
    /// </summary>
    static Task<RemoteFile> Upload(ApiClient api, string name, byte[] bytes, string? folderId = null, string? requestId = null, IProgress<long>? progress = null)
        => api.UploadFile(new MemoryStream(bytes), bytes.Length, name, requestId ?? Guid.NewGuid().ToString("N"), folderId, progress ?? new Recorder(), default);

    [Fact]
    public async Task Pairing_hands_out_a_token_that_opens_the_account()
    {
        await using var stub = await Stub.Start(paired: false);
        var device = await stub.Api.StartPairing();
        // Only the authority is compared, because the stub builds the rest of the link from a
        // device id that changes every run.
        Assert.Equal("https://mivetia.com", new Uri(device.VerificationUri).GetLeftPart(UriPartial.Authority));
        var poll = await stub.Api.Poll(device, default);
        Assert.Equal("approved", poll.Status);
        stub.Api.SetToken(poll.Token);
        Assert.True(stub.Api.IsAuthenticated);
        Assert.Equal("Testkonto", (await stub.Api.Me()).User.DisplayName);
        // A pairing hands out its token only once.
        await Assert.ThrowsAsync<ApiException>(() => stub.Api.Poll(device, default));
    }

    [Fact]
    public async Task Me_counts_the_stored_bytes_against_the_quota()
    {
        await using var stub = await Stub.Start();
        // 1500 zero bytes: the stub sums stored file lengths, so one upload gives exactly 1500
        // used bytes.
        await Upload(stub.Api, "a.txt", new byte[1500]);
        var user = (await stub.Api.Me()).User;
        Assert.Equal(1500, user.UsedBytes);
        Assert.False(user.IsUnlimited);
        Assert.Equal(3_000_000_000L, user.QuotaBytes);
    }

    [Fact]
    public async Task Revoke_ends_the_token_on_the_server_and_in_the_client()
    {
        await using var stub = await Stub.Start();
        await stub.Api.Revoke();
        Assert.False(stub.Api.IsAuthenticated);
        // Setting the revoked token again shows the server forgot it too. The stub's token check
        // answers 401 before Me is handled.
        stub.Api.SetToken(stub.Token);
        var error = await Assert.ThrowsAsync<ApiException>(() => stub.Api.Me());
        Assert.Equal(HttpStatusCode.Unauthorized, error.Status);
    }

    [Fact]
    public async Task Files_are_listed_by_folder_search_kind_and_page()
    {
        await using var stub = await Stub.Start();
        var folder = await stub.Api.CreateFolder("Urlaub", null);
        // 25 top-level files, one more than the default page size of 24, so page 1 holds 24 and
        // page 2 holds 1.
        for (var i = 0; i < 25; i++) await Upload(stub.Api, $"bild-{i}.png", [1]);
        await Upload(stub.Api, "notiz.txt", [1], folder.Id);
        // Without allFolders, a null folder is expected to list only the top level, which is why
        // notiz.txt in Urlaub is absent from this total.
        var top = await stub.Api.Files(null!);
        Assert.Equal((25, 24, 24), (top.Total, top.Limit, top.Items.Count));
        Assert.Single((await stub.Api.Files(null!, page: 2)).Items);
        Assert.Equal("notiz.txt", Assert.Single((await stub.Api.Files(folder.Id)).Items).Filename);
        // The search ignores case and, with allFolders, looks inside folders too, so NOTIZ finds
        // the one file in Urlaub.
        Assert.Equal(1, (await stub.Api.Files(null!, search: "NOTIZ", allFolders: true)).Total);
        Assert.Equal(0, (await stub.Api.Files(null!, search: "notiz")).Total);
        // The stub derives kind image from the .png extension, while notiz.txt counts as other, so
        // the total is 25.
        Assert.Equal(25, (await stub.Api.Files(null!, kind: "image", allFolders: true)).Total);
    }

    [Fact]
    public async Task Upload_reports_progress_and_a_retry_with_the_same_request_id_stores_once()
    {
        await using var stub = await Stub.Start();
        var progress = new Recorder();
        var bytes = new byte[100_000];
        // A full temp path as the name checks that only the file name part is stored.
        var first = await Upload(stub.Api, Path.Combine(Path.GetTempPath(), "foto.png"), bytes, requestId: "r1", progress: progress);
        Assert.Equal(("foto.png", 100_000L, "image/png"), (first.Filename, first.SizeBytes, first.ContentType));
        // The recorded values must reach the full 100,000 and include 65,536, so progress arrives
        // after a first 64 KiB step rather than only at the end.
        Assert.Equal(100_000, progress.Seen.Max());
        Assert.Contains(65_536, progress.Seen);
        // A second upload with request id r1 must return the first file instead of storing a copy,
        // which the total of 1 confirms.
        var retry = await Upload(stub.Api, "foto.png", bytes, requestId: "r1");
        Assert.Equal(first.Id, retry.Id);
        Assert.Equal(1, (await stub.Api.Files(null!, allFolders: true)).Total);
    }

    [Fact]
    public async Task A_file_is_renamed_moved_and_deleted()
    {
        await using var stub = await Stub.Start();
        var folder = await stub.Api.CreateFolder("Arbeit", null);
        var file = await Upload(stub.Api, "a.txt", [1, 2]);
        Assert.Equal("b.txt", (await stub.Api.RenameFile(file.Id, "b.txt")).Filename);
        Assert.Equal(folder.Id, (await stub.Api.MoveFile(file.Id, folder.Id)).FolderId);
        // Moving to a null folder puts the file back at the top level.
        Assert.Null((await stub.Api.MoveFile(file.Id, null!)).FolderId);
        // a/b contains a slash, which the stub's name check rejects with 400.
        await Assert.ThrowsAsync<ApiException>(() => stub.Api.RenameFile(file.Id, "a/b"));
        await stub.Api.DeleteFile(file.Id);
        Assert.Equal(0, (await stub.Api.Files(null!, allFolders: true)).Total);
        // Deleting again fails with the stub's 404 detail text, which ApiClient surfaces as the
        // exception message.
        Assert.Equal("Die Datei existiert nicht.", (await Assert.ThrowsAsync<ApiException>(() => stub.Api.DeleteFile(file.Id))).Message);
    }

    [Fact]
    public async Task Folders_are_created_renamed_moved_and_deleted()
    {
        await using var stub = await Stub.Start();
        var outer = await stub.Api.CreateFolder("Außen", null);
        var inner = await stub.Api.CreateFolder("Innen", outer.Id);
        Assert.Equal("Neu", (await stub.Api.RenameFolder(inner.Id, "Neu")).Name);
        // A folder cannot move below its own child.
        await Assert.ThrowsAsync<ApiException>(() => stub.Api.MoveFolder(outer.Id, inner.Id));
        // Moving to null makes inner a top-level folder, so outer is later left with only x.txt in
        // it.
        Assert.Null((await stub.Api.MoveFolder(inner.Id, null)).ParentId);
        await Upload(stub.Api, "x.txt", [1], outer.Id);
        // Outer holds x.txt, so the stub refuses to delete it with 409, while the empty inner
        // folder can be deleted.
        Assert.Equal("Der Ordner ist nicht leer.", (await Assert.ThrowsAsync<ApiException>(() => stub.Api.DeleteFolder(outer.Id))).Message);
        await stub.Api.DeleteFolder(inner.Id);
        Assert.Equal("Außen", Assert.Single((await stub.Api.Folders()).Items).Name);
    }

    [Fact]
    public async Task Shares_are_created_listed_changed_and_revoked()
    {
        await using var stub = await Stub.Start();
        var file = await Upload(stub.Api, "a.png", [1]);
        // The expiry is sent the same way whatever time separator the machine's culture uses.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.TimeSeparator = ".";
        // Every call after this one in the test runs with '.' as the time separator.
        CultureInfo.CurrentCulture = culture;
        var expiry = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var share = await stub.Api.Share(file.Id, "geheim", expiry, "Titel", null, "k1");
        // The stub parses the expiry adjusted to UTC, so the round trip must give back exactly
        // 03:04:05 UTC.
        Assert.Equal(expiry.UtcDateTime, share.ExpiresAt);
        Assert.True(share.HasPassword);
        Assert.StartsWith(stub.Address + "/s/", share.Url);
        // The same request id k1 returns the first share, even though this call sends no expiry or
        // title.
        Assert.Equal(share.Id, (await stub.Api.Share(file.Id, "geheim", null, requestId: "k1")).Id);
        // A three-character password is below the stub's minimum of four characters.
        await Assert.ThrowsAsync<ApiException>(() => stub.Api.Share(file.Id, "abc", null));
        var changed = await stub.Api.UpdateShareEmbed(share.Id, "Neu", "Text");
        Assert.Equal(("Neu", "Text"), (changed.Title, changed.Description));
        Assert.Equal("Neu", Assert.Single((await stub.Api.Shares(file.Id)).Items).Title);
        // ActiveShares includes only shares that are not revoked. It is empty after RevokeShare,
        // while Shares still lists the revoked share with its time set.
        Assert.Single(Assert.Single((await stub.Api.Files(null!)).Items).ActiveShares);
        await stub.Api.RevokeShare(share.Id);
        Assert.NotNull(Assert.Single((await stub.Api.Shares(file.Id)).Items).Revoked);
        Assert.Empty(Assert.Single((await stub.Api.Files(null!)).Items).ActiveShares);
    }

    [Fact]
    public async Task Preview_defaults_are_saved_and_blank_text_clears_them()
    {
        await using var stub = await Stub.Start();
        await stub.Api.SaveEmbedDefaults("Meine Bilder", "Geteilt mit Mivetia");
        Assert.Equal(new EmbedPreferences("Meine Bilder", "Geteilt mit Mivetia"), await stub.Api.EmbedDefaults());
        // The stub stores whitespace-only and empty text as null, so both defaults are cleared.
        Assert.Equal(new EmbedPreferences(null, null), await stub.Api.SaveEmbedDefaults(" ", ""));
        // 121 characters is one over the 120-character title limit.
        await Assert.ThrowsAsync<ApiException>(() => stub.Api.SaveEmbedDefaults(new string('x', 121), ""));
    }

    [Fact]
    public async Task Thumbnail_returns_a_stored_image_and_refuses_other_files()
    {
        await using var stub = await Stub.Start();
        // These bytes start with the signature the stub reads as image/png, so they come back
        // unchanged as the thumbnail.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        Assert.Equal(png, await stub.Api.Thumbnail((await Upload(stub.Api, "a.png", png)).Id, default));
        var text = await Upload(stub.Api, "a.txt", Encoding.UTF8.GetBytes("kein Bild"));
        // Text has none of the image signatures, so the stub answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ApiException>(() => stub.Api.Thumbnail(text.Id, default))).Status);
    }

    [Fact]
    public async Task Capabilities_name_the_file_limit()
    {
        await using var stub = await Stub.Start(paired: false);
        // Works without pairing, and the client's own limit must equal the 1 GiB the stub reports.
        Assert.Equal(ApiClient.MaximumFileBytes, (await stub.Api.Capabilities()).MaxFileBytes);
    }
}
