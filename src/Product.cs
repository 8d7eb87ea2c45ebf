namespace DorvoTix;

/// <summary>A product the manager installs, with its CLAP bundle name.</summary>
internal sealed record Product(string Id, string Name, string Adapter, string Clap);
