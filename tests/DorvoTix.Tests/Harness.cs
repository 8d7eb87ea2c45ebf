/*
 * Builds throwaway sandboxes for the tests. Each Sandbox gets a fresh temporary directory, which
 * stubs/publisher.py, run under python3, initialises with products and later fills with releases.
 * The program's entry point is then invoked in-process with "--sandbox <dir>" put before the
 * command, and its console output and error are captured for each run. Helpers sign payloads with
 * the release key kept in the sandbox, re-sign edited catalogs, build package zips and place
 * archives where Repository looks for them. Tests run one at a time because Main swaps the
 * process-wide Console writers, and some tests change the current directory and environment
 * variables.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvoTix.Tests;

/// <summary>A sandbox made by stubs/publisher.py, and the program's Main run over it.</summary>
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Climbs five directories up from the test output directory to reach the folder that holds
    /// stubs/publisher.py.
    /// </summary>
    internal static readonly string Repo =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
    internal const string Alpha = "audio.galdevel.alpha";
    /// <summary>
    /// A new GUID in "N" form (32 hex digits, no dashes) gives every instance its own directory, so
    /// sandboxes never share files.
    /// </summary>
    internal readonly string Dir = Path.Combine(Path.GetTempPath(), "dorvotix-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// With no products given, Alpha and Beta are registered, each written as id:Name:plugin-file;
    /// extra is appended unchanged to the init command, as in "--http 8080".
    /// </summary>
    internal Sandbox(string extra = null, params string[] products)
    {
        Publisher($"init \"{Dir}\" {(products.Length > 0 ? string.Join(" ", products) : Alpha + ":Alpha:Alpha.clap audio.galdevel.beta:Beta:Beta.clap")} {extra}");
    }

    internal static string Publisher(string arguments)
    {
        // Only the script path is quoted, so every other argument is split on spaces by the
        // command line; callers quote paths themselves.
        var psi = new ProcessStartInfo("python3", $"\"{Path.Combine(Repo, "stubs", "publisher.py")}\" {arguments}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        // Standard output is read to its end before standard error, and only then does the call
        // wait for exit.
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit fails the test with the script's error output as the assertion message.
        Assert.True(process.ExitCode == 0, error);
        return output;
    }

    /// <summary>Publishes a release of the given files through the stand-in.</summary>
    internal void Release(string product, string version, params (string Name, byte[] Bytes)[] files)
    {
        // Files are written under src-<version> in the sandbox, and nested names such as
        // docs/readme.txt get their folders created first.
        var src = Path.Combine(Dir, "src-" + version);
        foreach (var (name, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, name))!);
            File.WriteAllBytes(Path.Combine(src, name), bytes);
        }
        Publisher($"release \"{Dir}\" {product} {version} \"{src}\"");
    }

    internal (int Code, string Out, string Error) Run(params string[] command)
    {
        // The sandbox option always comes first, so a command is parsed exactly as it would be
        // after a --sandbox argument.
        string[] args = ["--sandbox", Dir, .. command];
        return Main(args);
    }

    /// <summary>
    /// The captured writers are swapped in for Console.Out and Console.Error, and the finally block
    /// puts the old ones back even if the entry point throws.
    /// </summary>
    internal static (int Code, string Out, string Error) Main(string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // [args] builds an object array of one element, so the whole string array is passed as
            // Main's single parameter rather than spread into several.
            var code = (int)typeof(ManagerHome).Assembly.EntryPoint!.Invoke(null, [args])!;
            // Only the error text is trimmed; tests compare it to a single message line, while the
            // output is kept as printed for JSON parsing.
            return (code, output.ToString(), error.ToString().Trim());
        }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    /// <summary>
    /// Runs the command, fails the test with the error text unless the exit code is 0, and parses
    /// the output as one JSON document.
    /// </summary>
    internal JsonElement Json(params string[] command)
    {
        var (code, output, error) = Run(command);
        Assert.True(code == 0, error);
        return JsonDocument.Parse(output).RootElement;
    }

    /// <summary>
    /// Each access builds a new ManagerHome over the sandbox, so it reads the files as they are at
    /// that moment.
    /// </summary>
    internal ManagerHome Home => new(Dir);

    /// <summary>Signs as the publisher does, with the release key the stand-in keeps in the sandbox.</summary>
    internal string Sign(string domain, byte[] payload, string pemFile = "release-key.pem")
    {
        // The key is the PEM file the publisher script wrote into the sandbox; release-key.pem
        // unless another file is named.
        using var reader = File.OpenText(Path.Combine(Dir, pemFile));
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, (AsymmetricKeyParameter)new PemReader(reader).ReadObject());
        // The signed message is the UTF-8 text galdevel-audio/<domain>/v1, a NUL byte, then the
        // payload, so the same payload signed under "catalog" and "licence" gives different
        // signatures.
        byte[] message = [.. Encoding.UTF8.GetBytes($"galdevel-audio/{domain}/v1\0"), .. payload];
        signer.BlockUpdate(message, 0, message.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>
    /// Single throws unless publisher.json lists exactly one release key.
    /// </summary>
    internal string ReleaseKeyId =>
        Contract.Parse<Bootstrap>(File.ReadAllBytes(Path.Combine(Dir, "publisher.json"))).ReleaseKeys.Keys.Single();

    /// <summary>The message of the ManagerError that the action must throw.</summary>
    internal static string Refused(Action action) => Assert.Throws<ManagerError>(action).Message;

    /// <summary>
    /// The key id defaults to the release key's, but a caller may put any id in the envelope while
    /// the signature is still made with the release key.
    /// </summary>
    internal byte[] Envelope(string domain, string payload, string keyId = null) =>
        JsonSerializer.SerializeToUtf8Bytes(new Envelope(keyId ?? ReleaseKeyId,
            Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)), Sign(domain, Encoding.UTF8.GetBytes(payload))), Contract.Json);

    internal string FeedCatalog(string product) => Path.Combine(Dir, "feed", "catalogs", product + ".json");

    /// <summary>The published catalog of a product, edited and signed again.</summary>
    internal byte[] Resign(string product, Action<JsonObject> edit)
    {
        // The payload is decoded from base64, edited as a JSON object, and signed again under the
        // catalog domain, so a test breaks one catalog rule while the envelope signature still
        // verifies.
        var envelope = Contract.Parse<Envelope>(File.ReadAllBytes(FeedCatalog(product)));
        var catalog = JsonNode.Parse(Convert.FromBase64String(envelope.Payload))!.AsObject();
        edit(catalog);
        return Envelope("catalog", catalog.ToJsonString());
    }

    /// <summary>A zip of the given entries, with a package manifest of the listed ones.</summary>
    internal static byte[] Zip((string Name, byte[] Bytes)[] files, int listed = int.MaxValue)
    {
        // The archive is disposed at the end of its using block before buffer.ToArray, so the
        // zip's central directory is already written when the bytes are taken.
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            var manifest = new JsonArray();
            foreach (var (name, bytes) in files)
            {
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(bytes, 0, bytes.Length);
                // listed caps the manifest, not the zip: with two files and listed: 1 the second
                // file is packed but left out of package-manifest.json.
                if (manifest.Count < listed) manifest.Add(new JsonObject { ["path"] = name, ["sha256"] = Contract.Digest(bytes) });
            }
            // The manifest is always the last entry and carries schemaVersion 1 with a path and
            // SHA-256 digest for each listed file.
            using var writer = new StreamWriter(zip.CreateEntry("package-manifest.json").Open());
            writer.Write(new JsonObject { ["schemaVersion"] = 1, ["files"] = manifest }.ToJsonString());
        }
        return buffer.ToArray();
    }

    /// <summary>Puts an archive where Repository keeps it, and returns the release that names it.</summary>
    internal Release Stage(ManagerHome home, Product p, byte[] archive)
    {
        var digest = Contract.Digest(archive);
        // The package path is "packages/" plus the archive's own digest plus ".zip", the only form
        // the catalog rules accept.
        var release = new Release("1.0.0", DateTimeOffset.UtcNow, "Notes.", new Compatibility("windows-x64", "1.0.0", 1, 1, "Notes."),
            archive.Length, digest, "packages/" + digest + ".zip", ReleaseKeyId, "");
        // Repository.Archive decides where a downloaded archive lives, so the staged file is found
        // as if it had been downloaded.
        var path = new Repository(home).Archive(p, release);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, archive);
        return release;
    }

    internal static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    public void Dispose()
    {
        // An IOException while deleting is swallowed, so cleanup never fails a test; the directory
        // may then stay behind.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
