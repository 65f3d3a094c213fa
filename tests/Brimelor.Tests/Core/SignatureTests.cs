/*
 * Checks how licences and release manifests are signed and verified with Ed25519 keys through
 * BouncyCastle, and the order in which a licence's status is decided. The helpers make a key pair,
 * sign a message, and build a licence whose signature covers its canonical message. Manifests are
 * signed the same way inline.
 */
using System.Security.Cryptography;
using Brimelor.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Brimelor.Tests.Core;

// Licences and manifests signed here use a key made for the test, never the embedded one.
public class SignatureTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
    private static readonly string Device = DeviceFingerprint.Compute("machine-a");

    private static (Ed25519PrivateKeyParameters Private, byte[] Public) NewKey()
    {
        // Returns the private parameters for signing together with the encoded public key that the
        // verifiers take.
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        return (key, key.GeneratePublicKey().GetEncoded());
    }

    private static byte[] Sign(Ed25519PrivateKeyParameters key, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    private static ActivationLicense License(Ed25519PrivateKeyParameters key, string device, DateTimeOffset? expires)
    {
        // The first copy exists only to produce the canonical message; because the signed copy
        // then verifies, that message leaves out the signature field.
        var unsigned = new ActivationLicense("L1", device, Now.AddDays(-2), expires, new byte[64]);
        return new ActivationLicense("L1", device, Now.AddDays(-2), expires, Sign(key, unsigned.CanonicalMessage()));
    }

    [Fact]
    public void Licence_status_follows_signature_then_device_then_expiry()
    {
        var (key, publicKey) = NewKey();
        Assert.Equal(LicenseStatus.Activated, LicenseVerifier.Status(License(key, Device, null), Device, Now, publicKey));
        // This licence for another machine also expires at Now, yet its status is DeviceMismatch,
        // so the device is checked before expiry.
        Assert.Equal(LicenseStatus.DeviceMismatch,
            LicenseVerifier.Status(License(key, DeviceFingerprint.Compute("machine-b"), Now), Device, Now, publicKey));
        // Expiring exactly at Now already counts as expired, while the null expiry above stays
        // activated.
        Assert.Equal(LicenseStatus.Expired, LicenseVerifier.Status(License(key, Device, Now), Device, Now, publicKey));
        Assert.Equal(LicenseStatus.Missing, LicenseVerifier.Status(null, Device, Now, publicKey));
    }

    [Fact]
    public void Licence_signed_by_another_key_is_refused_by_the_embedded_key()
    {
        var (key, publicKey) = NewKey();
        var license = License(key, Device, null);
        // Without a key argument the embedded key is used, and that key did not sign this licence.
        Assert.Equal(LicenseStatus.InvalidSignature, LicenseVerifier.Status(license, Device, Now));
        Assert.Equal(LicenseStatus.InvalidSignature, LicenseVerifier.Status(license, Device, Now, NewKey().Public));
        Assert.True(LicenseVerifier.VerifySignature(license, publicKey));
    }

    [Fact]
    public void Release_manifest_verifies_only_with_its_key_and_unchanged_fields()
    {
        var (key, publicKey) = NewKey();
        ReleaseManifest Manifest(string url, byte[] signature) => new(
            ReleaseManifest.DefaultProduct, ReleaseManifest.DefaultChannel, ReleaseVersion.Parse("1.2.3"), Now,
            Convert.ToHexStringLower(SHA256.HashData([1, 2, 3])), url, 3, signature);
        // The signature is made over the canonical message of the same field values it is then
        // attached to.
        var signed = Manifest("https://example.invalid/a.nupkg",
            Sign(key, Manifest("https://example.invalid/a.nupkg", new byte[64]).CanonicalMessage()));

        Assert.True(ReleaseVerifier.VerifySignature(signed, publicKey));
        Assert.False(ReleaseVerifier.VerifySignature(signed));
        // Changing only the URL breaks the signature, so the URL is part of the signed message.
        Assert.False(ReleaseVerifier.VerifySignature(
            Manifest("https://example.invalid/b.nupkg", signed.Signature.ToArray()), publicKey));
        // IsNewer is strict: 1.2.3 is newer than 1.2.2 but not newer than itself.
        Assert.True(ReleaseVerifier.IsNewer(signed, ReleaseVersion.Parse("1.2.2")));
        Assert.False(ReleaseVerifier.IsNewer(signed, ReleaseVersion.Parse("1.2.3")));
    }
}
