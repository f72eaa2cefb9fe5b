/*
 * A fresh RSA key signs payloads through CreateForTest, and its public PEM is passed to
 * VerifyActivationCode. Only product "simul" with edition "lifetime" and a non-blank id verifies,
 * and the payload comes back with its id.
 */
using System.Security.Cryptography;
using Simul.Core;

namespace Simul.Tests;

public class LicenseTests
{
    [Fact]
    public void OnlyALifetimeSimulCodeWithAnIdVerifies()
    {
        using var key = RSA.Create(2048);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        string Code(string product, string id, string edition) => LicenseService.CreateForTest(new LicensePayload(product, id, "2026-12-14T00:00:00Z", edition), key);
        Assert.True(LicenseService.VerifyActivationCode(Code("simul", "TEST-1", "lifetime"), out var payload, pem));
        Assert.Equal("TEST-1", payload?.LicenseId);
        Assert.False(LicenseService.VerifyActivationCode(Code("other", "TEST-1", "lifetime"), out _, pem));
        Assert.False(LicenseService.VerifyActivationCode(Code("simul", "TEST-1", "trial"), out _, pem));
        // An id of only whitespace counts as no id.
        Assert.False(LicenseService.VerifyActivationCode(Code("simul", " ", "lifetime"), out _, pem));
    }
}
