/*
 * Reads, creates, retargets and removes NTFS mount points through reparse-point device controls.
 * Handle opens the link itself; Target decodes and validates its stored substitute name, and
 * SetTarget encodes a new one. Switch is a compare-and-swap over these: it acts only if the link
 * still points where the caller expects. Ensure creates a missing link or insists that an existing
 * one already points at the given target.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DorvoTix;

/// <summary>
/// NTFS mount points owned by the manager. A new mount point is built beside
/// the live name and then renamed into place; an existing one is retargeted.
/// </summary>
internal static class Junction
{
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string name, uint access, uint share, nint security, uint creation, uint flags,
        nint template);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle h, uint control, byte[] input, int inputSize,
        [Out] byte[] output, int outputSize, out int written, nint overlapped);

    private const uint Tag = 0xA0000003;              // IO_REPARSE_TAG_MOUNT_POINT
    private const uint Get = 0x000900A8, Set = 0x000900A4;
    private const uint OpenFlags = 0x02200000;        // backup | reparse

    /// <summary>
    /// Write access is requested only for retargeting. On an invalid handle, the Win32 error is
    /// read before disposal and wrapped in the IOException.
    /// </summary>
    private static SafeFileHandle Handle(string p, bool write)
    {
        SafeFileHandle h = CreateFile(p,
            write ? 0x40000000u : 0u, 7, 0, 3, OpenFlags, 0);
        if (h.IsInvalid)
        {
            int e = Marshal.GetLastWin32Error();
            h.Dispose();
            throw new IOException("Cannot open managed junction.", new Win32Exception(e));
        }
        return h;
    }

    /// <summary>
    /// Null means nothing exists at p; anything present that is not a mount point raises
    /// ManagerError.
    /// </summary>
    internal static string Target(string p)
    {
        if (Disk.Attr(p) is null) return null;
        using SafeFileHandle h = Handle(p, false);
        byte[] b = new byte[16384];
        if (!DeviceIoControl(h, Get, null, 0, b, b.Length, out int n, 0)
            || n < 16 || BitConverter.ToUInt32(b) != Tag)
            throw new ManagerError("An existing path is not a manager-owned junction: " + p);
        // The substitute name's offset at byte 8 counts from the 16-byte header, and its byte
        // length sits at byte 10. The name must fit in the returned bytes and be even-length
        // UTF-16; more than 8 bytes rules out a bare prefix.
        int substitute = 16 + BitConverter.ToUInt16(b, 8);
        int length = BitConverter.ToUInt16(b, 10);
        Contract.Require(substitute + length <= n
            && length > 8 && length % 2 == 0, "Invalid managed junction.");
        string target = Encoding.Unicode.GetString(b, substitute, length);
        // Only a local NT path is accepted, and the \??\ prefix is stripped before normalising.
        Contract.Require(target.StartsWith(@"\??\", StringComparison.Ordinal)
            && !target.StartsWith(@"\??\UNC\", StringComparison.OrdinalIgnoreCase),
            "Expected a local mount point.");
        return Path.GetFullPath(target[4..]);
    }

    /// <summary>
    /// Builds a 16-byte header, the substitute name at byte 16, then the print name after a
    /// two-byte terminator. For C:\x, \??\C:\x takes 16 bytes and the print name 8, giving
    /// 16+16+2+8+2 = 44 bytes, a data length of 36 at byte 4, and a print offset of 18 at byte 12.
    /// The offset at byte 8 stays zero.
    /// </summary>
    private static void SetTarget(string p, string target)
    {
        string full = Path.GetFullPath(target);
        // UNC paths are refused, matching Target's check.
        Contract.Require(Path.IsPathFullyQualified(full) && !full.StartsWith(@"\\",
            StringComparison.Ordinal), "Local NTFS paths required.");
        byte[] substitute = Encoding.Unicode.GetBytes(@"\??\" + full);
        byte[] printed = Encoding.Unicode.GetBytes(full);
        byte[] buffer = new byte[16 + substitute.Length + 2 + printed.Length + 2];
        // Uses the same 16 KB bound as Target's read buffer, so any link written here can be read
        // back.
        Contract.Require(buffer.Length <= 16384, "Junction path too long.");
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, Tag);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(4), (ushort)(buffer.Length - 8));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(10), (ushort)substitute.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(12), (ushort)(substitute.Length + 2));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(14), (ushort)printed.Length);
        substitute.CopyTo(buffer, 16);
        printed.CopyTo(buffer, 18 + substitute.Length);
        using SafeFileHandle h = Handle(p, true);
        if (!DeviceIoControl(h, Set, buffer, buffer.Length, null, 0, out _, 0))
            throw new IOException("Cannot activate the matched product image.",
                new Win32Exception(Marshal.GetLastWin32Error()));
    }

    /// <summary>Retarget a junction: a null expected creates one, a null target removes it.</summary>
    internal static void Switch(string p, string expected, string target)
    {
        // Only the ancestors are checked here; p itself is a link, and Target validates it.
        Disk.Plain(Path.GetDirectoryName(p));
        string current = Target(p);
        // Compare-and-swap: a null expected requires that no link exists, otherwise the link must
        // still point at expected. Expecting v1 while the link points at v2 fails with no change.
        Contract.Require(expected == null ? current == null
            : current != null && Disk.Same(expected, current),
            "Active path changed outside the manager: " + p);
        // A null target removes the link; with no link present this does nothing.
        if (target is null)
        {
            if (current != null) Directory.Delete(p, false);
            return;
        }
        if (current != null)
        {
            // An existing link is retargeted in place, and left untouched when it already points
            // at target.
            if (!Disk.Same(current, target)) SetTarget(p, target);
            return;
        }
        Disk.Dir(Path.GetDirectoryName(p));
        // A new link is built under a unique scratch name and renamed into place, so p never
        // appears as a plain empty directory.
        string scratch = p + ".new-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(scratch);   // same parent directory = same volume
        try
        {
            SetTarget(scratch, target);
            // Move does not replace, so this fails if p appeared meanwhile.
            Disk.Move(scratch, p);
        }
        finally
        {
            // Removes the scratch directory if building or renaming failed; after a rename it is
            // gone.
            if (Disk.Attr(scratch) != null) Directory.Delete(scratch, false);
        }
    }

    /// <summary>
    /// Absent means create through Switch; present must already point at target.
    /// </summary>
    internal static void Ensure(string p, string target)
    {
        string current = Target(p);
        if (current == null) { Switch(p, null, target); return; }
        Contract.Require(Disk.Same(current, target),
            "Refusing a foreign installation projection: " + p);
    }
}
