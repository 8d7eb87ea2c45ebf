/*
 * Holds the shared validation rules for documents and packages: strict JSON parsing with size,
 * depth and duplicate-name checks, SHA-256 hex digests, identifier, version and label checks,
 * package entry path checks, and the bytes a publisher signs for each package. Every check reports
 * failure by throwing ManagerError through Require, so callers can chain checks without testing
 * return values.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO.Compression;

namespace DorvoTix;

internal static class Contract
{
    /// <summary>
    /// Property names must match case exactly, unknown properties fail deserialization, numbers
    /// written as strings are refused, and nesting stops at 24 levels, the same depth as the raw
    /// parse.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        MaxDepth = 24
    };
    /// <summary>
    /// These are sizes written as shifts: 512 MiB per archive, 1 GiB unpacked and 2 MiB per JSON
    /// document.
    /// </summary>
    internal const long MaxZip = 512L << 20;
    internal const long MaxUnpacked = 1024L << 20;
    internal const int MaxDocument = 2 << 20;
    internal static readonly Version ManagerVersion = new(1, 0, 0);

    internal static void Require(bool ok, string why)
    {
        if (!ok) throw new ManagerError(why);
    }

    /// <summary>
    /// The bytes are parsed twice, first as a JsonDocument so duplicate names are rejected before
    /// binding, then into T. A JSON null root also fails as an empty document.
    /// </summary>
    internal static T Parse<T>(byte[] bytes)
    {
        Require(bytes.Length > 0 && bytes.Length <= MaxDocument, "Invalid document size.");
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = Json.MaxDepth });
        NoDuplicate(document.RootElement);
        return JsonSerializer.Deserialize<T>(document, Json)
               ?? throw new ManagerError("Empty document.");
    }

    private static void NoDuplicate(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Names that differ only in case count as duplicates, so {"a":1,"A":2} is rejected
            // even though the serializer itself is case-sensitive.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                Require(seen.Add(property.Name), "Duplicate JSON property.");
                NoDuplicate(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
                NoDuplicate(item);
        }
    }

    internal static string Digest(Stream stream) =>
        Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();

    internal static string Digest(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    internal static bool IsDigest(string? s) =>
        s is not null && Regex.IsMatch(s, @"\A[a-f0-9]{64}\z");

    internal static bool Id(string? s) =>
        s is not null && Regex.IsMatch(s, @"\A[a-z][a-z0-9]*(?:[.-][a-z0-9]+)+\z") && s.Length <= 80;

    /// <summary>
    /// Each part is 0 or one to six digits with no leading zero and no suffix, so 1.10.0 passes
    /// while 1.02.0 and 1.0.0-beta fail.
    /// </summary>
    internal static Version SemVer(string? s)
    {
        Require(s is not null &&
                Regex.IsMatch(s, @"\A(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z"),
            "Expected a stable x.y.z version.");
        return Version.Parse(s!);
    }

    internal static bool Label(string? s, int max) =>
        s is not null && s.Length > 0 && s.Length <= max &&
        !s.Any(char.IsControl);

    internal static string EntryPath(string s)
    {
        Require(s.Length > 0 && s.Length <= 220 &&
                s.All(c => char.IsAsciiLetterOrDigit(c) || "/@+_.-".Contains(c)),
            "Unsafe package entry name.");
        // Only the text before a component's first dot is tested against the device names, so
        // con.txt and Aux.dat fail while console.txt passes.
        foreach (var component in s.Split('/'))
        {
            Require(component.Length > 0 && component.Length <= 100 &&
                    !component.EndsWith('.') && component is not "." and not ".." &&
                    !Regex.IsMatch(component.Split('.')[0],
                        @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z",
                        RegexOptions.IgnoreCase),
                "Unsafe package entry component.");
        }
        return s;
    }

    /// <summary>
    /// The signed text is the id, version, digest and byte count in invariant culture, joined by
    /// newlines with no trailing newline.
    /// </summary>
    internal static byte[] PackageDescriptor(string id, Release r)
    {
        ReadOnlySpan<string> fields = [id, r.Version, r.Sha256, r.Bytes.ToString(System.Globalization.CultureInfo.InvariantCulture)];
        return Encoding.UTF8.GetBytes(string.Join('\n', fields));
    }
}
