/* A Linux stand-in for the four kernel32.dll calls of src/UploadWorker.cs, built as libkernel32.dll.so.
   INI parsing is handed on to libinih; a line longer than libinih reads whole counts as over-long. */
#include <fcntl.h>
#include <iconv.h>
#include <ini.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>
typedef struct { FILE *file; char *section, *key, *value; int found, cut, longer; } Query;
static size_t convert(const char *to, const char *from, char *in, size_t in_size, char *out, size_t out_size) { iconv_t c = iconv_open(to, from); size_t left = out_size; iconv(c, &in, &in_size, &out, &left); iconv_close(c); return out_size - left; }
static char *utf8(const uint16_t *text) { size_t n = 0; while (text[n]) n++; char *r = calloc(n * 3 + 1, 1); convert("UTF-8", "UTF-16LE", (char *)text, n * 2, r, n * 3); return r; }
static char *line(char *s, int n, void *q) { Query *c = q; int ch; char *r = fgets(s, n, c->file); c->cut = r && !strchr(s, '\n') && !feof(c->file); if (c->cut) while ((ch = fgetc(c->file)) != EOF && ch != '\n'); return r; }
static int entry(void *q, const char *section, const char *key, const char *value) { Query *c = q; if (!c->found && !strcasecmp(section, c->section) && !strcasecmp(key, c->key)) { c->found = 1; c->longer = c->cut; free(c->value); c->value = strdup(value); } return 1; }
uint32_t GetPrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *fallback, uint16_t *buffer, uint32_t size, const uint16_t *file) {
 Query q = { 0 }; char *path = utf8(file); q.section = utf8(section); q.key = utf8(key); q.value = utf8(fallback); q.file = fopen(path, "r");
 if (q.file) { ini_parse_stream(line, &q, entry, &q); fclose(q.file); }
 size_t n = strlen(q.value); uint16_t *wide = calloc(n + 1, 2); size_t count = convert("UTF-16LE", "UTF-8", q.value, n, (char *)wide, n * 2) / 2;
 if (count > size - 1) count = size - 1; memcpy(buffer, wide, count * 2); buffer[count] = 0;
 free(wide); free(path); free(q.section); free(q.key); free(q.value); return q.longer ? size - 1 : count;
}
uint64_t GetTickCount64(void) { struct timespec t; clock_gettime(CLOCK_BOOTTIME, &t); return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000; }
intptr_t CreateFile(const uint16_t *path, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template) { char *p = utf8(path); int fd = open(p, O_RDONLY | (flags & 0x00200000 ? O_NOFOLLOW : 0)); free(p); return fd; }
int SetFileInformationByHandle(intptr_t handle, int kind, const unsigned char *info, uint32_t size) {
 char link[64], path[PATH_MAX]; snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle); ssize_t n = readlink(link, path, sizeof path - 1);
 if (kind != 4 || !*info || n < 0) return 0; path[n] = 0; return unlink(path) == 0;
}
