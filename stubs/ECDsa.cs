/*
 * Stand-in for System.Security.Cryptography.ECDsa, which Mono does not implement (ECDsa.Create
 * throws NotImplementedException) and whose ImportFromPem and DSASignatureFormat net48 lacks.
 * It lives in namespace DorvoTix so that Trust.cs binds to it unchanged, holds only the members
 * Trust.cs calls, and hands the real work to the BouncyCastle.Cryptography package.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace DorvoTix;

internal enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation
}

internal sealed class ECDsa : IDisposable
{
    private ECPublicKeyParameters key;

    internal static ECDsa Create() => new();

    /// <summary>Reads a PEM SubjectPublicKeyInfo ("PUBLIC KEY") holding an EC key.</summary>
    internal void ImportFromPem(string pem)
    {
        using var reader = new StringReader(pem);
        key = new PemReader(reader).ReadObject() as ECPublicKeyParameters
              ?? throw new CryptographicException("Not an EC public key.");
    }

    /// <summary>Reports the key's named curve; a curve given by explicit parameters has no OID.</summary>
    internal ECParameters ExportParameters(bool includePrivateParameters) =>
        new() { Curve = ECCurve.CreateFromValue(key.PublicKeyParamSet?.Id) };

    /// <summary>Verifies a raw r||s signature over the data hashed with the named algorithm.</summary>
    internal bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat format)
    {
        var verifier = SignerUtilities.GetSigner(hashAlgorithm.Name + "withPLAIN-ECDSA");
        verifier.Init(false, key);
        verifier.BlockUpdate(data, 0, data.Length);
        return verifier.VerifySignature(signature);
    }

    public void Dispose() => key = null;
}
