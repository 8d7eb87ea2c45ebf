/*
 * Declares how a payload is checked against domain, key and signature.
 */
namespace DorvoTix;

internal interface ISignatureVerifier
{
    void Verify(string domain, string kid, byte[] payload, string signature);
}
