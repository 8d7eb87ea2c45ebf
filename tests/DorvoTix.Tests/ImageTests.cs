/*
 * Exercises Images.Prepare and Images.Verify on releases that Repository has fetched. A prepared
 * image holds its files under scan and payload, and Verify notices a payload file that changed
 * afterwards. Packages whose zip holds files missing from the manifest, or whose entries climb out
 * with "..", are refused and leave no image behind. An Overpass package is checked for an x64
 * executable, and its runtime.json has its placeholders rewritten to paths in the sandbox.
 */
using System.Text.Json.Nodes;

namespace DorvoTix.Tests;

/// <summary>Images.Prepare and Verify: closed images, entry paths, tampering and the Overpass adapter.</summary>
public class ImageTests
{
    const string Overpass = "audio.galdevel.overpass";

    /// <summary>
    /// Refreshes the catalog, which must hold exactly one release, downloads that release, and
    /// builds Images over the same Repository so it finds the archive.
    /// </summary>
    static async Task<(ManagerHome Home, Images Images, Product Product, Release Release)> Published(Sandbox sandbox, string product)
    {
        var home = sandbox.Home;
        var p = home.Product(product);
        var repo = new Repository(home);
        var release = (await repo.Refresh(p, default)).Releases.Single();
        await repo.Download(p, release, default);
        return (home, new Images(home, repo), p, release);
    }

    [Fact]
    public async Task PreparedImageVerifiesUntilAFileIsTampered()
    {
        using var sandbox = new Sandbox();
        sandbox.Release(Sandbox.Alpha, "1.0.0", ("Alpha.clap", Sandbox.Text("one")), ("docs/readme.txt", Sandbox.Text("read me")));
        var (_, images, p, release) = await Published(sandbox, Sandbox.Alpha);
        var store = images.Prepare(p, release);
        // The released file is read from the scan copy, while the tampering below changes the
        // payload copy that Verify checks.
        Assert.Equal("one", File.ReadAllText(Path.Combine(store, "scan", "Alpha.clap")));
        images.Verify(p, release);
        File.WriteAllText(Path.Combine(store, "payload", "Alpha.clap"), "two");
        Assert.Equal("Image verification failed: Alpha.clap", Sandbox.Refused(() => images.Verify(p, release)));
    }

    [Fact]
    public void PackagesMustBeClosedAndSafe()
    {
        using var sandbox = new Sandbox();
        var home = sandbox.Home;
        var p = home.Product(Sandbox.Alpha);
        var images = new Images(home, new Repository(home));
        // listed: 1 leaves extra.dll in the zip but out of the manifest, so the package is not
        // closed.
        var unlisted = sandbox.Stage(home, p, Sandbox.Zip([("Alpha.clap", Sandbox.Text("one")), ("extra.dll", Sandbox.Text("x"))], listed: 1));
        Assert.Equal("Package is not a closed product image.", Sandbox.Refused(() => images.Prepare(p, unlisted)));
        var escaping = sandbox.Stage(home, p, Sandbox.Zip([("Alpha.clap", Sandbox.Text("one")), ("../evil.txt", Sandbox.Text("x"))]));
        Assert.Equal("Unsafe package entry component.", Sandbox.Refused(() => images.Prepare(p, escaping)));
        // Both refusals leave the product's image folder empty, so a failed preparation keeps
        // nothing on disk.
        Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(images.PathFor(p, unlisted.Sha256))!));
    }

    static byte[] PortableExecutable(ushort machine)
    {
        // A minimal PE header: "MZ", the offset 0x40 stored at 0x3C, the "PE\0\0" signature at
        // 0x40, the machine field four bytes later at 0x44, and the optional-header magic 0x20B
        // (PE32+) at 0x58, which is 0x40 + 4 + 20.
        var image = new byte[0x80];
        image[0] = (byte)'M';
        image[1] = (byte)'Z';
        BitConverter.GetBytes(0x40).CopyTo(image, 0x3C);
        Sandbox.Text("PE\0\0").CopyTo(image, 0x40);
        BitConverter.GetBytes(machine).CopyTo(image, 0x44);
        BitConverter.GetBytes((ushort)0x20B).CopyTo(image, 0x58);
        return image;
    }

    static Sandbox OverpassRelease(byte[] clap)
    {
        Environment.CurrentDirectory = AppContext.BaseDirectory;   // where the start command runs it
        // Registers only the Overpass product, whose plugin file is Overpass.clap.
        var sandbox = new Sandbox(null, Overpass + ":Overpass:Overpass.clap");
        sandbox.Release(Overpass, "1.0.0", ("Overpass.clap", clap), ("runtime.json", Sandbox.Text(
            """{"runtimeDirectory":"@galdevel/user-runtime","world":{"clientExe":"@galdevel/vrchat","logDirectory":"@galdevel/vrchat-logs"}}""")));
        return sandbox;
    }

    [Fact]
    public async Task OverpassRuntimeIsPatchedAndValidated()
    {
        // 0x8664 is the x64 machine type, so this image passes the ABI check.
        using var sandbox = OverpassRelease(PortableExecutable(0x8664));
        var (home, images, p, release) = await Published(sandbox, Overpass);
        var store = images.Prepare(p, release);
        var runtime = JsonNode.Parse(File.ReadAllText(Path.Combine(store, "payload", "runtime.json")))!;
        // The runtimeDirectory placeholder becomes the home's RuntimeData path, and the log
        // directory becomes a folder under the sandbox's LocalLow directory.
        Assert.Equal(home.RuntimeData, (string)runtime["runtimeDirectory"]);
        Assert.Equal(Path.Combine(sandbox.Dir, "LocalLow", "VRChat", "VRChat"), (string)runtime["world"]!["logDirectory"]);
        images.Verify(p, release);
    }

    [Fact]
    public async Task OverpassPackageWithoutAnX64ImageFailsValidation()
    {
        // 0x014C is the 32-bit x86 machine type, which the Overpass check refuses.
        using var sandbox = OverpassRelease(PortableExecutable(0x014C));
        var (_, images, p, release) = await Published(sandbox, Overpass);
        Assert.Equal("Overpass hash/ABI/runtime validation failed; no release activated.", Sandbox.Refused(() => images.Prepare(p, release)));
        // The detailed reason is written to validator-error.txt in the sandbox, while the refusal
        // message stays generic.
        Assert.Contains("ABI", File.ReadAllText(Path.Combine(sandbox.Dir, "validator-error.txt")));
        // No image folder is left for the refused package's digest.
        Assert.False(Directory.Exists(images.PathFor(p, release.Sha256)));
    }
}
