using System.Net;
using System.Net.Http.Headers;

namespace Norvirex;

/// <summary>
/// Puts a local file at a signed upload address, from a given byte to its end, so an upload cut
/// off can carry on from where the bucket says it got to.
/// </summary>
public static class BucketPut
{
    // A large file on a slow line runs well past any fixed ceiling; the job's cancel stops it.
    private static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// One PUT of the bytes from <paramref name="from"/> on, with a Content-Range naming them and
    /// the whole size. <paramref name="progress"/> hears how many bytes the bucket has in all,
    /// those it had before included. A reply that is not a success throws.
    /// </summary>
    public static async Task put(string url, string file, long from, Action<long> progress)
    {
        await using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var size = fs.Length;
        fs.Position = from;
        using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = new Rest(fs, from, progress) };
        req.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, size - 1, size);
        using var resp = await client.SendAsync(req, Cancel.token);
        resp.EnsureSuccessStatusCode();
        progress(size);
    }

    /// <summary>The rest of the file as the request body, counting what has gone out.</summary>
    private sealed class Rest(FileStream fs, long from, Action<long> progress) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            var buf = new byte[81920];
            var sent = from;
            int n;
            while ((n = await fs.ReadAsync(buf, ct)) > 0)
            {
                await stream.WriteAsync(buf.AsMemory(0, n), ct);
                sent += n;
                progress(sent);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = fs.Length - from;
            return true;
        }
    }
}
