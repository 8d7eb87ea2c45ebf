namespace DorvoTix;

/// <summary>A signed document: the payload plus a signature over it and the id of the signing key.</summary>
internal sealed record Envelope(string KeyId, string Payload, string Signature);
