/*
 * Verifies offline activation codes. A code is the base64url JSON payload, a dot, and a base64url
 * RSA-PSS SHA-256 signature over those exact payload bytes, checked against an embedded public
 * key. CreateForTest builds codes in the same format from a private key, and both directions share
 * the base64url helpers.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Simul.Core;

public sealed record LicensePayload(string Product, string LicenseId, string IssuedUtc, string Edition);

public static class LicenseService
{
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvLUPv9DZEIcIOeGkZu6i
Ueb/9p4TF2iBPn0gYGkFA3oPM4s2HB/SwTaxhM7HJetxYXyH11GvdktOI6YFFVSu
ZL+Thvhs7xgQbW4W98kDf11/4RZz6WvQuAxSfOXA96VOT5cSa0DLxhEnRwq4voVN
l8nfl2JFk1CZ+3NakJGSl2JnXea7R6K/DVm1ArpZPXH8kCHkovKrzvGwqDMLXngM
CZj2Dbjc79eLc/hkUhT09/FCvhLC+AHkHxgl7GQC4hnZZ/TBlLRwD80PMOch/1Ok
yKiNHcS8GT7h5ryWsKTFy9LKl7ukfuzEr/P8ik+0osjqLO4sf533IChQJ3Mcc4eN
CQIDAQAB
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Passing publicKeyPem replaces the embedded key, for example with keys generated in tests.
    /// </summary>
    public static bool VerifyActivationCode(string activationCode, out LicensePayload? payload, string? publicKeyPem = null)
    {
        payload = null;
        // Any exception, such as null input, invalid base64, or a malformed key or JSON body,
        // makes the method return false.
        try
        {
            var parts = activationCode.Trim().Split('.');
            // Exactly one dot is required, so "a.b.c" or a code with no dot fails.
            if (parts.Length != 2) return false;
            var body = Base64UrlDecode(parts[0]);
            var signature = Base64UrlDecode(parts[1]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem ?? PublicKeyPem);
            // The signature is checked over the raw decoded bytes before any JSON parsing.
            if (!rsa.VerifyData(body, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return false;
            // payload is assigned once the signature verifies, so it can be non-null even when the
            // product, edition or id check below returns false.
            payload = JsonSerializer.Deserialize<LicensePayload>(body);
            return payload is { Product: "simul", Edition: "lifetime" } && !string.IsNullOrWhiteSpace(payload.LicenseId);
        }
        catch { return false; }
    }

    public static string CreateForTest(LicensePayload payload, RSA privateKey)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = privateKey.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return Base64UrlEncode(body) + "." + Base64UrlEncode(signature);
    }

    private static string Base64UrlEncode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding: length 6 gets two '=' and length 8 gets none. A length of 1
        // mod 4 gets three, which FromBase64String rejects.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }
}
