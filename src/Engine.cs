/*
 * Runs install, rollback and recovery for each product under its data folder. There, writer.lock
 * serialises callers, installed.json is the receipt, request.json holds a pending explicit
 * request, transaction.json journals a switch, and the active junction points at a verified image.
 * Apply picks a target, then downloads or rehashes the archive, stages an image and waits while
 * the audio host is open. It then leases both images, verifies them, journals, switches the
 * junction and updates the receipt. On any failure it switches back and marks the release
 * rejected, and RecoverLocked uses a leftover journal to restore the previous image.
 */
using System.IO;
using System.Threading;

namespace DorvoTix;

internal sealed class Engine
{
    private readonly ManagerHome home;
    private readonly Repository repo;
    private readonly Images images;

    internal Engine(ManagerHome h)
    {
        home = h;
        repo = new Repository(h);
        images = new Images(h, repo);
    }

    private string FileAt(Product p, string name) =>
        Path.Combine(home.Data(p), name);
    private string Active(Product p) => FileAt(p, "active");
    /// <summary>
    /// A missing choice maps to a null path, so Match treats no installation as no junction target.
    /// </summary>
    private string Image(Product p, Choice? c) => c is null ? null! : images.PathFor(p, c.Digest);
    private Installation State(Product p) =>
        Disk.Optional<Installation>(FileAt(p, "installed.json")) ?? new(null, null, null);
    private string Journal(Product p) => FileAt(p, "transaction.json");
    private string Pending(Product p) => FileAt(p, "request.json");

    /// <summary>
    /// FileShare.None makes the open stream an exclusive lock for the product. Each public
    /// operation holds it through a using until it returns, and the two sharing errors caught below
    /// are reported as ProductBusy.
    /// </summary>
    private FileStream Writer(Product p)
    {
        Disk.Dir(home.Data(p));
        var path = FileAt(p, "writer.lock");
        Disk.Plain(path);
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            throw new ProductBusy();
        }
    }

    private void SetState(Product p, Installation s) =>
        Disk.JsonFile(FileAt(p, "installed.json"), s);

    private static void Remove(string f)
    {
        Disk.Plain(f);
        File.Delete(f);
    }

    /// <summary>
    /// Two nulls match and a single null never does; any other pair is compared by Disk.Same.
    /// </summary>
    private static bool Match(string? a, string? b) => a is not null ? b is not null && Disk.Same(a, b) : b is null;

    private void Consistent(Product p, Installation s) =>
        Contract.Require(Match(Junction.Target(Active(p)), Image(p, s.Current)),
            "Active product does not match its receipt. No files changed.");

    internal ProductView View(Product p)
    {
        var s = State(p);
        // While a journal exists, the junction may point at either image, so the receipt check is
        // skipped and the view reports recovery.
        var recovering = Disk.Attr(Journal(p)) is not null;
        if (!recovering) Consistent(p, s);
        return new(p.Id, p.Name, home.Activated(p), home.Device, s.Current?.Version,
            s.Current?.Pinned ?? false, recovering, s.Backup?.Version);
    }

    internal void Activate(Product p, byte[] raw)
    {
        using var _ = Writer(p);
        // The licence is verified before it is written, so a rejected licence leaves the earlier
        // activation file untouched.
        home.VerifyLicence(p, raw);
        Disk.Write(FileAt(p, "activation.json"), raw, true);
    }

    internal async Task<Catalog> Versions(Product p, bool offline, CancellationToken ct = default)
    {
        using var _ = Writer(p);
        return offline ? repo.Cached(p, true) : await repo.Refresh(p, ct);
    }

    /// <summary>
    /// SingleOrDefault throws when a version is listed twice, rather than picking one.
    /// </summary>
    private static Release Row(Catalog c, string version) =>
        c.Releases.SingleOrDefault(r => r.Version == version) ??
        throw new ManagerError("Version not in the signed catalog.");

    internal async Task<string> Download(Product p, string version, bool offline, CancellationToken ct = default)
    {
        using var _ = Writer(p);
        Contract.Require(home.Activated(p), "Activate this product first.");
        var c = offline ? repo.Cached(p, true) : await repo.Refresh(p, ct);
        var r = Row(c, version);
        if (!offline) return await repo.Download(p, r, ct);
        var path = repo.Archive(p, r);
        Disk.Plain(path);
        using var input = File.OpenRead(path);
        Repository.VerifyArchive(input, r);
        return path;
    }

    internal string CheckProject(Product p, int schema)
    {
        Contract.Require(schema >= 1, "Invalid project schema.");
        var current = State(p).Current ?? throw new ManagerError("Product is not installed.");
        var release = Row(repo.Cached(p, false), current.Version);
        // For example, schema 5 against a release that reads through schema 4 fails with this
        // message, and nothing on disk changes.
        Contract.Require(schema <= release.Compatibility.ReadSchema,
            $"Project schema {schema} is newer than {p.Name} {release.Version} can read ({release.Compatibility.ReadSchema}). Open a copy with a newer version. No migration performed.");
        return "Readable by " + release.Version;
    }

    private void Projections(Product p)
    {
        // A CLAP at the scan root that this manager did not place blocks the install.
        Contract.Require(Disk.Attr(Path.Combine(home.ScanRoot, p.Clap)) is null,
            "Existing unmanaged CLAP found; not overwriting it.");
        (string Link, string Part)[] links = [(home.Scan(p), "scan"), (home.Runtime(p), "payload")];
        // Every link is checked before any is created, so a foreign target aborts with no link
        // changed.
        foreach (var (link, part) in links)
        {
            Disk.Plain(Path.GetDirectoryName(link));
            var target = Junction.Target(link);
            Contract.Require(target is null || Disk.Same(target, Path.Combine(Active(p), part)),
                "Foreign product path; not overwriting it.");
        }
        foreach (var (link, part) in links)
            Junction.Ensure(link, Path.Combine(Active(p), part));
    }

    internal async Task<Outcome> Apply(
        Product p, string? version, bool rollback, bool acknowledge, bool offline,
        CancellationToken ct)
    {
        using var _ = Writer(p);
        // A leftover journal means an interrupted switch, so it is recovered instead of starting a
        // new one.
        if (Disk.Attr(Journal(p)) is not null) return RecoverLocked(p);
        var before = State(p);
        Consistent(p, before);

        var pending = Disk.Optional<Intent>(Pending(p));
        var explicitRequest = version is not null;
        // An automatic run with no pending request does nothing when the product is absent or
        // pinned.
        if (!explicitRequest && pending is null && (before.Current is null || before.Current.Pinned))
            return new(p.Id, before.Current is null ? "not-installed" : "pinned", before.Current?.Version, null);
        Contract.Require(home.Activated(p), "Activate this product first.");
        var catalog = offline
            ? repo.Cached(p, true)
            : await repo.Refresh(p, ct);
        // The target is the explicit version if given, then the pending request, then the
        // catalog's latest.
        var target = version ?? pending?.Version ?? catalog.Latest;
        var release = Row(catalog, target);
        Signed.Compatible(release);
        // An explicit choice is pinned when it is a rollback or older than latest: with latest at
        // 2.1.0, asking for 2.0.0 pins and asking for 2.1.0 does not. Automatic runs take the
        // pending request's pin flag.
        var pinTarget = explicitRequest
            ? rollback || Contract.SemVer(release.Version) < Contract.SemVer(catalog.Latest)
            : pending?.Pin == true;
        var downgrade = before.Current is not null &&
                        Contract.SemVer(release.Version) < Contract.SemVer(before.Current.Version);
        if (rollback)
            Contract.Require(before.Current is not null &&
                Contract.SemVer(release.Version) <= Contract.SemVer(before.Current.Version),
                "Choose a currently installed or older release to pin.");
        // An explicit downgrade needs acknowledge, because older releases may not read newer
        // projects, and it always ends pinned.
        if (explicitRequest && downgrade)
        {
            Contract.Require(acknowledge,
                $"Rollback: newer projects may not open; this version reads through schema {release.Compatibility.ReadSchema}. Acknowledge the state warning first.");
            pinTarget = true;
        }
        // Automatic runs never move to an older version and never retry a digest that a failed
        // install marked Rejected.
        if (explicitRequest is false && pending is null && downgrade)
            return new(p.Id, "no-automatic-downgrade", before.Current?.Version, null);
        if (explicitRequest is false && pending is null && before.Rejected == release.Sha256)
            return new(p.Id, "retry-required", before.Current?.Version, null);

        var next = new Choice(release.Version, release.Sha256, pinTarget);
        // When the same digest is already active, only the pin flag or a stale rejection is
        // rewritten, and the junction is not switched.
        if (before.Current?.Digest == release.Sha256)
        {
            if (before.Current != next || before.Rejected is not null)
                SetState(p, before with { Current = next, Rejected = null });
            if (pending is not null) Remove(Pending(p));
            return new(p.Id, pinTarget ? "pinned" : "current", release.Version, null);
        }

        var stagedPath = images.PathFor(p, release.Sha256);
        // An automatic run that finds the image staged and the archive cached skips the download
        // while the host is open.
        if (!explicitRequest && Directory.Exists(stagedPath) &&
            File.Exists(repo.Archive(p, release)) && FileLeases.DawOpen())
            return new(p.Id, "waiting-for-idle", before.Current?.Version,
                "Staged release will be reverified at activation.");
        if (offline)
        {
            using (var input = File.OpenRead(repo.Archive(p, release)))
                Repository.VerifyArchive(input, release);
        }
        else await repo.Download(p, release, ct);
        // A staged image is rebuilt unless the host is open; then it is left as is and reverified
        // under the leases below.
        if (!Directory.Exists(stagedPath) || !FileLeases.DawOpen())
            images.Prepare(p, release);
        // The explicit request is saved so a later automatic run can finish it once the host
        // closes.
        if (explicitRequest)
            Disk.JsonFile(Pending(p), new Intent(release.Version, pinTarget));
        if (FileLeases.DawOpen())
            return new(p.Id, "waiting-for-idle", before.Current?.Version,
                $"Verified download staged for {release.Version}");

        var oldImage = Image(p, before.Current);
        // Leases cover both images from verification through the switch. The old image is checked
        // against its saved release so the fallback is intact, and the host is checked again once
        // the leases are held.
        using var leases = FileLeases.Acquire(oldImage, stagedPath);
        images.Verify(p, release, leases);
        if (before.Current is not null) images.Verify(p, Saved(p, before.Current), leases);
        if (FileLeases.DawOpen()) throw new ProductBusy();
        Projections(p);
        var transaction = new Transaction(before, next);
        // The journal is written before the switch, so if the process stops, the next call finds
        // it and recovers.
        Disk.JsonFile(Journal(p), transaction);
        try
        {
            TestCheckpoint("prepared");
            Junction.Switch(Active(p), oldImage, stagedPath);
            TestCheckpoint("switched");
            SetState(p, new Installation(next, before.Current, null));
            Remove(Pending(p));
            Remove(Journal(p));
        }
        catch
        {
            var current = Junction.Target(Active(p));
            if (Match(current, stagedPath)) Junction.Switch(Active(p), stagedPath, oldImage);
            else Contract.Require(Match(current, oldImage), "Recovery journal retained.");
            SetState(p, before with { Rejected = next.Digest });
            Remove(Pending(p));
            Remove(Journal(p));
            throw;
        }
        return new(p.Id, rollback || downgrade ? "rolled-back" : "installed",
            release.Version, pinTarget ? "Pinned until automatic updates are resumed." : null);
    }

    internal async Task<Outcome> TryApply(
        Product p, string? version = null, bool rollback = false, bool acknowledge = false,
        bool offline = false, CancellationToken ct = default)
    {
        try
        {
            return await Apply(p, version, rollback, acknowledge, offline, ct);
        }
        catch (ProductBusy)
        {
            // The version reported here is read after Apply has released the lock.
            return new(p.Id, "waiting-for-idle", State(p).Current?.Version, null);
        }
    }

    internal Outcome Resume(Product p)
    {
        using var _ = Writer(p);
        if (Disk.Attr(Journal(p)) is not null) return RecoverLocked(p);
        var state = State(p);
        Consistent(p, state);
        Contract.Require(state.Current is not null, "Product is not installed.");
        Remove(Pending(p));
        // Clearing the pending request, the rejection and the pin lets the next automatic run
        // update again.
        SetState(p, state with { Current = state.Current with { Pinned = false }, Rejected = null });
        return new(p.Id, "automatic-updates-enabled", state.Current.Version, null);
    }

    private Release Saved(Product p, Choice choice)
    {
        // The cached entry must carry the receipt's digest, so a changed catalog cannot redefine a
        // saved version.
        var release = Row(repo.Cached(p, false), choice.Version);
        Contract.Require(release.Sha256 == choice.Digest, "Saved release has a different identity.");
        return release;
    }

    internal Outcome Recover(Product p)
    {
        using var _ = Writer(p);
        return RecoverLocked(p);
    }

    /// <summary>
    /// With no journal this only checks the receipt. Otherwise the junction must point at the
    /// before or the next image; if it is at next, the before image is verified under leases and
    /// switched back. The receipt is then restored with next marked rejected, so only an explicit
    /// install retries it.
    /// </summary>
    private Outcome RecoverLocked(Product p)
    {
        var transaction = Disk.Optional<Transaction>(Journal(p));
        if (transaction is null)
        {
            Consistent(p, State(p));
            return new(p.Id, "clean", State(p).Current?.Version, null);
        }
        var next = Image(p, transaction.Next);
        var before = Image(p, transaction.Before.Current);
        var current = Junction.Target(Active(p));
        Contract.Require(Match(current, before) || Match(current, next),
            "Unknown active image. Recovery refused.");
        if (!Match(current, before))
        {
            using var leases = FileLeases.Acquire(current, before);
            if (transaction.Before.Current is not null)
                images.Verify(p, Saved(p, transaction.Before.Current), leases);
            Junction.Switch(Active(p), current, before);
        }
        else if (transaction.Before.Current is not null)
            images.Verify(p, Saved(p, transaction.Before.Current), null);
        SetState(p, transaction.Before with { Rejected = transaction.Next.Digest });
        Remove(Pending(p)); Remove(Journal(p));
        return new(p.Id, "recovered", transaction.Before.Current?.Version,
            "Previous verified working set restored. Explicit install is required to retry this failed release.");
    }

    private void TestCheckpoint(string stage)
    {
        // This pauses only in a sandbox when the environment variable names this stage, writing a
        // marker file and sleeping 30 seconds so an outside process can interrupt at that point.
        if (home.Sandbox is null ||
            Environment.GetEnvironmentVariable("GALDEVEL_ISOLATED_PAUSE") != stage)
            return;
        Disk.Write(Path.Combine(home.Sandbox, "checkpoint-" + stage), [1], true);
        Thread.Sleep(TimeSpan.FromSeconds(30));
    }
}
