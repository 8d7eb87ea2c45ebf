/*
 * Checks the file-system layer directly. Disk.Write and Disk.Move commit a file only under their
 * replace rule, and Junction creates, retargets and removes links while refusing links it did not
 * make or whose target changed outside it. FileLeases keeps leased files from being opened for
 * writing while still hashing them, and Repository.Download keeps an archive only when its length
 * and digest match the catalog. Each test works inside its own sandbox directory.
 */
namespace DorvoTix.Tests;

/// <summary>Disk commits, junctions over the kernel32 stand-in, file leases and package downloads.</summary>
public class StorageTests
{
    [Fact]
    public void DiskWriteReplacesOnlyWhenAsked()
    {
        using var sandbox = new Sandbox();
        var file = Path.Combine(sandbox.Dir, "data", "state.json");
        // Write replaces by default, so the first write and the later one with "three" both
        // succeed.
        Disk.Write(file, Sandbox.Text("one"));
        // With replace: false an existing file is refused and keeps its old content.
        var error = Assert.Throws<IOException>(() => Disk.Write(file, Sandbox.Text("two"), replace: false));
        Assert.Equal("Cannot commit the staged file.", error.Message);
        Assert.Equal("one", File.ReadAllText(file));
        Disk.Write(file, Sandbox.Text("three"));
        Assert.Equal("three", File.ReadAllText(file));
        // Only state.json is left in the folder, so no staged file stays behind after either the
        // refused or the successful commit.
        Assert.Equal(["state.json"], Directory.GetFiles(Path.GetDirectoryName(file)!).Select(Path.GetFileName));

        var other = Path.Combine(sandbox.Dir, "data", "other");
        File.WriteAllText(other, "other");
        // Move does not replace by default, so moving onto the existing state.json throws.
        Assert.Throws<IOException>(() => Disk.Move(other, file));
        Disk.Move(other, file, replace: true);
        Assert.Equal("other", File.ReadAllText(file));
    }

    [Fact]
    public void JunctionsAreCreatedRetargetedGuardedAndRemoved()
    {
        using var sandbox = new Sandbox();
        var (one, two) = (Path.Combine(sandbox.Dir, "one"), Path.Combine(sandbox.Dir, "two"));
        Directory.CreateDirectory(one);
        Directory.CreateDirectory(two);
        File.WriteAllText(Path.Combine(one, "kept.txt"), "kept");
        var link = Path.Combine(sandbox.Dir, "links", "active");
        // A file the process holds open stays usable however many junction handles are closed.
        using var held = new FileStream(Path.Combine(sandbox.Dir, "held"), FileMode.Create);

        // Ensure makes the link point at one; called again with the same target it does nothing.
        Junction.Ensure(link, one);
        Assert.Equal(one, Junction.Target(link));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(link, "kept.txt")));
        // Disk.Plain refuses a path that passes through a junction.
        Assert.StartsWith("Unmanaged filesystem redirection", Sandbox.Refused(() => Disk.Plain(Path.Combine(link, "kept.txt"))));
        Junction.Ensure(link, one);
        // Ensure refuses to point an existing link at a different target.
        Assert.StartsWith("Refusing a foreign installation projection", Sandbox.Refused(() => Junction.Ensure(link, two)));
        // Switch takes the target it expects to find; a wrong one, or null when a link exists, is
        // refused.
        Assert.StartsWith("Active path changed outside the manager", Sandbox.Refused(() => Junction.Switch(link, two, one)));
        Assert.StartsWith("Active path changed outside the manager", Sandbox.Refused(() => Junction.Switch(link, null, two)));

        Junction.Switch(link, one, two);
        Assert.Equal(two, Junction.Target(link));
        // Switching to null removes the link while leaving its old target's files in place.
        Junction.Switch(link, two, null);
        Assert.Null(Disk.Attr(link));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(one, "kept.txt")));
        // Target refuses a plain directory that is not a link.
        Assert.StartsWith("An existing path is not a manager-owned junction", Sandbox.Refused(() => Junction.Target(one)));

        held.WriteByte(1);
        // Flush(true) pushes the byte to disk, so the length check reads what the held handle
        // wrote.
        held.Flush(true);
        Assert.Equal(1, new FileInfo(held.Name).Length);
    }

    [Fact]
    public void ALeasedFileCannotBeWritten()
    {
        using var sandbox = new Sandbox();
        var image = Path.Combine(sandbox.Dir, "image");
        Directory.CreateDirectory(Path.Combine(image, "payload"));
        var file = Path.Combine(image, "payload", "Alpha.clap");
        File.WriteAllText(file, "one");
        // The lease covers the files under the image folder, and writing to one is refused while
        // the lease is held.
        using (var leases = FileLeases.Acquire(image, null))
        {
            // Opened without truncation: Mono truncates a FileMode.Create open before it refuses it.
            Assert.Throws<IOException>(() => new FileStream(file, FileMode.Open, FileAccess.Write));
            // The lease reports the digest of the file's leased content.
            Assert.Equal(Contract.Digest(Sandbox.Text("one")), leases.Digest(file));
        }
        // Once the leases are disposed, the file can be written again.
        File.WriteAllText(file, "two");
    }

    [Fact]
    public async Task DownloadKeepsOnlyAVerifiedPackage()
    {
        using var sandbox = new Sandbox();
        sandbox.Release(Sandbox.Alpha, "1.0.0", ("Alpha.clap", Sandbox.Text("one")));
        var home = sandbox.Home;
        var p = home.Product(Sandbox.Alpha);
        var repo = new Repository(home);
        var release = (await repo.Refresh(p, default)).Releases.Single();
        var published = Path.Combine(sandbox.Dir, "feed", release.Package);
        var bytes = File.ReadAllBytes(published);

        // Flipping one bit keeps the length but changes the digest, and dropping the last byte
        // then changes the length.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(published, bytes);
        Assert.Equal("Package digest mismatch.", (await Assert.ThrowsAsync<ManagerError>(() => repo.Download(p, release, default))).Message);
        File.WriteAllBytes(published, bytes.Take(bytes.Length - 1).ToArray());
        Assert.Equal("Package length mismatch.", (await Assert.ThrowsAsync<ManagerError>(() => repo.Download(p, release, default))).Message);
        // After both failures no archive is kept in the product's package folder.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(repo.Archive(p, release))!));

        // Flipping the same bit back restores the published bytes, so this download passes both
        // checks.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(published, bytes);
        var archive = await repo.Download(p, release, default);
        Assert.Equal(release.Sha256, Contract.Digest(File.ReadAllBytes(archive)));
    }
}
