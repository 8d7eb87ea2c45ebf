/*
 * Filesystem helpers that refuse any path with a reparse point in its chain, read small bounded
 * files, and commit writes by renaming a flushed temporary file with MoveFileEx. Plain is the
 * guard the other helpers run before touching a path. Write builds on Plain, Dir and Move, and
 * JsonFile builds on Write.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DorvoTix;

internal static class Disk
{
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string source, string dest, uint flags);

    /// <summary>
    /// Compares full paths case-insensitively with any trailing separator dropped, so C:\Data\ and
    /// c:\data count as the same.
    /// </summary>
    internal static bool Same(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null only for a missing file or directory; other failures, such as access denial,
    /// propagate.
    /// </summary>
    internal static FileAttributes? Attr(string p)
    {
        try { return File.GetAttributes(p); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        { return null; }
    }

    // Walk the lexical hierarchy for redirect points.
    internal static void Plain(string p)
    {
        // Covers the path and every parent up to the root. A component that does not exist yet
        // yields null, which is treated as no attributes, so paths still to be created pass.
        for (string cur = Path.GetFullPath(p); cur is not null; cur = Path.GetDirectoryName(cur))
            Contract.Require((Attr(cur).GetValueOrDefault() & FileAttributes.ReparsePoint) == 0,
                "Unmanaged filesystem redirection: " + cur);
    }

    internal static void Dir(string p)
    {
        // The check runs first, so CreateDirectory never creates through a redirected ancestor.
        Plain(p);
        Directory.CreateDirectory(p);
    }

    internal static byte[] Small(string p, int limit = Contract.MaxDocument)
    {
        Plain(p);
        using FileStream f = File.OpenRead(p);
        // An empty file is rejected as well as an oversized one; the upper bound also keeps the
        // int cast in range.
        Contract.Require(f.Length > 0 && f.Length <= limit, "Local document size is invalid.");
        byte[] b = new byte[(int)f.Length];
        f.ReadExactly(b);
        return b;
    }

    /// <summary>
    /// A missing file yields null; an existing one must still pass Small's checks.
    /// </summary>
    internal static T Optional<T>(string p) where T : class =>
        Attr(p) is null ? null : Contract.Parse<T>(Small(p));

    // Raw rename without MOVEFILE_COPY_ALLOWED, so there is no copy+delete
    // fallback as with File.Move.
    internal static void Move(string source, string dest, bool replace = false)
    {
        // Without replace, only write-through is passed, and MoveFileEx then fails when dest
        // exists. The error code is read right after the call.
        if (!MoveFileEx(source, dest,
            8 /*WRITE_THROUGH*/ | (replace ? 1u : 0)))
            throw new IOException("Cannot commit the staged file.",
                new Win32Exception(Marshal.GetLastWin32Error()));
    }

    internal static void Write(string p, byte[] bytes, bool replace = true)
    {
        Plain(p);
        Dir(Path.GetDirectoryName(p));
        // The temporary file sits beside p, so the rename stays on one volume.
        string tmp = p + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream f = new(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                f.Write(bytes);
                f.Flush(true);
            }
            Move(tmp, p, replace);
        }
        finally
        {
            // Removes the temporary file if the write or rename failed; after a rename it no
            // longer exists.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    internal static void JsonFile<T>(string p, T obj) =>
        Write(p, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(obj, Contract.Json));

    internal static IEnumerable<string> Files(string dir)
    {
        // Recurses depth-first and yields only files, and any redirected entry fails the walk. As
        // an iterator, it runs these checks only while the caller enumerates.
        foreach (string p in Directory.EnumerateFileSystemEntries(dir))
        {
            FileAttributes attr = File.GetAttributes(p);
            Contract.Require(!attr.HasFlag(FileAttributes.ReparsePoint),
                "Unexpected redirected image entry.");
            if (attr.HasFlag(FileAttributes.Directory))
                foreach (string x in Files(p)) yield return x;
            else yield return p;
        }
    }

    internal static void CheckPathBelow(string root, string path)
    {
        string f = Path.GetFullPath(path);
        string r = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Appending the separator stops a sibling such as C:\rootX from passing for C:\root; the
        // root itself does not count as below itself.
        Contract.Require(f.StartsWith(r + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase), "Path outside managed root.");
    }
}
