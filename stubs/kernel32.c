/*
 * Stand-in for the three kernel32 functions that Disk.cs and Junction.cs call, for Mono on Linux,
 * built by the project into libkernel32.so beside DorvoTix.exe. Strings arrive as UTF-16
 * (CharSet.Unicode). MoveFileEx is a rename; NTFS mount points become symbolic links, read and
 * written through DeviceIoControl as mount-point reparse buffers. On failure a function returns
 * false or INVALID_HANDLE_VALUE and leaves errno, which Marshal.GetLastWin32Error reads.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 1u
#define MOVEFILE_WRITE_THROUGH 8u
#define MOUNT_POINT_TAG 0xA0000003u
#define GET_REPARSE_POINT 0x000900A8u
#define SET_REPARSE_POINT 0x000900A4u
#define INVALID_HANDLE ((void *)(intptr_t)-1)

/* UTF-16 (count units, or up to a NUL when count < 0) to UTF-8; false when it does not fit. */
static int utf8(const uint16_t *s, long count, char *out, size_t size)
{
    size_t n = 0;
    for (long i = 0; count < 0 ? s[i] != 0 : i < count; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && (count < 0 || i + 1 < count) && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (n + 5 > size) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return 1;
}

/* UTF-8 to UTF-16 at out; returns the number of bytes written, or -1 when it does not fit. */
static long utf16(const char *s, uint8_t *out, size_t size)
{
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        uint16_t unit[2] = { (uint16_t)c, 0 };
        int units = 1;
        if (c >= 0x10000) { unit[0] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10)); unit[1] = (uint16_t)(0xDC00 + (c & 0x3FF)); units = 2; }
        if (n + 2 * units > size) return -1;
        for (int i = 0; i < units; i++) { out[n++] = (uint8_t)unit[i]; out[n++] = (uint8_t)(unit[i] >> 8); }
    }
    return (long)n;
}

static void sync_parent(const char *path)
{
    char dir[PATH_MAX];
    snprintf(dir, sizeof dir, "%s", path);
    char *slash = strrchr(dir, '/');
    if (slash == dir) slash[1] = 0; else if (slash) *slash = 0; else strcpy(dir, ".");
    int fd = open(dir, O_RDONLY | O_DIRECTORY);
    if (fd >= 0) { fsync(fd); close(fd); }
}

int MoveFileEx(const uint16_t *source, const uint16_t *dest, uint32_t flags)
{
    char from[PATH_MAX], to[PATH_MAX];
    if (!utf8(source, -1, from, sizeof from) || !utf8(dest, -1, to, sizeof to)) { errno = ENAMETOOLONG; return 0; }
    int failed;
    if (flags & MOVEFILE_REPLACE_EXISTING) failed = rename(from, to);
    else {
        failed = renameat2(AT_FDCWD, from, AT_FDCWD, to, RENAME_NOREPLACE);
        if (failed && errno == EINVAL) {   /* a file system without RENAME_NOREPLACE */
            struct stat st;
            if (lstat(to, &st) == 0) errno = EEXIST;
            else failed = rename(from, to);
        }
    }
    if (failed) return 0;
    if (flags & MOVEFILE_WRITE_THROUGH) sync_parent(to);
    return 1;
}

/*
 * A handle names one of a ring of slots holding the opened path: -2 for the first, -3 for the
 * next. Mono's SafeFileHandle closes it as one of its own descriptors, and a negative number is
 * never a descriptor, so that close finds nothing and closes nothing of anyone's.
 */
static struct slot { char path[PATH_MAX]; int write; } slots[64];
static unsigned next_slot;

void *CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                 uint32_t creation, uint32_t flags, void *template_file)
{
    char path[PATH_MAX];
    struct stat st;
    if (!utf8(name, -1, path, sizeof path)) { errno = ENAMETOOLONG; return INVALID_HANDLE; }
    if (lstat(path, &st) != 0) return INVALID_HANDLE;   /* the path itself, not what it points at */
    unsigned index = __atomic_fetch_add(&next_slot, 1, __ATOMIC_RELAXED) % 64;
    strcpy(slots[index].path, path);
    slots[index].write = (access & 0x40000000u) != 0;
    return (void *)(intptr_t)(-2 - (intptr_t)index);
}

static int get_mount_point(struct slot *s, uint8_t *out, int size, int *written)
{
    char target[PATH_MAX], substitute[PATH_MAX + 4];
    ssize_t n = readlink(s->path, target, sizeof target - 1);
    if (n < 0) return 0;   /* not a link: EINVAL */
    target[n] = 0;
    snprintf(substitute, sizeof substitute, "\\??\\%s", target);
    long room = (long)size - 16 - 4;   /* past the header, less the two terminators */
    long sub = !out || room < 0 ? -1 : utf16(substitute, out + 16, (size_t)room);
    long print = sub < 0 ? -1 : utf16(target, out + 16 + sub + 2, (size_t)(room - sub));
    if (print < 0) { errno = ERANGE; return 0; }
    int total = (int)(16 + sub + 2 + print + 2);
    uint16_t header[6] = { (uint16_t)(total - 8), 0, 0, (uint16_t)sub, (uint16_t)(sub + 2), (uint16_t)print };
    uint32_t tag = MOUNT_POINT_TAG;
    memcpy(out, &tag, 4);
    memcpy(out + 4, header, sizeof header);
    memset(out + 16 + sub, 0, 2);
    memset(out + 16 + sub + 2 + print, 0, 2);
    *written = total;
    return 1;
}

static int set_mount_point(struct slot *s, const uint8_t *in, int size)
{
    uint32_t tag;
    uint16_t offset, length;
    char substitute[PATH_MAX], scratch[PATH_MAX + 32];
    struct stat st;
    if (!s->write) { errno = EBADF; return 0; }
    if (!in || size < 16) { errno = EINVAL; return 0; }
    memcpy(&tag, in, 4);
    memcpy(&offset, in + 8, 2);
    memcpy(&length, in + 10, 2);
    if (tag != MOUNT_POINT_TAG || 16 + offset + length > size || length % 2) { errno = EINVAL; return 0; }
    uint16_t units[PATH_MAX];
    if (length / 2 >= PATH_MAX) { errno = ENAMETOOLONG; return 0; }
    memcpy(units, in + 16 + offset, length);
    if (!utf8(units, length / 2, substitute, sizeof substitute)) { errno = ENAMETOOLONG; return 0; }
    if (strncmp(substitute, "\\??\\", 4) != 0) { errno = EINVAL; return 0; }
    const char *target = substitute + 4;
    if (lstat(s->path, &st) != 0) return 0;
    if (S_ISLNK(st.st_mode)) {
        /* Retarget: a new link beside the old one, renamed over it. */
        snprintf(scratch, sizeof scratch, "%s.relink-%d", s->path, (int)getpid());
        unlink(scratch);
        if (symlink(target, scratch) != 0) return 0;
        if (rename(scratch, s->path) != 0) { int e = errno; unlink(scratch); errno = e; return 0; }
        return 1;
    }
    if (!S_ISDIR(st.st_mode)) { errno = ENOTDIR; return 0; }
    if (rmdir(s->path) != 0) return 0;   /* only an empty directory: ENOTEMPTY */
    return symlink(target, s->path) == 0;
}

int DeviceIoControl(void *handle, uint32_t control, uint8_t *input, int input_size,
                    uint8_t *output, int output_size, int *written, void *overlapped)
{
    intptr_t index = -2 - (intptr_t)handle;
    if (index < 0 || index >= 64) { errno = EBADF; return 0; }
    struct slot *s = &slots[index];
    *written = 0;
    if (control == GET_REPARSE_POINT) return get_mount_point(s, output, output_size, written);
    if (control == SET_REPARSE_POINT) return set_mount_point(s, input, input_size);
    errno = ENOSYS;
    return 0;
}
