// Stand-in for the alarm cloud's servers, which can't be reached from here (see the README):
// - HTTPS on <https-address>:443 for api.service.example (blacklist IP check and the update
//   server), dns.service.example (the caller's IP), api.alarmservice.example (the cloud API) and
//   www.alarmservice.example (the web site), with server.crt, signed by the stand-ins' test CA.
// - Gateways, one per <address>/<key hex>/<events ports>/<commands ports> argument: each port
//   answers the events (NACK) or commands (HS-NACK) channel request of the test panel.
// Usage: LormeRoCloud <https-address> <gateway>...  (run from this folder: it reads
// server.crt, server.key, blacklist.txt and update/LormeRo.exe from here).
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Parse(args[0]), 443,
    l => l.UseHttps(X509Certificate2.CreateFromPemFile("server.crt", "server.key"))));
var app = builder.Build();

string CallerIp(HttpContext c) => c.Connection.RemoteIpAddress.MapToIPv4().ToString();

// OK:<nonce>:<caller IP>:<first IPv4 address of h>, then one "date,source,info" line for each
// listing of the caller's IP in blacklist.txt ("ip,date,source,info" lines, read at each request).
app.MapGet("/connectivitytest/ipcheck2", (HttpContext c, string k, string h) =>
{
    var ip = CallerIp(c);
    var hostIp = Dns.GetHostAddresses(h).First(a => a.AddressFamily == AddressFamily.InterNetwork);
    var reply = new StringBuilder($"OK:{k}:{ip}:{hostIp}");
    foreach (var line in File.ReadAllLines("blacklist.txt"))
    {
        var items = line.Split(',', 2);
        if (items.Length == 2 && items[0].Trim() == ip)
        {
            reply.Append('\n').Append(items[1].Trim());
        }
    }
    return reply.ToString();
}).RequireHost("api.service.example");

// The update server publishes whatever LormeRo.exe is placed in update/, under its own version.
const string UPDATE = "update/LormeRo.exe";
app.MapGet("/connectivitytest/version", () => File.Exists(UPDATE)
    ? Results.Text(AssemblyName.GetAssemblyName(UPDATE).Version.ToString()) : Results.NotFound())
    .RequireHost("api.service.example");
app.MapGet("/connectivitytest/LormeRo.exe", () => File.Exists(UPDATE)
    ? Results.File(Path.GetFullPath(UPDATE), "application/octet-stream") : Results.NotFound())
    .RequireHost("api.service.example");

app.MapGet("/ip", CallerIp).RequireHost("dns.service.example");

// The cloud API answers with its members' own names, as the test looks for "Data":"OK".
var asIs = new JsonSerializerOptions();
app.MapGet("/", (string req) =>
{
    try
    {
        if (JsonDocument.Parse(req).RootElement.GetProperty("Method").GetString() == "test")
        {
            return Results.Json(new { Result = 0, Data = "OK" }, asIs);
        }
        return Results.Json(new { Result = 1, Error = "Unknown method" }, asIs);
    }
    catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
    {
        return Results.Json(new { Result = 2, Error = "Invalid request" }, asIs);
    }
}).RequireHost("api.alarmservice.example");

app.MapGet("/", () => Results.Text("<html><body>TALMENEX Cloud</body></html>", "text/html"))
    .RequireHost("www.alarmservice.example");

foreach (var spec in args.Skip(1))
{
    var parts = spec.Split('/');
    var gateway = new Gateway(IPAddress.Parse(parts[0]), Convert.FromHexString(parts[1]));
    foreach (var port in parts[2].Split(',', StringSplitOptions.RemoveEmptyEntries))
    {
        gateway.Listen(int.Parse(port), Gateway.EVENTS);
    }
    foreach (var port in parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries))
    {
        gateway.Listen(int.Parse(port), Gateway.COMMANDS);
    }
}

app.Run();

/// <summary>
/// One gateway family. A request is version 1, type (2 events, 3 commands), 32, 0, the 16-byte
/// serial and one AES-CBC block of the message, with the serial's key and IV = key XOR index.
/// The answer is version 1, type NACK (events) or HS-NACK (commands), length 16 little-endian and
/// one block holding the message's first 8 bytes and the little-endian error code.
/// </summary>
class Gateway(IPAddress address, byte[] key)
{
    public const byte EVENTS = 2, COMMANDS = 3;
    const byte NACK = 129, HS_NACK = 133;
    /// <summary>The size of the one-time password that a message must carry after its 8 bytes.</summary>
    const int OTP_SIZE = 16;
    const uint USER_ERROR_OTP_SIZE_MISMATCH = 0x300;

    /// <summary>The panels this gateway knows: only the test panel, with the gateway's key.</summary>
    readonly Dictionary<string, byte[]> Keys = new() { ["TESTTESTTESTTEST"] = key };

    public void Listen(int port, byte channel)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client, channel));
            }
        });
    }

    void Serve(TcpClient client, byte channel)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = new byte[36];
                stream.ReadExactly(request);
                if (request[0] != 1 || request[1] != channel || request[2] != 32
                    || !Keys.TryGetValue(Encoding.ASCII.GetString(request, 4, 16), out var panelKey))
                {
                    return;
                }

                using var aes = Aes.Create();
                aes.Key = panelKey;
                var iv = panelKey.Select((b, i) => (byte)(b ^ i)).ToArray();
                var message = aes.DecryptCbc(request.AsSpan(20, 16), iv);
                if (message.Length < 8 || message.Length == 8 + OTP_SIZE)
                {
                    // A message whose one-time password has the right size would need the panel's
                    // real password, which the stand-in does not know.
                    return;
                }

                var answer = new byte[12];
                Array.Copy(message, answer, 8);
                BitConverter.GetBytes(USER_ERROR_OTP_SIZE_MISMATCH).CopyTo(answer, 8);
                var block = aes.EncryptCbc(answer, iv);
                stream.Write([1, channel == EVENTS ? NACK : HS_NACK, (byte)block.Length, 0]);
                stream.Write(block);
            }
            catch (Exception ex) when (ex is IOException || ex is CryptographicException || ex is EndOfStreamException)
            {
                // A request that can't be read or decrypted gets its connection closed.
            }
        }
    }
}
