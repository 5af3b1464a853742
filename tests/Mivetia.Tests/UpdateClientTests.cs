using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Mivetia.Services;

namespace Mivetia.Tests;

public class UpdateClientTests
{
    /// <summary>A minimal Windows executable header: MZ, the PE offset at 0x3C, PE\0\0 and the machine.</summary>
    static byte[] Installer(ushort machine = 0x8664, int offset = 64)
    {
        var bytes = new byte[512];
        "MZ"u8.CopyTo(bytes);
        // The PE signature is always written at 64. Any other offset therefore points away from
        // it, which tests a broken header pointer.
        BitConverter.GetBytes(offset).CopyTo(bytes, 0x3C);
        "PE\0\0"u8.CopyTo(bytes.AsSpan(64));
        BitConverter.GetBytes(machine).CopyTo(bytes, 68);
        return bytes;
    }

    /// <summary>
    /// Hash and size come from the given bytes, so changing the file afterwards makes it disagree
    /// with its release.
    /// </summary>
    static UpdateRelease Release(byte[] bytes, string version = "9.0.0")
        => new(version, UpdateClient.DownloadUrl, Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, "2026-12-01T00:00:00Z", "Neue Version");

    static UpdateClient Serving(Func<HttpRequestMessage, HttpResponseMessage> answer) => new(new Answer(answer));

    [Fact]
    public void Validate_accepts_a_plain_release_and_refuses_every_bad_field()
    {
        var good = Release(Installer());
        // A three-part version comes back with the revision filled in as 0.
        Assert.Equal(new Version(9, 0, 0, 0), UpdateClient.Validate(good));
        // Each entry breaks exactly one field of an otherwise valid release, so each refusal is
        // down to that field.
        UpdateRelease?[] bad =
        [
            null, good with { Version = "9.0" }, good with { Version = "9.0.0-beta" }, good with { Version = "70000.0.0" },
            good with { DownloadUrl = "https://mivetia.example/downloads/other.exe" }, good with { SizeBytes = 255 },
            good with { SizeBytes = UpdateClient.MaximumInstallerBytes + 1 }, good with { Sha256 = "abc" },
            good with { PublishedAt = "gestern" }, good with { ReleaseNotes = new string('x', 4001) }
        ];
        foreach (var release in bad) Assert.Throws<InvalidDataException>(() => UpdateClient.Validate(release));
    }

    [Fact]
    public async Task Check_offers_only_a_newer_release_and_refuses_a_large_or_failed_answer()
    {
        var release = Release(Installer(), "1.2.0");
        using var client = Serving(request =>
        {
            Assert.Equal("https://mivetia.example/api/updates/latest", request.RequestUri!.AbsoluteUri);
            return Answer.With(HttpStatusCode.OK, new StringContent(JsonSerializer.Serialize(release, new JsonSerializerOptions(JsonSerializerDefaults.Web))));
        });
        Assert.Equal(release, await client.Check(new Version(1, 1, 3), default));
        Assert.Null(await client.Check(new Version(1, 2, 0, 0), default));
        Assert.Null(await client.Check(new Version(1, 2), default));

        // Without a declared length, 40,000 bytes read are still too many for an update answer.
        using var large = Serving(_ => Answer.With(HttpStatusCode.OK, new Unsized(new byte[40_000])));
        await Assert.ThrowsAsync<InvalidDataException>(() => large.Check(new Version(1, 1, 3), default));
        // A 302 is not followed and ends as an HttpRequestException.
        using var moved = Serving(_ => Answer.With(HttpStatusCode.Found));
        await Assert.ThrowsAsync<HttpRequestException>(() => moved.Check(new Version(1, 1, 3), default));
    }

    [Fact]
    public async Task Download_keeps_a_checked_installer_and_deletes_a_wrong_one()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var bytes = Installer();
        using (var client = Serving(_ => Answer.With(HttpStatusCode.OK, new ByteArrayContent(bytes))))
        {
            var file = await client.Download(Release(bytes), directory, null, default);
            Assert.Equal(bytes, File.ReadAllBytes(file));
            // The 32 lowercase hex digits match a Guid formatted with "N", the pattern
            // CleanupDownloads treats as its own.
            Assert.Matches("^Mivetia-Setup-[a-f0-9]{32}\\.exe$", Path.GetFileName(file));
            File.Delete(file);
        }
        var tampered = (byte[])bytes.Clone();
        // Byte 300 lies past the header, so only the hash check can catch this change.
        tampered[300] = 1;
        using (var client = Serving(_ => Answer.With(HttpStatusCode.OK, new ByteArrayContent(tampered))))
            await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(Release(bytes), directory, null, default));
        using (var client = Serving(_ => Answer.With(HttpStatusCode.OK, new Unsized([.. bytes, 0]))))
            Assert.Equal("Der Update-Download ist größer als angekündigt.", (await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(Release(bytes), directory, null, default))).Message);
        using (var client = Serving(_ => Answer.With(HttpStatusCode.OK, new ByteArrayContent(bytes[..300]))))
            await Assert.ThrowsAsync<InvalidDataException>(() => client.Download(Release(bytes), directory, null, default));
        // The good file was deleted above, so an empty directory shows that each failed download
        // removed its own file.
        Assert.Empty(Directory.GetFiles(directory));
    }

    [Theory]
    [InlineData(0x8664, 64, null)]
    [InlineData(0x014C, 64, null)]
    [InlineData(0xAA64, 64, "Der Installer unterstützt dieses Windows nicht.")]
    [InlineData(0x8664, 32, "Der Installer ist beschädigt.")]
    [InlineData(0x8664, 508, "Der Installer ist beschädigt.")]
    public async Task VerifyFile_checks_the_executable_header(int machine, int offset, string? message)
    {
        var bytes = Installer((ushort)machine, offset);
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, bytes);
        var check = UpdateClient.VerifyFile(file, Release(bytes), default);
        if (message is null) await check;
        else Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => check)).Message);
    }

    [Fact]
    public async Task VerifyFile_refuses_a_changed_file_and_one_that_is_no_executable()
    {
        var file = Path.GetTempFileName();
        var bytes = Installer();
        File.WriteAllBytes(file, bytes);
        var release = Release(bytes);
        // The release still holds the old hash, so changing the last byte fails the hash check.
        File.WriteAllBytes(file, [.. bytes[..511], 7]);
        Assert.Equal("Die gespeicherte Update-Datei wurde verändert. Bitte erneut herunterladen.", (await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.VerifyFile(file, release, default))).Message);
        // The release is rebuilt from the altered bytes, so the hash matches and only the missing
        // MZ is caught.
        bytes[0] = (byte)'X';
        File.WriteAllBytes(file, bytes);
        Assert.Equal("Das Update ist keine Windows-Anwendung.", (await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.VerifyFile(file, Release(bytes), default))).Message);
    }

    [Fact]
    public void CleanupDownloads_deletes_only_its_own_downloads()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var own = Path.Combine(directory, "Mivetia-Setup-" + Guid.NewGuid().ToString("N") + ".exe");
        // A name without a Guid in "N" form is not one of its own downloads and must survive.
        var other = Path.Combine(directory, "Mivetia-Setup-alt.exe");
        File.WriteAllText(own, "");
        File.WriteAllText(other, "");
        UpdateClient.CleanupDownloads(directory);
        Assert.Equal([other], Directory.GetFiles(directory));
    }
}
