/*
 * Serves a signed update feed for the tests over HTTP on a free loopback port, signing with an RSA
 * key made per instance and writing its public half as PEM under the test program's Resources
 * folder. Publish builds the stable manifest payload, lets a test alter it before signing or
 * corrupt it after, and stores the envelope and package in Files. The background serve loop looks
 * each request path up in Files and records it in Requests. Dispose closes the listener, which
 * ends that loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Plugin.Platform.Update.Tests;

/// <summary>
/// The update server for the tests: a listener on 127.0.0.1 serving a manifest signed with a key
/// made here, whose public key is put where the plug-in reads it.
/// </summary>
internal sealed class SignedFeed : IDisposable
{
    private readonly RSA _key = RSA.Create(2048);
    private readonly HttpListener _listener = new();

    public SignedFeed()
    {
        // Port 0 makes the OS pick a free port; the probe is stopped so the listener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/update";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The loop runs unawaited until the listener is closed.
        _ = ServeAsync();

        var keyPath = Path.Combine(AppContext.BaseDirectory, "Resources", "UpdatePublicKey.pem");
        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        // Each new feed overwrites this file, so it holds the key of the latest feed.
        File.WriteAllText(keyPath, _key.ExportSubjectPublicKeyInfoPem());
    }

    public string BaseUrl { get; }

    public string PackageUrl => BaseUrl + "/stable/sdm-update.zip";

    public byte[] Package { get; } = Encoding.UTF8.GetBytes("SDM update package");

    /// <summary>What is served, by path.</summary>
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();

    /// <summary>The paths asked for, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>
    /// Publishes a signed stable manifest of the version with the package beside it, and returns
    /// the envelope. change alters the payload before it is signed; tamper changes a payload byte
    /// after.
    /// </summary>
    public string Publish(string version, Action<JObject>? change = null, bool tamper = false)
    {
        var payload = new JObject
        {
            ["channel"] = "stable",
            ["expiresAt"] = DateTimeOffset.UtcNow.AddDays(7),
            ["latest"] = new JObject
            {
                ["version"] = version,
                ["mandatory"] = false,
                ["releaseNotes"] = new JObject { ["zh-CN"] = $"SDM {version} 更新说明", ["en-US"] = $"SDM {version} notes" },
                ["releaseNotesUrl"] = BaseUrl + "/notes.html",
                ["package"] = new JObject
                {
                    ["url"] = PackageUrl,
                    ["fileName"] = "sdm-update.zip",
                    ["sizeBytes"] = Package.Length,
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant()
                }
            }
        };
        change?.Invoke(payload);
        // Compact JSON is signed and carried base64-encoded, so the verifier checks these exact
        // bytes, not a re-serialization.
        var bytes = Encoding.UTF8.GetBytes(payload.ToString(Formatting.None));
        var signature = _key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Flipping the lowest bit of the middle byte after signing, such as byte 50 of 100, leaves
        // the signature unmatched.
        if (tamper)
            bytes[bytes.Length / 2] ^= 0x01;
        var envelope = JsonConvert.SerializeObject(new
        {
            payload = Convert.ToBase64String(bytes),
            signature = Convert.ToBase64String(signature)
        });
        // Keys are request AbsolutePaths, so this is BaseUrl plus "/stable/manifest.json".
        Files["/update/stable/manifest.json"] = Encoding.UTF8.GetBytes(envelope);
        Files["/update/stable/sdm-update.zip"] = Package;
        return envelope;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                // Closing the listener makes the pending wait throw one of these, which ends the
                // loop.
                return;
            }

            var path = context.Request.Url!.AbsolutePath;
            // The path is recorded before lookup, so requests answered with 404 are logged too.
            Requests.Enqueue(path);
            if (Files.TryGetValue(path, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _key.Dispose();
    }
}
