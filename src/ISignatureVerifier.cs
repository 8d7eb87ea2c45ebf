/*
 * Declares how a payload is checked against domain, key and signature.
 */
namespace DorvoTix;

/// <summary>Project signature seam.</summary>
internal interface ISignatureVerifier
{
    void Verify(string domain, string kid, byte[] payload, string signature);
}
