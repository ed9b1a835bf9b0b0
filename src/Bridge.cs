/*
 * Serves JSON over plain HTTP/1.1 on the loopback interface. Start binds the port and runs an
 * accept loop on a background thread, which hands each connection to the thread pool. Handle reads
 * one request and adds its body to the query as "text". It refuses requests that look browser-made
 * or name a non-loopback Host, and otherwise passes path and query to Routes.Dispatch with
 * FrameStatsCore.CurrentPath set for the call. Any reply written is status 200 JSON with
 * Connection: close, errors included, so each connection carries one request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FmLlm;

/// Minimal HTTP/1.1 listener on a loopback port.
internal static class Bridge
{
    public static void Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        // Start throws here if the port cannot be bound, before any thread exists.
        listener.Start();
        // A background thread does not keep the process alive at exit.
        var thread = new Thread(() => Loop(listener)) { IsBackground = true, Name = "FmLlmBridge" };
        thread.Start();
    }

    private static void Loop(TcpListener listener)
    {
        while (true)
        {
            try
            {
                var client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Handle(client));
            }
            catch (System.Exception e)
            {
                if (IsConnectionNoise(e)) Plugin.L.LogWarning("Bridge accept: " + e.Message);
                else Plugin.Err("Bridge accept", e);
                // The pause keeps a persistent accept error from spinning the loop.
                Thread.Sleep(250);
            }
        }
    }

    private static void Handle(TcpClient client)
    {
        using (client)
        {
            try
            {
                // Each read waits at most 5 seconds, so a silent client cannot hold a pool thread
                // for long.
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                // leaveOpen is true because the stream belongs to the client, which the using
                // disposes.
                var reader = new System.IO.StreamReader(stream, Encoding.UTF8, false, 8192, true);
                var requestLine = reader.ReadLine() ?? "";
                string line;
                int contentLength = 0;
                bool browser = false, foreignHost = false;
                // Headers end at the blank line, or at end of stream.
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    if (line.StartsWith("Content-Length:", System.StringComparison.OrdinalIgnoreCase))
                        int.TryParse(line.Substring(15).Trim(), out contentLength);
                    // Browser requests carry Origin, Referer or Sec-Fetch-* headers.
                    if (line.StartsWith("Origin:", System.StringComparison.OrdinalIgnoreCase)
                        || line.StartsWith("Referer:", System.StringComparison.OrdinalIgnoreCase)
                        || line.StartsWith("Sec-Fetch-", System.StringComparison.OrdinalIgnoreCase))
                        browser = true;
                    if (line.StartsWith("Host:", System.StringComparison.OrdinalIgnoreCase))
                        foreignHost = !NetCheck.IsLoopbackHostHeader(line.Substring(5));
                }
                var body = "";
                if (contentLength > 0)
                {
                    var buf = new char[contentLength];
                    int read = 0, bytes = 0;
                    // Content-Length counts bytes but the reader yields chars, so bytes of what
                    // was read are tallied to stop at the right point. A body of "é" is 2 bytes
                    // and 1 char: the 2-char buffer gets 1 char, bytes reaches 2 and the loop
                    // ends.
                    while (bytes < contentLength)
                    {
                        int n = reader.Read(buf, read, contentLength - read);
                        // A client that closes early keeps whatever arrived.
                        if (n <= 0) break;
                        bytes += Encoding.UTF8.GetByteCount(buf, read, n);
                        read += n;
                    }
                    body = new string(buf, 0, read);
                }

                var parts = requestLine.Split(' ');
                // A request line without a target is treated as "/".
                var (path, query) = ParseTarget(parts.Length > 1 ? parts[1] : "/");
                // An explicit text parameter in the query wins over the body.
                if (body.Length > 0 && !query.ContainsKey("text")) query["text"] = body;

                string response;
                if (browser | foreignHost)
                {
                    // Requests from a browser or naming a foreign host are refused.
                    response = Json.Err("refused: requests from a web browser / foreign host are not accepted");
                    Plugin.L.LogWarning($"Bridge refused a {(browser ? "browser" : "foreign-host")} request to {path}");
                }
                else
                {
                    try
                    {
                        // Set just for the dispatch and cleared in finally, even when the route
                        // throws.
                        FrameStatsCore.CurrentPath = path;
                        response = Routes.Dispatch(path, query);
                    }
                    catch (System.Exception e)
                    {
                        response = Json.Err(e.GetType().Name + ": " + e.Message);
                    }
                    finally { FrameStatsCore.CurrentPath = null; }
                }

                var bodyBytes = Encoding.UTF8.GetBytes(response);
                // Content-Length is the UTF-8 byte count of the body, not its char count.
                var header = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\n" +
                    "Content-Type: application/json; charset=utf-8\r\n" +
                    $"Content-Length: {bodyBytes.Length}\r\n" +
                    "Connection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(bodyBytes, 0, bodyBytes.Length);
            }
            catch (System.Exception e)
            {
                if (IsConnectionNoise(e)) Plugin.L.LogWarning("Bridge request: " + e.Message);
                else Plugin.Err("Bridge request", e);
            }
        }
    }

    /// A dropped client connection: IO, socket errors, a stream being disposed mid-read, or the
    /// worker thread being unwound for shutdown.
    private static bool IsConnectionNoise(System.Exception e) =>
        e is System.IO.IOException or SocketException or System.ObjectDisposedException
            or System.Threading.ThreadAbortException;

    /// <summary>
    /// "/a?x=1&amp;y=b+c&amp;flag" gives path "/a" with x="1", y="b c" and flag="". Keys are
    /// case-insensitive and a repeated key keeps its last value. '+' becomes a space only in
    /// values, and the path is not unescaped.
    /// </summary>
    private static (string path, System.Collections.Generic.Dictionary<string, string> query) ParseTarget(string target)
    {
        var q = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        int qi = target.IndexOf('?');
        string path = qi < 0 ? target : target.Substring(0, qi);
        if (qi >= 0)
        {
            foreach (var pair in target.Substring(qi + 1).Split('&', System.StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = System.Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                string val = eq < 0 ? "" : System.Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                q[key] = val;
            }
        }
        return (path, q);
    }
}
