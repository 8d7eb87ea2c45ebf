using System;

namespace DorvoTix;

/// <summary>What one product offers.</summary>
internal sealed record Catalog(int Schema, string Product,
    long Sequence, DateTimeOffset Expires, string Latest, Release[] Releases);
