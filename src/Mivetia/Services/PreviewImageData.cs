/*
 * Loads encoded image bytes into an in-memory stream and returns it only if the image is small
 * enough. The limits are at most 4 MiB of data, at most 4096 px per side and at most 4,000,000
 * pixels; for example, 4096×1000 = 4,096,000 is rejected. The decoder only reads the dimensions.
 * On success the caller owns the stream, rewound to position 0. On any failure or cancellation the
 * stream is disposed before the exception propagates.
 */
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Mivetia.Services;

public static class PreviewImageData
{
    public static async Task<InMemoryRandomAccessStream> Open(byte[] bytes, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (bytes.Length > 4_194_304) throw new ApiException("Die Bildvorschau ist zu groß.");
        var stream = new InMemoryRandomAccessStream();
        try
        {
            using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes); await writer.StoreAsync();
            }
            cancellation.ThrowIfCancellationRequested(); stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            if (decoder.PixelWidth > 4096 || decoder.PixelHeight > 4096 || (ulong)decoder.PixelWidth * decoder.PixelHeight > 4_000_000)
                throw new ApiException("Die Vorschauabmessungen sind zu groß.");
            cancellation.ThrowIfCancellationRequested(); stream.Seek(0); return stream;
        }
        catch { stream.Dispose(); throw; }
    }
}
