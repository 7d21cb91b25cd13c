/* Stand-in for the four kernel32.dll functions that PriledexLease calls, so it runs on Linux; on
   Windows the real kernel32 is used. A handle is a file descriptor, a path is UTF-16 with '\' read as
   '/', errno carries the Windows error code, and share modes hold within this process. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <libgen.h>
#include <limits.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { int fd; dev_t dev; ino_t ino; uint32_t access, share; } Handle;
static Handle table[1024]; static int used; static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int fail(int code) { errno = code; return 0; }
static int code(int e) { return e == ENOENT || e == ENOTDIR ? 2 : e == EEXIST ? 80 : e == ENOTEMPTY ? 145 : 5; }
/* Read, write and delete access as the share bits 1, 2 and 4 that allow them. */
static uint32_t bits(uint32_t access) { return (access & 0x80000000u ? 1 : 0) | (access & 0x40000000u ? 2 : 0) | (access & 0x00010000u ? 4 : 0); }
/* .NET closes descriptors itself, so an entry counts only while its descriptor still names its file. */
static int live(Handle *o) { struct stat st; return o->fd >= 0 && !fstat(o->fd, &st) && st.st_dev == o->dev && st.st_ino == o->ino; }
static int clash(dev_t dev, ino_t ino, uint32_t access, uint32_t share) {
  for (int i = 0; i < used; i++) if (table[i].dev == dev && table[i].ino == ino && live(&table[i]) && ((access & ~table[i].share) || (table[i].access & ~share))) return 1;
  return 0;
}
static int utf8(const uint16_t *w, size_t n, char *s) {
  char *end = s + PATH_MAX - 4;
  for (size_t i = 0; i < n && w[i]; i++) {
    uint32_t c = w[i] == '\\' ? '/' : w[i];
    if (s >= end) return 0;
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
    if (c < 0x80) *s++ = c;
    else if (c < 0x800) { *s++ = 0xC0 | c >> 6; *s++ = 0x80 | (c & 63); }
    else if (c < 0x10000) { *s++ = 0xE0 | c >> 12; *s++ = 0x80 | (c >> 6 & 63); *s++ = 0x80 | (c & 63); }
    else { *s++ = 0xF0 | c >> 18; *s++ = 0x80 | (c >> 12 & 63); *s++ = 0x80 | (c >> 6 & 63); *s++ = 0x80 | (c & 63); }
  }
  *s = 0; return 1;
}
/* Counts the UTF-16 units of s, with '/' as '\', and writes them where w is given. */
static uint32_t utf16(const char *s, uint16_t *w) {
  uint32_t n = 0;
  while (*s) {
    uint32_t c = (unsigned char)*s++; int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more) c &= 0x3F >> more;
    while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
    if (c == '/') c = '\\';
    if (c >= 0x10000) { if (w) { w[n] = 0xD800 + ((c - 0x10000) >> 10); w[n + 1] = 0xDC00 + (c & 0x3FF); } n += 2; }
    else { if (w) w[n] = c; n++; }
  }
  return n;
}
static int path_of(intptr_t h, char *path) {
  char self[32]; snprintf(self, sizeof self, "/proc/self/fd/%d", (int)h);
  ssize_t k = readlink(self, path, PATH_MAX - 1); if (k < 0) return fail(code(errno));
  path[k] = 0; return 1;
}

/* Creation 1 creates exclusively, 3 opens. Flag 0x00200000 opens a symbolic link itself; 0x02000000 lets a directory open. */
intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *sec, uint32_t creation, uint32_t flags, void *tmpl) {
  char path[PATH_MAX]; struct stat st; int bad = 0, i;
  if ((creation != 1 && creation != 3) || sec || tmpl || (flags & ~0x02200000u) || (access & ~0xC0010080u) || !utf8(name, SIZE_MAX, path)) return errno = 87, -1;
  int nofollow = flags & 0x00200000u ? O_NOFOLLOW : 0, want = bits(access);
  int mode = (want & 3) == 3 ? O_RDWR : want & 1 ? O_RDONLY : want & 2 ? O_WRONLY : O_PATH;
  int fd = open(path, mode | nofollow | O_CLOEXEC | (creation == 1 ? O_CREAT | O_EXCL : 0), 0666);
  if (fd < 0 && errno == ELOOP && nofollow) fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
  if (fd < 0) return errno = code(errno), -1;
  fstat(fd, &st);
  if (S_ISDIR(st.st_mode) && !(flags & 0x02000000u)) bad = 5;
  else if (want) { /* attribute-only opens take no part in sharing */
    pthread_mutex_lock(&lock);
    for (i = 0; i < used; i++) if (table[i].fd == fd) table[i].fd = -1; /* the number was free, so its entry is stale */
    if (clash(st.st_dev, st.st_ino, want, share)) bad = 32;
    else {
      for (i = 0; i < used && live(&table[i]); i++);
      if (i == 1024) bad = 4; else { table[i] = (Handle){ fd, st.st_dev, st.st_ino, want, share }; if (i == used) used++; }
    }
    pthread_mutex_unlock(&lock);
  }
  if (bad) { close(fd); return errno = bad, -1; }
  return fd;
}

/* Fills the 52-byte BY_HANDLE_FILE_INFORMATION. */
int GetFileInformationByHandle(intptr_t h, uint32_t *info) {
  struct stat st; if (fstat(h, &st)) return fail(code(errno));
  struct timespec t[3] = { st.st_ctim, st.st_atim, st.st_mtim };
  info[0] = S_ISDIR(st.st_mode) ? 0x10 : S_ISLNK(st.st_mode) ? 0x400 : 0x80;
  for (int k = 0; k < 3; k++) { uint64_t f = (t[k].tv_sec + 11644473600ull) * 10000000 + t[k].tv_nsec / 100; info[1 + 2 * k] = (uint32_t)f; info[2 + 2 * k] = f >> 32; }
  info[7] = st.st_dev; info[8] = (uint64_t)st.st_size >> 32; info[9] = st.st_size; info[10] = st.st_nlink; info[11] = (uint64_t)st.st_ino >> 32; info[12] = st.st_ino;
  return 1;
}

/* The Linux root shows as drive Z:, so /tmp/a is \\?\Z:\tmp\a. */
uint32_t GetFinalPathNameByHandle(intptr_t h, uint16_t *buffer, uint32_t size, uint32_t flags) {
  char path[PATH_MAX], full[PATH_MAX + 8];
  if (flags) return fail(87);
  if (!path_of(h, path)) return 0;
  snprintf(full, sizeof full, "\\\\?\\Z:%s", path);
  uint32_t n = utf16(full, NULL);
  if (n >= size) return n + 1;
  utf16(full, buffer); buffer[n] = 0; return n;
}

/* Class 4 deletes at once (Windows waits for the last handle); class 3 renames. */
int SetFileInformationByHandle(intptr_t h, int cls, void *buffer, uint32_t n) {
  struct rename { uint8_t replace; void *root; uint32_t length; uint16_t name[]; } *r = buffer;
  char path[PATH_MAX], to[PATH_MAX], dir[PATH_MAX]; struct stat st; uint32_t held = 0; int ok;
  pthread_mutex_lock(&lock);
  for (int i = 0; i < used; i++) if (table[i].fd == h && live(&table[i])) held = table[i].access;
  pthread_mutex_unlock(&lock);
  if (!(held & 4)) return fail(5);
  if (!path_of(h, path)) return 0;
  if (cls == 4 && n >= 1) {
    if (!*(uint8_t *)buffer) return 1;
    fstat(h, &st); return !(S_ISDIR(st.st_mode) ? rmdir(path) : unlink(path)) || fail(code(errno));
  }
  if (cls != 3 || n < offsetof(struct rename, name) || r->root || n < offsetof(struct rename, name) + r->length || !utf8(r->name, r->length / 2, to)) return fail(87);
  /* Windows opens the target directory for writing, sharing read and write. */
  strcpy(dir, to); if (stat(dirname(dir), &st)) return fail(code(errno));
  pthread_mutex_lock(&lock);
  if (clash(st.st_dev, st.st_ino, 2, 3)) ok = fail(32);
  else ok = !renameat2(AT_FDCWD, path, AT_FDCWD, to, r->replace ? 0 : RENAME_NOREPLACE) || fail(errno == EEXIST ? 183 : code(errno));
  pthread_mutex_unlock(&lock);
  return ok;
}
