// Stands in for: any HTTPS server on the internet that the program talks to (the OpenSubtitles
// API, release feeds, download hosts). It listens on 127.0.0.1 only, with a self-signed
// certificate that this test run makes and trusts for its own process (SSL_CERT_FILE), and hands
// every request to the handler a stand-in gives it. HTTP/1.1, one request per connection.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FreeVideoConverter.StandIns;

/// <summary>One request as the stand-in received it.</summary>
public sealed record StandInRequest(string Method, string Path, IReadOnlyDictionary<string, string> Query,
    IReadOnlyDictionary<string, string> Headers, byte[] Body)
{
    public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : "";
    public JsonDocument Json() => JsonDocument.Parse(Body);
}

/// <summary>The answer a stand-in gives; Location and other headers go in Headers.</summary>
public sealed record StandInResponse(int Status, byte[] Body, string ContentType = "application/json")
{
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
    public static StandInResponse Json(object value, int status = 200) => new(status, JsonSerializer.SerializeToUtf8Bytes(value));
    public static StandInResponse Text(int status, string text) => new(status, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");
}

public sealed class HttpsStandInHost : IDisposable
{
    /// <summary>The run's certificate, for 127.0.0.1 and localhost, trusted by this process only.</summary>
    private static readonly X509Certificate2 Certificate = MakeTrustedCertificate();
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();

    public HttpsStandInHost(Func<StandInRequest, StandInResponse>? handler = null)
    {
        Handler = handler ?? (_ => StandInResponse.Text(404, "No stand-in is listening here."));
        _listener.Start();
        BaseAddress = new Uri($"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
        _ = AcceptAsync();
    }

    /// <summary>The host run by the whole test process; branding.ini points the program's settings at it.</summary>
    public static HttpsStandInHost Shared { get; } = new();

    public Uri BaseAddress { get; }

    /// <summary>Set by a stand-in; replaced by the next one, since tests run one at a time.</summary>
    public Func<StandInRequest, StandInResponse> Handler { get; set; }

    /// <summary>Makes the certificate trusted before the process builds its first TLS chain.</summary>
    public static void Trust() => _ = Certificate;

    private static X509Certificate2 MakeTrustedCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        string file = Path.Combine(Path.GetTempPath(), $"fvc-standin-{Environment.ProcessId}.pem");
        File.WriteAllText(file, made.ExportCertificatePem());
        // OpenSSL, and so .NET and Python on Linux, read their trusted roots from this file. .NET keeps
        // its own copy of the environment, so the native one is set too, before the first TLS chain;
        // the copy is what child processes inherit.
        setenv("SSL_CERT_FILE", file, 1);
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", file);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(file);
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        await using (var tls = new SslStream(client.GetStream()))
        {
            try
            {
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificate });
                var request = await ReadRequestAsync(tls);
                StandInResponse response;
                try { response = Handler(request); }
                catch (Exception error) { response = StandInResponse.Text(500, error.Message); }
                var head = new StringBuilder($"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\n");
                head.Append($"Content-Type: {response.ContentType}\r\nContent-Length: {response.Body.Length}\r\nConnection: close\r\n");
                foreach (var (name, value) in response.Headers) head.Append($"{name}: {value}\r\n");
                await tls.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
                if (request.Method != "HEAD") await tls.WriteAsync(response.Body);
                await tls.FlushAsync();
            }
            catch (Exception error) when (error is IOException or System.Security.Authentication.AuthenticationException or InvalidDataException) { }
        }
    }

    private static async Task<StandInRequest> ReadRequestAsync(Stream stream)
    {
        string[] start = (await ReadLineAsync(stream)).Split(' ');
        if (start.Length != 3) throw new InvalidDataException("Not an HTTP request.");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (string line; (line = await ReadLineAsync(stream)).Length > 0;)
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        var body = new MemoryStream();
        if (headers.GetValueOrDefault("Transfer-Encoding", "").Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            for (int size; (size = Convert.ToInt32((await ReadLineAsync(stream)).Split(';')[0].Trim(), 16)) > 0; await ReadLineAsync(stream))
                await CopyAsync(stream, body, size);
            while ((await ReadLineAsync(stream)).Length > 0) { }
        }
        else if (int.TryParse(headers.GetValueOrDefault("Content-Length"), out int length)) await CopyAsync(stream, body, length);
        string target = start[1];
        int mark = target.IndexOf('?');
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string pair in mark < 0 ? [] : target[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            query[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
        }
        return new StandInRequest(start[0], Uri.UnescapeDataString(mark < 0 ? target : target[..mark]), query, headers, body.ToArray());
    }

    private static async Task CopyAsync(Stream from, Stream to, int count)
    {
        byte[] buffer = new byte[count];
        await from.ReadExactlyAsync(buffer);
        await to.WriteAsync(buffer);
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var line = new List<byte>();
        byte[] one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one) == 0) throw new IOException("The connection closed mid-request.");
            if (one[0] == '\n') return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            if (line.Count > 65_536) throw new InvalidDataException("The request line is too long.");
            line.Add(one[0]);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
