/*
 * Holds no-sharing handles on every file of one or more image directories, so their contents stay
 * fixed while the installation changes. Acquire checks for a running host, walks each image with
 * Disk.Files, opens each file with FileShare.None, then checks for a host again. Any failure
 * disposes whatever was already taken. Digest hashes a file through its held handle, and Dispose
 * releases them all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DorvoTix;

/// <summary>
/// Exclusive handles over every file of the images about to be replaced, so
/// no other process can open, rewrite or delete them while the installation
/// changes.
/// </summary>
internal sealed class FileLeases : IDisposable
{
    /// <summary>
    /// Reads through the leased handle, so the hash covers content no other process can change. A
    /// path that was not leased throws KeyNotFoundException, and rewinding lets repeated calls hash
    /// the whole file.
    /// </summary>
    internal string Digest(string path)
    {
        FileStream f = held[Path.GetFullPath(path)];
        f.Position = 0;
        return Contract.Digest(f);
    }

    /// <summary>
    /// Keyed by full path, case-insensitively, so Digest's lookup matches however the path is
    /// cased.
    /// </summary>
    private readonly Dictionary<string, FileStream> held =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True if any process with one of these names exists; every Process object is disposed either
    /// way.
    /// </summary>
    internal static bool DawOpen()
    {
        foreach (string name in new[] { "reaper", "reaper_host32", "reaper_host64" })
        {
            Process[] hosts = Process.GetProcessesByName(name);
            try { if (hosts.Length > 0) return true; }
            finally { foreach (Process p in hosts) p.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// Exclusive leases over all given images, taken up front; a running host
    /// or any busy file rolls the whole set back (<see cref="ProductBusy"/>).
    /// </summary>
    internal static FileLeases Acquire(params string[] images)
    {
        FileLeases leases = new();
        try
        {
            if (DawOpen()) throw new ProductBusy();
            // Null entries are skipped, and images that differ only in case are leased once.
            foreach (string image in images.Where(s => s != null)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Disk.Plain(image);
                // Plugin bundles and executables are leased first.
                foreach (string f in Disk.Files(image)
                    .OrderByDescending(p => p.EndsWith(".clap", StringComparison.OrdinalIgnoreCase)
                        || p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        // Sharing or lock errors and denied access become ProductBusy.
                        leases.held.Add(Path.GetFullPath(f),
                            new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1));
                    }
                    catch (IOException e)
                        when ((e.HResult & 0xffff) is 32 or 33 or 1224) { throw new ProductBusy(); }
                    catch (UnauthorizedAccessException) { throw new ProductBusy(); }
                }
            }
            // A host that started while the leases were being taken may map
            // an image about to be replaced; rule that out while still
            // holding every lease.
            if (DawOpen()) throw new ProductBusy();
            // Ownership passes to the caller, who must dispose the leases.
            return leases;
        }
        catch { leases.Dispose(); throw; }
    }

    public void Dispose()
    {
        foreach (FileStream f in held.Values) f.Dispose();
        // Clearing makes a second Dispose a no-op.
        held.Clear();
    }
}
