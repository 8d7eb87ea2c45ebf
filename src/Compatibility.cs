namespace DorvoTix;

/// <summary>The platform and manager version a release needs, and the data schemas it reads and writes.</summary>
internal sealed record Compatibility(string Platform, string MinimumManager, int ReadSchema, int WriteSchema, string Notes);
