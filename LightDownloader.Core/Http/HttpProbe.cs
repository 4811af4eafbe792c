/*
 * Sends one GET for just the first byte, reads only the response headers, and fills a ProbeResult
 * with total size, range support, content type, ETag, Last-Modified, final URL and a file name.
 * ApplyHeaders copies the item's user agent, referrer, cookies and extra headers onto the request.
 * The name comes from Content-Disposition, then the final URL's last path segment, each passed
 * through Sanitize, and otherwise "download".
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using LightDownloader.Core.Models;

namespace LightDownloader.Core.Http;

public sealed class ProbeResult
{
    public long TotalSize { get; set; } = -1;          // -1 if unknown
    public bool SupportsRanges { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    public string? ETag { get; set; }
    public string? LastModified { get; set; }
    public string FinalUrl { get; set; } = "";
}

/// <summary>
/// Sends a range probe against the download URL to learn the file size, name
/// and whether the server supports partial content (segmenting).
/// </summary>
public static class HttpProbe
{
    public static async Task<ProbeResult> ProbeAsync(HttpClient http, DownloadItem item, CancellationToken ct)
    {
        var result = new ProbeResult { FinalUrl = item.Url };

        using var req = new HttpRequestMessage(HttpMethod.Get, item.Url);
        // Asking for byte 0 only lets a range-capable server answer 206 with the total in
        // Content-Range without sending the file.
        req.Headers.Range = new RangeHeaderValue(0, 0);
        ApplyHeaders(req, item);

        // ResponseHeadersRead returns once headers arrive; disposing resp drops the body unread.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // After redirects the response's request message holds the last URI requested.
        result.FinalUrl = resp.RequestMessage?.RequestUri?.ToString() ?? item.Url;
        result.ContentType = resp.Content.Headers.ContentType?.ToString();
        result.ETag = resp.Headers.ETag?.ToString();
        result.LastModified = resp.Content.Headers.LastModified?.ToString("R");

        // Content-Range is used only on 206, since a 200 ignores the Range header.
        var range = resp.StatusCode == HttpStatusCode.PartialContent ? resp.Content.Headers.ContentRange : null;
        if (range?.Length is long total)
        {
            // 206: server honours byte ranges; total size from Content-Range.
            result.SupportsRanges = true;
            result.TotalSize = total;
        }
        else
        {
            // Range not usable — single stream, no segmentation, size from Content-Length. A 206
            // without a total carries only the one-byte range, so the size stays unknown.
            result.SupportsRanges = false;
            result.TotalSize = resp.StatusCode == HttpStatusCode.PartialContent ? -1 : resp.Content.Headers.ContentLength ?? -1;
        }

        result.FileName = ResolveFileName(resp, result.FinalUrl);
        return result;
    }

    internal static void ApplyHeaders(HttpRequestMessage req, DownloadItem item)
    {
        if (!string.IsNullOrEmpty(item.UserAgent))
            req.Headers.TryAddWithoutValidation("User-Agent", item.UserAgent);
        if (!string.IsNullOrEmpty(item.Referrer))
            req.Headers.TryAddWithoutValidation("Referer", item.Referrer);
        if (!string.IsNullOrEmpty(item.Cookies))
            req.Headers.TryAddWithoutValidation("Cookie", item.Cookies);
        // Extra headers are appended, so a name already set above gains a second value instead of
        // replacing it.
        foreach (var kv in item.Headers)
            req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
    }

    private static string ResolveFileName(HttpResponseMessage resp, string finalUrl)
    {
        var cd = resp.Content.Headers.ContentDisposition;
        // The extended filename* parameter wins over plain filename.
        string? name = cd?.FileNameStar ?? cd?.FileName;
        if (!string.IsNullOrWhiteSpace(name))
            return Sanitize(name.Trim('"'));

        // new Uri throws on a relative or malformed URL, which falls back to "download".
        try
        {
            var uri = new Uri(finalUrl);
            // "/files/my%20report.pdf" yields "my report.pdf"; a path ending in "/" yields an
            // empty name.
            var fromUrl = Path.GetFileName(WebUtility.UrlDecode(uri.AbsolutePath));
            if (!string.IsNullOrWhiteSpace(fromUrl))
                return Sanitize(fromUrl);
        }
        catch { /* fall through */ }
        return "download";
    }

    public static string Sanitize(string name)
    {
        // Each invalid character becomes '_', so "a/b.txt" turns into "a_b.txt".
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        name = name.Trim();
        return string.IsNullOrEmpty(name) ? "download" : name;
    }
}
