using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Mivetia.Services;

namespace Mivetia.Tests;

public class RuleTests
{
    /// <summary>
    /// The client's handler returns this same status, body and content type for every request.
    /// </summary>
    static ApiClient Answering(HttpStatusCode status, string body, string type = "application/json")
        => new(new Answer(_ => Answer.With(status, new StringContent(body, Encoding.UTF8, type))));

    /// <summary>
    /// 401 and 429 get fixed texts. Other statuses fall back to "Fehler" plus the code, unless the
    /// JSON body carries a string "detail". A numeric detail such as 42, or an HTML body, still
    /// falls back.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "", "Bitte verbinde dein Discord-Konto erneut.")]
    [InlineData(HttpStatusCode.TooManyRequests, "", "Zu viele Anfragen. Bitte warte kurz und versuche es erneut.")]
    [InlineData(HttpStatusCode.BadGateway, "<html>Gateway</html>", "Der Server antwortet mit Fehler 502.")]
    [InlineData(HttpStatusCode.Conflict, """{"detail":"Der Ordner ist nicht leer."}""", "Der Ordner ist nicht leer.")]
    [InlineData(HttpStatusCode.BadRequest, """{"detail":42}""", "Der Server antwortet mit Fehler 400.")]
    public async Task Read_turns_errors_into_german_messages(HttpStatusCode status, string body, string message)
    {
        using var api = Answering(status, body);
        var error = await Assert.ThrowsAsync<ApiException>(() => api.Me());
        Assert.Equal((message, status), (error.Message, error.Status));
    }

    [Fact]
    public async Task Read_reports_a_null_body_as_incomplete()
    {
        // The JSON literal null deserializes to no object, which is reported as incomplete rather
        // than as a success.
        using var api = Answering(HttpStatusCode.OK, "null");
        Assert.Equal("Die Serverantwort ist unvollständig.", (await Assert.ThrowsAsync<ApiException>(() => api.Me())).Message);
    }

    [Fact]
    public async Task Upload_accepts_up_to_one_GiB_and_refuses_more_or_a_negative_length()
    {
        // The answer does not read the body, so the declared length alone is tried.
        using var api = Answering(HttpStatusCode.OK, """{"id":"f","filename":"a","activeShares":[]}""");
        Task Send(long length) => api.UploadFile(Stream.Null, length, "a", "r", null, new Recorder(), default);
        // Exactly MaximumFileBytes is the last length accepted; one byte more fails, as does any
        // negative length.
        await Send(ApiClient.MaximumFileBytes);
        await Assert.ThrowsAsync<ApiException>(() => Send(ApiClient.MaximumFileBytes + 1));
        await Assert.ThrowsAsync<ApiException>(() => Send(-1));
    }

    [Theory]
    [InlineData(90, "Die Quelldatei wurde während des Uploads verändert oder abgeschnitten.")]
    [InlineData(101, "Die Quelldatei wurde während des Uploads vergrößert.")]
    public async Task Upload_content_fails_when_the_source_shrinks_or_grows(int actual, string message)
    {
        // The declared length is 100 and becomes the Content-Length header. The stream holds 90 or
        // 101 bytes, so the copy must notice the mismatch either way.
        var content = new ProgressFileContent(new MemoryStream(new byte[actual]), 100, null);
        Assert.Equal(100, content.Headers.ContentLength);
        // The IOException arrives wrapped in an HttpRequestException, so its message is read from
        // InnerException.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => content.CopyToAsync(new MemoryStream()));
        Assert.Equal(message, Assert.IsType<IOException>(error.InnerException).Message);
    }

    static ApiClient Thumbnails(HttpContent content, string type)
    {
        content.Headers.ContentType = new MediaTypeHeaderValue(type);
        return new(new Answer(_ => Answer.With(HttpStatusCode.OK, content)));
    }

    [Fact]
    public async Task Thumbnail_refuses_other_types_and_more_than_four_MiB()
    {
        // 4 MiB is 4,194,304 bytes; the last case shows this exact size is still accepted.
        const int limit = 4 * 1024 * 1024;
        // A GIF is refused even at 10 bytes, because only the content type is judged.
        using (var api = Thumbnails(new ByteArrayContent(new byte[10]), "image/gif"))
            Assert.Equal("Ungültige Bildvorschau.", (await Assert.ThrowsAsync<ApiException>(() => api.Thumbnail("f", default))).Message);
        // A declared length one byte over the limit gets the same message as a wrong type.
        using (var api = Thumbnails(new ByteArrayContent(new byte[limit + 1]), "image/png"))
            Assert.Equal("Ungültige Bildvorschau.", (await Assert.ThrowsAsync<ApiException>(() => api.Thumbnail("f", default))).Message);
        // Without a declared length the bytes read are counted.
        using (var api = Thumbnails(new Unsized(new byte[limit + 1]), "image/webp"))
            Assert.Equal("Die Bildvorschau ist zu groß.", (await Assert.ThrowsAsync<ApiException>(() => api.Thumbnail("f", default))).Message);
        using (var api = Thumbnails(new Unsized(new byte[limit]), "image/jpeg"))
            Assert.Equal(limit, (await api.Thumbnail("f", default)).Length);
    }
}
