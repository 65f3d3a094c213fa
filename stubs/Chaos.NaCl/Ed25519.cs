// Stand-in for the Chaos.NaCl package, which no registry here serves. It holds only the member
// Core calls, Ed25519.Verify, and hands the check on to BouncyCastle's RFC 8032 Ed25519.
namespace Chaos.NaCl;

public static class Ed25519
{
    public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
    {
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(publicKey);
        if (signature.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize
            || publicKey.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize)
            return false;
        return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
    }
}
