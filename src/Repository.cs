/*
 * Fetches signed catalogs and release packages from the feed, over HTTP or from a file URL, and
 * keeps verified copies under each product's data directory. Copy is the one transfer path for
 * both. Refresh downloads a catalog, parses it through Signed.Catalog, and requires that it
 * neither rolls back nor rewrites the stored copy before saving it. Download streams a package
 * into a temporary file, which must match the release's length and SHA-256 before it is renamed to
 * the digest-named archive. Cached reads the stored catalog back through the same Signed.Catalog
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DorvoTix;

internal sealed class Repository
{
    /// <summary>
    /// One client is shared by every instance. Redirects are not followed, so a 3xx answer fails
    /// EnsureSuccessStatusCode. Content is not decompressed, so the bytes counted against the limit
    /// are the bytes on the wire.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false,
        AutomaticDecompression = System.Net.DecompressionMethods.None
    })
    { Timeout = TimeSpan.FromSeconds(40) };
    private ManagerHome home;

    public Repository(ManagerHome home) => this.home = home;

    /// <summary>
    /// Streams a feed-relative path into dest. For a file URL there is no response, so the
    /// Content-Length check is skipped and only the running count applies. For HTTP the limit is
    /// checked up front against a declared length and again after every read, so an omitted or
    /// understated header still cannot push more than limit bytes; the chunk that crosses the limit
    /// is never written.
    /// </summary>
    private async Task Copy(string path, Stream dest, long limit, CancellationToken ct)
    {
        Uri url = new(home.Feed, path);
        using CancellationTokenSource deadline =
            CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The six-minute deadline is linked to ct and bounds the whole transfer, body reads
        // included.
        deadline.CancelAfter(TimeSpan.FromMinutes(6));
        using HttpResponseMessage response = url.IsFile ? null
            : await Http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response?.EnsureSuccessStatusCode();
        Contract.Require(response?.Content.Headers.ContentLength is not long length
            || length <= limit, "Download exceeds size limit.");
        using Stream stream = url.IsFile
            ? File.OpenRead(url.LocalPath)
            : await response.Content.ReadAsStreamAsync(deadline.Token);
        byte[] buffer = new byte[65536];
        long total = 0;
        int n;
        while ((n = await stream.ReadAsync(buffer, deadline.Token)) > 0)
        {
            total += n;
            Contract.Require(total <= limit, "Download exceeds size limit.");
            await dest.WriteAsync(buffer.AsMemory(0, n), deadline.Token);
        }
    }

    internal Catalog Cached(Product p, bool fresh = true)
    {
        string f = Path.Combine(home.Data(p), "catalog.json");
        return Signed.Catalog(Disk.Small(f), p, home.Publisher, fresh);
    }

    internal async Task<Catalog> Refresh(Product p, CancellationToken ct)
    {
        using MemoryStream bytes = new();
        // Catalogs are capped at 2 MiB, the same default Disk.Small uses when the stored copy is
        // read back.
        await Copy("catalogs/" + p.Id + ".json", bytes, Contract.MaxDocument, ct);
        byte[] raw = bytes.ToArray();
        Catalog parsed = Signed.Catalog(raw, p, home.Publisher);
        string dest = Path.Combine(home.Data(p), "catalog.json");
        // With no stored catalog, the first signed one is taken as is; otherwise the sequence may
        // only stay equal or rise.
        if (Disk.Attr(dest) is not null)
        {
            Catalog cached = Cached(p, false);
            Contract.Require(parsed.Sequence >= cached.Sequence, "Stale catalog sequence.");
            if (parsed.Sequence == cached.Sequence)
            {   // A reused sequence must carry the same payload; anything
                // else under that sequence is a replay.
                Contract.Require(
                    Contract.Parse<Envelope>(Disk.Small(dest)).Payload ==
                    Contract.Parse<Envelope>(raw).Payload,
                    "Catalog sequence was reused.");
                // Nothing is rewritten, since the stored file already carries this payload.
                return parsed;
            }
            // ToDictionary throws on a duplicate version. Every stored release must reappear
            // unchanged, while new ones may be added: stored {1.0, 1.1} against published {1.0,
            // 1.1, 1.2} passes, but dropping 1.0 fails.
            Dictionary<string, Release> published =
                parsed.Releases.ToDictionary(r => r.Version);
            foreach (Release old in cached.Releases)
                Contract.Require(published.TryGetValue(old.Version, out Release r) && r == old,
                    "Published versions cannot be removed or redefined.");
        }
        // Reached only after every check passed; Disk.Write commits by rename.
        Disk.Write(dest, raw);
        return parsed;
    }

    /// <summary>
    /// Named by digest, so releases with the same Sha256 share one file.
    /// </summary>
    internal string Archive(Product p, Release r) =>
        Path.Combine(home.Data(p), "packages", r.Sha256 + ".zip");

    /// <summary>
    /// Length is checked before hashing, so a wrong-sized file is rejected without being read. The
    /// rewinds leave the stream at its start for the caller.
    /// </summary>
    internal static void VerifyArchive(Stream f, Release r)
    {
        Contract.Require(f.Length == r.Bytes, "Package length mismatch.");
        f.Position = 0;
        Contract.Require(Contract.Digest(f) == r.Sha256, "Package digest mismatch.");
        f.Position = 0;
    }

    internal async Task<string> Download(Product p, Release r, CancellationToken ct)
    {
        string dest = Archive(p, r);
        Disk.Dir(Path.GetDirectoryName(dest));
        // Checked before File.Exists, so a redirected path is refused before any cached file is
        // opened.
        Disk.Plain(dest);
        // A cached archive that fails verification makes the call fail; it is not fetched again.
        if (File.Exists(dest))
        {
            using FileStream cached = File.OpenRead(dest);
            VerifyArchive(cached, r);
            return dest;
        }
        // The random suffix plus CreateNew keeps concurrent downloads from sharing a staging file.
        string tmp = dest + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using (FileStream f = new(tmp, FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None))
            {
                // r.Bytes doubles as the size limit, so an oversized body stops before
                // verification.
                await Copy(r.Package, f, r.Bytes, ct);
                // Flushed through to disk, so the archive that gets renamed is durable.
                f.Flush(true);
                VerifyArchive(f, r);
            }
            // Without replace, the rename fails if another download committed dest first.
            Disk.Move(tmp, dest);
            return dest;
        }
        finally
        {
            // After a successful rename tmp is gone, so this only removes a partial or rejected
            // file.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }
}
