/*
 * Checks publisher signatures and the shape of signed catalogs. Read unwraps an envelope, verifies
 * its base64 payload under a domain label, and parses the payload only after verification. Catalog
 * adds product, expiry and per-release checks, including a second signature over each package
 * descriptor. Compatible tests a release against this machine and the manager version.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace DorvoTix;

/// <summary>
/// Keys are PEM strings indexed by key id, and an unknown id fails before any key is loaded.
/// </summary>
internal sealed class P256Verifier(Dictionary<string, string> keys) : ISignatureVerifier
{
    public void Verify(string domain, string kid, byte[] payload, string signature)
    {
        if (!keys.TryGetValue(kid, out var pem))
            throw new ManagerError("Unknown publisher signing key.");
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        var parameters = key.ExportParameters(false);
        // The key must be on the P-256 curve named in the message, so any other ECDSA curve is
        // refused.
        Contract.Require(parameters.Curve.Oid.Value == "1.2.840.10045.3.1.7",
            "Not a P-256 publisher key.");
        // Prefixing the domain and a NUL means a signature made for one domain, such as package,
        // cannot verify as another, such as catalog.
        byte[] message =
            [.. Encoding.UTF8.GetBytes($"galdevel-audio/{domain}/v1\0"), .. payload];
        var raw = Convert.FromBase64String(signature);
        // Signatures are raw r||s, 32 bytes each, and the length check turns away DER-encoded ones
        // before verification.
        Contract.Require(raw.Length == 64 && key.VerifyData(message, raw,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation),
            "Publisher signature did not verify.");
    }
}

internal static class Signed
{
    internal static T Read<T>(byte[] raw, string domain, ISignatureVerifier verifier)
    {
        var envelope = Contract.Parse<Envelope>(raw);
        var payload = Convert.FromBase64String(envelope.Payload);
        verifier.Verify(domain, envelope.KeyId, payload, envelope.Signature);
        return Contract.Parse<T>(payload);
    }

    /// <summary>
    /// Passing fresh as false skips only the expiry test, so a catalog that has lapsed can still be
    /// read.
    /// </summary>
    internal static Catalog Catalog(byte[] raw, Product p, ISignatureVerifier v, bool fresh = true)
    {
        var c = Read<Catalog>(raw, "catalog", v);
        Contract.Require(c.Schema == 1 && c.Product == p.Id && c.Sequence > 0 &&
                         c.Releases is { Length: > 0 and <= 512 } &&
                         (!fresh || c.Expires > DateTimeOffset.UtcNow),
            "Invalid, expired or wrong-product release catalog.");
        // This ordinal set makes a repeated version fail the release check, and it is reused
        // afterwards to confirm that Latest is listed.
        HashSet<string> seen = new(StringComparer.Ordinal);
        Contract.SemVer(c.Latest);
        foreach (var r in c.Releases)
        {
            Contract.SemVer(r.Version);
            var compatibility = r.Compatibility;
            Contract.SemVer(compatibility.MinimumManager);
            // A release may not write a newer schema than it reads, and its package path must be
            // built from its digest, so the archive name and hash cannot disagree.
            Contract.Require(seen.Add(r.Version) && r.Date != default &&
                Contract.Label(r.Notes, 2000) && Contract.Label(compatibility.Notes, 500) &&
                Contract.Label(compatibility.Platform, 48) &&
                compatibility.ReadSchema >= 1 && compatibility.WriteSchema >= 1 &&
                compatibility.WriteSchema <= compatibility.ReadSchema &&
                r.Bytes is > 0 and <= Contract.MaxZip && Contract.IsDigest(r.Sha256) &&
                r.Package == "packages/" + r.Sha256 + ".zip",
                "Invalid release metadata.");
            v.Verify("package", r.PackageKeyId, Contract.PackageDescriptor(p.Id, r), r.PackageSignature);
        }
        Contract.Require(seen.Contains(c.Latest), "Latest version is missing.");
        return c;
    }

    internal static void Compatible(Release r) =>
        Contract.Require(Environment.Is64BitOperatingSystem &&
                         System.Runtime.InteropServices.RuntimeInformation.OSArchitecture ==
                             System.Runtime.InteropServices.Architecture.X64 &&
                         r.Compatibility.Platform == "windows-x64" &&
                         Contract.SemVer(r.Compatibility.MinimumManager) <= Contract.ManagerVersion,
            "This Windows platform or manager version is incompatible.");
}
