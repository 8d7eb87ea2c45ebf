using System;

namespace DorvoTix;

/// <summary>One installable version.</summary>
internal sealed record Release(string Version, DateTimeOffset Date, string Notes,
    Compatibility Compatibility, long Bytes, string Sha256, string Package, string PackageKeyId, string PackageSignature);
