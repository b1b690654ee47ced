// Stand-in for the SDM host's manifest check: a signed envelope {"payload": base64, "signature": base64},
// RSA PKCS#1 v1.5 with SHA-256 over the payload bytes.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SDM.Core.Update;

public sealed class UpdateManifestPayload
{
    public string Channel { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public UpdateRelease Latest { get; set; } = new();
}

public sealed record UpdateManifestVerification(
    bool Success,
    string Reason,
    UpdateManifestPayload? Payload = null,
    bool UpdateAvailable = false);

public static class UpdateManifestVerifier
{
    public static UpdateManifestVerification Verify(
        string envelopeJson,
        string publicKeyPem,
        string expectedChannel,
        string installedVersion,
        string? versionFloor,
        DateTimeOffset nowUtc)
    {
        byte[] payloadBytes;
        byte[] signature;
        try
        {
            var envelope = JsonConvert.DeserializeObject<Dictionary<string, string>>(envelopeJson) ?? [];
            payloadBytes = Convert.FromBase64String(envelope["payload"]);
            signature = Convert.FromBase64String(envelope["signature"]);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or ArgumentException)
        {
            return Refuse("更新清单格式无法识别。");
        }

        using var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(publicKeyPem);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            return Refuse("更新公钥无效。");
        }

        if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return Refuse("更新清单签名无效。");

        UpdateManifestPayload? payload;
        try
        {
            payload = JsonConvert.DeserializeObject<UpdateManifestPayload>(Encoding.UTF8.GetString(payloadBytes));
        }
        catch (JsonException)
        {
            payload = null;
        }

        if (payload?.Latest?.Package is null || !Version.TryParse(payload.Latest.Version, out var latest))
            return Refuse("更新清单内容无法识别。");
        if (!string.Equals(payload.Channel, expectedChannel, StringComparison.Ordinal))
            return Refuse($"更新清单渠道不符：{payload.Channel}。");
        if (payload.ExpiresAt <= nowUtc)
            return Refuse("更新清单已过期。");
        // A release below the floor means an older signed list is being replayed.
        if (!string.IsNullOrWhiteSpace(versionFloor) && latest < Version.Parse(versionFloor))
            return Refuse("更新清单版本低于安装下限，已拒绝。");

        return new UpdateManifestVerification(true, string.Empty, payload, latest > Version.Parse(installedVersion));
    }

    private static UpdateManifestVerification Refuse(string reason) => new(false, reason);
}
