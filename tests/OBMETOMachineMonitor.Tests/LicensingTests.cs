/*
 * Tests cover licence activation, signature verification and claim extraction from command-line
 * arguments. SignWithTestKey signs a payload with an RSA key generated on each call, which differs
 * from the key LicenseService checks against. Its documents therefore verify only against the
 * public PEM it returns, which lets the tests exercise both rejection and acceptance. Claim tests
 * put an unrelated flag first so extraction must skip it.
 */
using System.Security.Cryptography;
using OBMETO.MachineMonitor.Core.Licensing;

namespace OBMETO.MachineMonitor.Tests;

public class LicensingTests
{
    private static (SignedLicenseDocument Doc, string PublicPem) SignWithTestKey()
    {
        // A new 2048-bit key per call, disposed at the end. Only its exported PEM strings leave
        // the method.
        using var rsa = RSA.Create(2048);
        var payload = new LicensePayload
        {
            LicenseId = "T-1", Customer = "Test Shop", Edition = "Pro", HardwareId = "*",
            MaxMachines = 5, Features = ["PRO"], IssuedAt = DateTimeOffset.UtcNow,
        };
        // The signature covers the payload as it is at this point, so any later change to a
        // payload field breaks verification.
        var doc = new SignedLicenseDocument { Payload = payload, Signature = LicenseCrypto.Sign(payload, rsa.ExportRSAPrivateKeyPem()) };
        return (doc, rsa.ExportRSAPublicKeyPem());
    }

    [Fact]
    public void Activation_refuses_garbage_and_documents_not_signed_by_the_embedded_key()
    {
        var dir = TestSupport.TempPath("");
        var svc = new LicenseService(dir);
        var (doc, _) = SignWithTestKey();

        var garbage = svc.ActivateFromText("not a licence");
        Assert.False(garbage.IsValid);
        Assert.Equal("Invalid license format.", garbage.StatusMessage);

        // The document is well formed but signed with a foreign key. It is rejected with a message
        // about the signature and leaves no features, no licensed state and no store file behind.
        var foreign = svc.ActivateFromText(LicenseCrypto.EncodeDocument(doc));
        Assert.False(foreign.IsValid);
        Assert.Contains("signature", foreign.StatusMessage);
        Assert.False(svc.IsLicensed);
        Assert.Equal(LicenseFeatures.None, svc.Current.Features);
        Assert.False(svc.HasFeature(LicenseFeatures.Collect));
        Assert.False(File.Exists(svc.LicenseStorePath));
    }

    [Fact]
    public void Verify_accepts_the_signing_key_and_rejects_a_changed_payload()
    {
        var (doc, pub) = SignWithTestKey();
        // The document is encoded and decoded before verifying, so the signature is checked on a
        // decoded copy. The null-forgiving operator is needed because DecodeDocument can return
        // null.
        var decoded = LicenseCrypto.DecodeDocument(LicenseCrypto.EncodeDocument(doc))!;
        Assert.True(LicenseCrypto.Verify(decoded, pub));
        // Without an explicit key, Verify uses the embedded key, which did not sign this document.
        Assert.False(LicenseCrypto.Verify(decoded));

        // MaxMachines is raised after signing, so the same key now rejects the document.
        decoded.Payload.MaxMachines = 500;
        Assert.False(LicenseCrypto.Verify(decoded, pub));
    }

    [Theory]
    [InlineData("obmeto-monitor://activate?claim=abc123", "abc123")]
    [InlineData("obmeto-monitor://activate/XYZ-9", "XYZ-9")]
    [InlineData("--claim=tok-42", "tok-42")]
    [InlineData("0123456789abcdef0123456789ABCDEF", "0123456789abcdef0123456789ABCDEF")]
    public void Claim_is_taken_from_a_link_a_flag_or_a_bare_hex_token(string arg, string expected)
    {
        // The claim is found even when an unrelated flag comes first in the argument list.
        Assert.True(PendingClaimStore.TryExtractClaim(new[] { "--verbose", arg }, out var claim));
        Assert.Equal(expected, claim);
    }

    [Fact]
    public void No_claim_in_empty_or_unrelated_arguments()
    {
        Assert.False(PendingClaimStore.TryExtractClaim(Array.Empty<string>(), out _));
        // Neither a link to a path other than activate nor the short token "abc" is taken as a
        // claim.
        Assert.False(PendingClaimStore.TryExtractClaim(new[] { "obmeto-monitor://settings", "abc" }, out _));
    }
}
