using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace RaldaRex.Stubs;

// Stands in for no server itself: the small HTTP/1.1 server every stand-in runs on, a TcpListener
// on 127.0.0.1. One request per connection, answered, then closed.
public sealed class HttpStub : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly Func<Exchange, Task> _handle;

    public string Address { get; }

    /// <summary>Port 0 takes a free port; the listener is bound when the constructor returns.</summary>
    public HttpStub(int port, Func<Exchange, Task> handle)
    {
        _handle = handle;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { var client = await _listener.AcceptTcpClientAsync(_cts.Token); _ = Task.Run(() => ServeAsync(client)); }
            catch { return; }
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var ex = Exchange.Parse(await ReadHeadAsync(stream), stream, Address, _cts.Token);
                if (ex == null) return;
                await _handle(ex);
                client.Client.Shutdown(SocketShutdown.Send);
            }
            // A client that hangs up mid-answer ends only its own connection.
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine($"stub {Address}: {e}"); }
        }
    }

    /// <summary>Up to the blank line that ends the head; the requests here carry no body.</summary>
    private static async Task<string> ReadHeadAsync(NetworkStream stream)
    {
        var buffer = new byte[16 * 1024];
        int total = 0, n;
        while (total < buffer.Length && (n = await stream.ReadAsync(buffer.AsMemory(total))) > 0)
        {
            total += n;
            var text = Encoding.Latin1.GetString(buffer, 0, total);
            if (text.Contains("\r\n\r\n") || text.Contains("\n\n")) return text;
        }
        return "";
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}

/// <summary>One request and the means to answer it; Base is the server's own base address.</summary>
public sealed record Exchange(string Method, string Path, NameValueCollection Query, Dictionary<string, string> Headers,
    Stream Body, string Base, CancellationToken Aborted)
{
    internal static Exchange? Parse(string head, Stream body, string address, CancellationToken aborted)
    {
        var lines = head.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var first = lines[0].Split(' ');
        if (first.Length < 2) return null;
        var target = first[1].Split('?', 2);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in lines.Skip(1).Where(l => l.Contains(':')))
            headers[l[..l.IndexOf(':')].Trim()] = l[(l.IndexOf(':') + 1)..].Trim();
        return new Exchange(first[0].ToUpperInvariant(), Uri.UnescapeDataString(target[0]),
            HttpUtility.ParseQueryString(target.Length > 1 ? target[1] : ""), headers, body, address, aborted);
    }

    public string? Header(string name) => Headers.GetValueOrDefault(name);

    /// <summary>Text as is, in UTF-8: e.g. a whole head with a status line of its own.</summary>
    public Task WriteAsync(string raw) => Body.WriteAsync(Encoding.UTF8.GetBytes(raw), Aborted).AsTask();

    /// <summary>Status line and headers; without a length the body runs until the connection closes.</summary>
    public Task StartAsync(int code, string type, long? length = null, params string[] headers)
    {
        var reason = code switch { 200 => "OK", 206 => "Partial Content", 404 => "Not Found", 416 => "Range Not Satisfiable", _ => "Status" };
        var lines = new[] { $"HTTP/1.1 {code} {reason}", $"Content-Type: {type}" }
            .Concat(length == null ? [] : [$"Content-Length: {length}"]).Concat(headers).Append("Connection: close");
        return WriteAsync(string.Join("\r\n", lines) + "\r\n\r\n");
    }

    public async Task SendAsync(int code, string type, byte[] body, params string[] headers)
    {
        await StartAsync(code, type, body.Length, headers);
        await Body.WriteAsync(body, Aborted);
    }

    public Task SendAsync(int code, string type, string text, params string[] headers) =>
        SendAsync(code, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text), headers);

    public Task NotFoundAsync() => SendAsync(404, "text/plain", $"not found: {Path}\n");
}
