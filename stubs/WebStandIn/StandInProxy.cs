// Stand-in (not part of ValtaLor) for the outside web services the program calls: a local proxy on
// 127.0.0.1 that answers CONNECT for any host, terminates TLS with a certificate for that host
// signed by its own CA, and answers each HTTP/1.1 request through Answers, from the host's folder.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace WebStandIn;

/// <summary>
/// A connection reads one CONNECT head, then serves up to 1000 requests over TLS, each read,
/// answered and written before the next, so requests on one connection never overlap. Connections
/// run as parallel tasks that share Answers and the authority's per-host certificate cache.
/// </summary>
public sealed class StandInProxy : IDisposable
{
    private const int MaxHeadBytes = 64 * 1024;
    private const int MaxBodyBytes = 64 * 1024 * 1024;
    private const int MaxRequestsPerConnection = 1000;
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stopping = new();

    public StandInProxy(string rootFolder, CertificateAuthority authority)
    {
        Answers = new Answers(rootFolder);
        Authority = authority;
        listener.Start();
        _ = AcceptLoopAsync();
    }

    public Answers Answers { get; }

    public CertificateAuthority Authority { get; }

    public Uri ProxyUri => new($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

    public void Dispose()
    {
        stopping.Cancel();
        listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stopping.Token);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            _ = Task.Run(() => ServeConnectionAsync(client));
        }
    }

    private async Task ServeConnectionAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var network = client.GetStream();
            var connect = await ReadHeadAsync(network);
            if (connect == null)
                return;

            // Unlike a general HTTP proxy, which forwards plain requests sent with an absolute
            // URL, this one answers anything but CONNECT with 405 and closes.
            if (!connect.Method.Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
            {
                await WriteResponseAsync(network, new Response(405, "text/plain", Encoding.UTF8.GetBytes("Only CONNECT tunnels are served.")), false);
                return;
            }

            var host = connect.Target.Split(':')[0].ToLowerInvariant();
            await network.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
            await using var tls = new SslStream(network);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = Authority.GetHostCertificate(host),
                ApplicationProtocols = [SslApplicationProtocol.Http11],
            });

            for (var i = 0; i < MaxRequestsPerConnection; i++)
            {
                var request = await ReadHeadAsync(tls);
                if (request == null)
                    return;

                if (request.Header("Expect")?.Equals("100-continue", StringComparison.OrdinalIgnoreCase) == true)
                    await tls.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray());
                request.Body = await ReadBodyAsync(tls, request);

                var response = Answers.Answer(host, request);
                await WriteResponseAsync(tls, response, request.Method == "HEAD");
                if (request.Header("Connection")?.Equals("close", StringComparison.OrdinalIgnoreCase) == true)
                    return;
            }
        }
        catch (Exception)
        {
            // A client that hangs up, times out or fails the handshake ends only its own connection.
        }
    }

    /// <summary>
    /// Reads a request line and its headers; null when the client closed the connection or stayed
    /// idle past the timeout.
    /// </summary>
    private async Task<Request?> ReadHeadAsync(Stream stream)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        idle.CancelAfter(IdleTimeout);
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < MaxHeadBytes)
        {
            if (await stream.ReadAsync(one, idle.Token) == 0)
                return null;

            head.Add(one[0]);
            if (head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n')
                break;
        }

        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length < 3)
            return null;

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        return new Request(requestLine[0].ToUpperInvariant(), requestLine[1], headers);
    }

    private static async Task<byte[]> ReadBodyAsync(Stream stream, Request request)
    {
        if (request.Header("Transfer-Encoding")?.Contains("chunked", StringComparison.OrdinalIgnoreCase) == true)
        {
            var body = new MemoryStream();
            while (body.Length <= MaxBodyBytes)
            {
                var sizeLine = await ReadLineAsync(stream);
                var size = Convert.ToInt32(sizeLine.Split(';')[0].Trim(), 16);
                if (size == 0)
                {
                    while ((await ReadLineAsync(stream)).Length > 0) { }
                    return body.ToArray();
                }

                body.Write(await ReadExactlyAsync(stream, size));
                await ReadLineAsync(stream);
            }

            throw new InvalidDataException("The request body is too large.");
        }

        return int.TryParse(request.Header("Content-Length"), out var length) && length > 0
            ? await ReadExactlyAsync(stream, length)
            : [];
    }

    private static async Task<byte[]> ReadExactlyAsync(Stream stream, int length)
    {
        var buffer = new byte[length];
        await stream.ReadExactlyAsync(buffer);
        return buffer;
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (line.Length < MaxHeadBytes && await stream.ReadAsync(one) == 1 && one[0] != '\n')
        {
            if (one[0] != '\r')
                line.Append((char)one[0]);
        }

        return line.ToString();
    }

    private static async Task WriteResponseAsync(Stream stream, Response response, bool headOnly)
    {
        // The reason phrase is the enum member's name, so 404 goes out as "NotFound" and 405 as
        // "MethodNotAllowed", not the usual spaced phrases.
        var head = $"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\n" +
                   $"Content-Type: {response.ContentType}\r\n" +
                   $"Content-Length: {response.Body.Length}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (!headOnly)
            await stream.WriteAsync(response.Body);
        await stream.FlushAsync();
    }
}

public sealed class Request(string method, string target, Dictionary<string, string> headers)
{
    public string Method { get; } = method;

    /// <summary>The request target as sent: a path with its query, or host:port for CONNECT.</summary>
    public string Target { get; } = target;

    public byte[] Body { get; set; } = [];

    public string? Header(string name) => headers.TryGetValue(name, out var value) ? value : null;
}

public sealed record Response(int Status, string ContentType, byte[] Body);
