/*
 * Runs a minimal HTTP/1.1 server on a loopback port that browser extensions call to fetch capture
 * settings, look up media formats and hand over downloads. Start binds the first free port from a
 * short candidate list and starts a background accept loop. The loop hands each connection to
 * HandleAsync, which reads one request, checks its Origin, routes on the path and writes one JSON
 * reply with CORS headers before closing. The /config route records callers in the shared browser
 * table. The /add route either passes the request to a DownloadRequested subscriber or queues it
 * through DownloadManager and raises DownloadCaptured.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LightDownloader.Core.Models;
using LightDownloader.Core.Queue;

namespace LightDownloader.Core.Server;

/// <summary>
/// HTTP on 127.0.0.1 that the browser extensions POST captured downloads to. Loopback-only,
/// and only browser extension origins (or requests without an Origin) are served.
/// </summary>
public sealed class BridgeServer : IDisposable
{
    /// <summary>
    /// Case-insensitive matching lets the extension's JSON property names bind to DownloadRequest
    /// whatever their casing; both deserializing routes share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly DownloadManager _mgr;
    /// <summary>
    /// Null until Start binds a port, so Dispose before Start only clears Running.
    /// </summary>
    private TcpListener _listener;
    private CancellationTokenSource _cts;

    /// <summary>Browsers that have checked in, with the last time each one did.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _seen = new();

    /// <summary>
    /// The port actually bound, which can differ from the one passed to Start.
    /// </summary>
    public int Port { get; private set; }
    public bool Running { get; private set; }
    public string AppVersion { get; set; } = "1.0";
    /// <summary>
    /// Raised on the connection's worker thread after /add has queued and started the item.
    /// </summary>
    public event Action<DownloadItem> DownloadCaptured;

    /// <summary>Fired when a link arrives and "ask where to save" is on. The UI owns the
    /// dialog, and a dialog waiting on this server could not answer itself.</summary>
    public event Action<DownloadRequest> DownloadRequested;
    /// <summary>
    /// Exposes the live table read-only; keys are lowercased browser names and values are local
    /// times.
    /// </summary>
    public IReadOnlyDictionary<string, DateTime> SeenBrowsers => _seen;

    public BridgeServer(DownloadManager mgr) { _mgr = mgr; }

    public void Start(int preferredPort)
    {
        // Tries the preferred port first, then the fixed fallbacks, and Distinct drops a repeat: a
        // preferred 7415 gives the order 7415, 7414, 7416, 7417.
        foreach (var port in new[] { preferredPort, 7414, 7415, 7416, 7417 }.Distinct())
        {
            try
            {
                var l = new TcpListener(IPAddress.Loopback, port);
                l.Start();
                _listener = l; Port = port; Running = true;
                break;
            }
            catch { }
        }
        // Reached with a null listener only when every candidate port failed to bind.
        if (_listener == null)
            throw new InvalidOperationException("Could not bind a loopback port for the browser bridge.");
        _cts = new CancellationTokenSource();
        // Start returns as soon as the loop is scheduled; requests are served in the background
        // from then on.
        Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            // Cancelling the token or stopping the listener makes the accept throw, and the catch
            // then ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch { break; }
            // Each client is handled without being awaited, so a slow client cannot hold up the
            // next accept; HandleAsync catches its own errors.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        // One request per connection: the client is closed after the reply, which matches the
        // Connection: close header.
        using (client)
        {
            try
            {
                // Sends the small reply at once instead of letting it wait to be coalesced.
                client.NoDelay = true;
                using var stream = client.GetStream();
                var (method, path, headers, body) = await ReadRequestAsync(stream).ConfigureAwait(false);
                var origin = headers.GetValueOrDefault("Origin", "");

                // The listener is loopback-only, but a page in the user's browser can still make a
                // request here, so only extension origins are served. Requests that carry no
                // Origin at all are let through as well.
                var fromExtension = origin.Length == 0
                    || origin.StartsWith("chrome-extension://")
                    || origin.StartsWith("moz-extension://");

                // Preflight requests get a bodyless 204 before the origin check, whatever their
                // origin.
                if (method == "OPTIONS")
                { await WriteAsync(stream, 204, origin, null).ConfigureAwait(false); return; }

                if (!fromExtension)
                {
                    await WriteJsonAsync(stream, 403, origin, new { ok = false, error = "origin not allowed" }).ConfigureAwait(false);
                    return;
                }

                // Splits the target, so "/config?browser=Chrome" gives path "/config" and query
                // "browser=Chrome".
                var query = ""; var p = path.IndexOf('?');
                if (p >= 0) { query = path[(p + 1)..]; path = path[..p]; }

                // Routes on the exact path only; the method is not checked, so any verb reaches a
                // route.
                switch (path)
                {
                    case "/ping":
                        await WriteJsonAsync(stream, 200, origin, new { ok = true, app = "LightDownloader", version = AppVersion }).ConfigureAwait(false);
                        break;

                    case "/config":
                    {
                        // QueryValue returns "" when the key is absent, so nothing is recorded
                        // then, and "" is what CapturesBrowser receives.
                        var browser = QueryValue(query, "browser");
                        if (!string.IsNullOrEmpty(browser))
                            _seen[browser.ToLowerInvariant()] = DateTime.Now;
                        var st = _mgr.Settings;
                        await WriteJsonAsync(stream, 200, origin, new
                        {
                            ok = true,
                            app = "LightDownloader",
                            version = AppVersion,
                            capture = st.CapturesBrowser(browser),
                            types = AppSettings.SplitList(st.CaptureFileTypes)
                                     .Select(t => t.TrimStart('.').ToUpperInvariant()),
                            skip = AppSettings.SplitList(st.SkipSites),
                            videoButton = st.VideoButton,
                        }).ConfigureAwait(false);
                        break;
                    }

                    case "/media/formats":
                    {
                        DownloadRequest media = null;
                        // Malformed JSON leaves media null and is answered like a missing url,
                        // with 400.
                        try { media = JsonSerializer.Deserialize<DownloadRequest>(body, Json); }
                        catch { }
                        if (media == null || string.IsNullOrWhiteSpace(media.Url))
                        {
                            await WriteJsonAsync(stream, 400, origin, new { ok = false, error = "missing url" }).ConfigureAwait(false);
                            break;
                        }
                        try
                        {
                            // Lookup failures are answered with status 200 and ok=false, so the
                            // extension reads the error from the body.
                            var info = await _mgr.GetMediaInfoAsync(media).ConfigureAwait(false);
                            await WriteJsonAsync(stream, 200, origin, new
                            {
                                ok = true,
                                title = info.Title,
                                options = info.Options.Select(o => new
                                {
                                    id = o.Id,
                                    label = o.Label,
                                    detail = o.Detail,
                                    size = Video.MediaInfo.SizeText(o.Size),
                                }),
                            }).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            await WriteJsonAsync(stream, 200, origin, new { ok = false, error = ex.Message }).ConfigureAwait(false);
                        }
                        break;
                    }

                    case "/add":
                    {
                        DownloadRequest req = null;
                        try { req = JsonSerializer.Deserialize<DownloadRequest>(body, Json); }
                        catch { }
                        if (req == null || string.IsNullOrWhiteSpace(req.Url))
                        {
                            await WriteJsonAsync(stream, 400, origin, new { ok = false, error = "missing url" }).ConfigureAwait(false);
                            break;
                        }
                        // With no subscriber, the request falls through and is added directly even
                        // when ask-where-to-save is on; with one, nothing is queued here and the
                        // reply carries pending=true but no id.
                        if (_mgr.Settings.AskWhereToSave && DownloadRequested != null)
                        {
                            DownloadRequested.Invoke(req);
                            await WriteJsonAsync(stream, 200, origin, new { ok = true, pending = true }).ConfigureAwait(false);
                            break;
                        }
                        // Queued and started at once; the new item's id is what the extension gets
                        // back.
                        var item = _mgr.Add(req, start: true);
                        DownloadCaptured?.Invoke(item);
                        await WriteJsonAsync(stream, 200, origin, new { ok = true, id = item.Id }).ConfigureAwait(false);
                        break;
                    }

                    default:
                        await WriteJsonAsync(stream, 404, origin, new { ok = false, error = "not found" }).ConfigureAwait(false);
                        break;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads until the blank line that ends the headers, parses the request line and headers, then
    /// collects the body by Content-Length. An empty tuple comes back when no header end was seen,
    /// and HandleAsync then answers 404.
    /// </summary>
    private static async Task<(string Method, string Path, Dictionary<string, string> Headers, string Body)> ReadRequestAsync(NetworkStream stream)
    {
        var buffer = new byte[16 * 1024];
        using var acc = new MemoryStream();
        int headerEnd = -1;
        while (headerEnd < 0)
        {
            int n = await stream.ReadAsync(buffer).ConfigureAwait(false);
            if (n <= 0) break;
            acc.Write(buffer, 0, n);
            // GetBuffer can be longer than the data written, so the search is limited to
            // acc.Length; the whole buffer is rescanned after every read.
            headerEnd = IndexOfDoubleCrlf(acc.GetBuffer(), (int)acc.Length);
            if (acc.Length > 1_000_000) break; // sanity
        }
        var head = acc.GetBuffer();
        int headLen = (int)acc.Length;
        // Reached when the peer closed or the size cap hit before a blank line appeared.
        if (headerEnd < 0) return ("", "", new Dictionary<string, string>(), "");

        // headerEnd points at the first CR of the blank line, so the header text excludes it.
        var headerText = Encoding.ASCII.GetString(head, 0, headerEnd);
        var lines = headerText.Split("\r\n");
        var requestLine = lines[0].Split(' ');
        string method = requestLine.Length > 0 ? requestLine[0] : "";
        string path = requestLine.Length > 1 ? requestLine[1] : "";
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            int c = lines[i].IndexOf(':');
            // A line with no colon, or one starting with a colon, is skipped; a repeated header
            // keeps its last value.
            if (c > 0) headers[lines[i][..c].Trim()] = lines[i][(c + 1)..].Trim();
        }

        // Skips the four bytes of CR LF CR LF.
        int bodyStart = headerEnd + 4;
        // A missing or non-numeric Content-Length is read as 0, and a negative one also leaves the
        // body empty.
        int contentLength = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var length) ? length : 0;

        // The body is collected in its own stream, apart from the header bytes held in `acc`.
        using var bodyBytes = new MemoryStream();
        if (contentLength > 0)
        {
            // Body bytes that arrived with the headers: with headLen 300, bodyStart 250 and
            // contentLength 40, already is 50 and only 40 are kept.
            int already = headLen - bodyStart;
            if (already > 0)
                bodyBytes.Write(head, bodyStart, Math.Min(already, contentLength));
            // A peer that closes early yields a shorter body, returned as received.
            while (bodyBytes.Length < contentLength)
            {
                int r = await stream.ReadAsync(buffer).ConfigureAwait(false);
                if (r <= 0) break;
                bodyBytes.Write(buffer, 0, r);
            }
        }
        var body = Encoding.UTF8.GetString(bodyBytes.GetBuffer(), 0, (int)bodyBytes.Length);
        return (method, path, headers, body);
    }

    /// <summary>
    /// Returns the first part whose key matches exactly and case-sensitively, with its value
    /// percent-decoded: "a=1&amp;browser=Edge%20X" gives "Edge X". An absent key gives "".
    /// </summary>
    private static string QueryValue(string query, string key)
    {
        foreach (var part in query.Split('&'))
        {
            int e = part.IndexOf('=');
            if (e > 0 && part[..e] == key) return Uri.UnescapeDataString(part[(e + 1)..]);
        }
        return "";
    }

    /// <summary>
    /// Returns the index of the first CR of the first CR LF CR LF (bytes 13, 10, 13, 10) within len
    /// bytes, or -1.
    /// </summary>
    private static int IndexOfDoubleCrlf(byte[] buf, int len)
    {
        for (int i = 0; i + 3 < len; i++)
            if (buf[i] == 13 && buf[i + 1] == 10 && buf[i + 2] == 13 && buf[i + 3] == 10) return i;
        return -1;
    }

    /// <summary>
    /// Default serializer options keep the anonymous types' property names as written, so the
    /// extension sees "ok", "error", "id" and so on.
    /// </summary>
    private static Task WriteJsonAsync(NetworkStream s, int status, string origin, object payload)
        => WriteAsync(s, status, origin, JsonSerializer.SerializeToUtf8Bytes(payload));

    private static async Task WriteAsync(NetworkStream s, int status, string origin, byte[] body)
    {
        // With no Origin to echo, answer with `*` rather than sending no
        // Access-Control-Allow-Origin at all.
        var allowed = string.IsNullOrEmpty(origin) ? "*" : origin;
        var sb = new StringBuilder();
        sb.Append($"HTTP/1.1 {status} {Reason(status)}\r\n");
        sb.Append($"Access-Control-Allow-Origin: {allowed}\r\n");
        sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
        sb.Append("Access-Control-Allow-Headers: Content-Type\r\n");
        sb.Append("Connection: close\r\n");
        // A null body, as for the 204 preflight, gets no Content-Type and a zero Content-Length;
        // both branches end the header block with the blank line.
        if (body != null)
        {
            sb.Append("Content-Type: application/json\r\n");
            sb.Append("Content-Length: ").Append(body.Length).Append("\r\n\r\n");
        }
        else sb.Append("Content-Length: 0\r\n\r\n");
        var head = Encoding.ASCII.GetBytes(sb.ToString());
        await s.WriteAsync(head).ConfigureAwait(false);
        if (body != null) await s.WriteAsync(body).ConfigureAwait(false);
        await s.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Any status outside the table gets the reason text "OK".
    /// </summary>
    private static string Reason(int status) => status switch
    {
        200 => "OK", 204 => "No Content", 400 => "Bad Request",
        403 => "Forbidden", 404 => "Not Found", 500 => "Internal Server Error", _ => "OK",
    };

    public void Dispose()
    {
        // Cancelling ends the accept loop and stopping releases the port; handlers already running
        // finish their own connection.
        try { Running = false; _cts?.Cancel(); _listener?.Stop(); } catch { }
    }
}
