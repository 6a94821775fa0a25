/* Stand-in for Windows: see winstub.h. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "winstub.h"

char *from_wide(const uint16_t *text)
{
  size_t length = 0, used = 0;
  while (text[length]) length++;
  char *result = malloc(length * 3 + 1);
  for (size_t index = 0; index < length; index++) {
    uint32_t code = text[index];
    if (code >= 0xD800 && code < 0xDC00 && text[index + 1] >= 0xDC00 && text[index + 1] < 0xE000)
      code = 0x10000 + ((code - 0xD800) << 10) + (text[++index] - 0xDC00);
    if (code == '\\') code = '/';
    if (code < 0x80) result[used++] = code;
    else if (code < 0x800) { result[used++] = 0xC0 | code >> 6; result[used++] = 0x80 | (code & 0x3F); }
    else if (code < 0x10000) {
      result[used++] = 0xE0 | code >> 12; result[used++] = 0x80 | (code >> 6 & 0x3F);
      result[used++] = 0x80 | (code & 0x3F);
    } else {
      result[used++] = 0xF0 | code >> 18; result[used++] = 0x80 | (code >> 12 & 0x3F);
      result[used++] = 0x80 | (code >> 6 & 0x3F); result[used++] = 0x80 | (code & 0x3F);
    }
  }
  result[used] = 0;
  return result;
}

size_t to_wide(const char *text, uint16_t *out, size_t capacity)
{
  const unsigned char *bytes = (const unsigned char *)text;
  size_t length = 0;
  while (*bytes) {
    uint32_t code = *bytes++;
    int more = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
    code &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
    while (more-- > 0 && (*bytes & 0xC0) == 0x80) code = code << 6 | (*bytes++ & 0x3F);
    if (code >= 0x10000) {
      if (length + 2 < capacity) {
        out[length] = 0xD800 + ((code - 0x10000) >> 10);
        out[length + 1] = 0xDC00 + ((code - 0x10000) & 0x3FF);
      }
      length += 2;
    } else {
      if (length + 1 < capacity) out[length] = code;
      length++;
    }
  }
  if (length < capacity) out[length] = 0;
  return length;
}

uint32_t win32_error(int unix_error)
{
  switch (unix_error) {
    case ENOENT: return 2;   /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;  /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: return 5;  /* ERROR_ACCESS_DENIED */
    case ENAMETOOLONG: return 206;  /* ERROR_FILENAME_EXCED_RANGE */
    default: return 31;  /* ERROR_GEN_FAILURE */
  }
}

static int64_t boot_filetime(void)
{
  static int64_t boot;
  if (!boot) {
    FILE *file = fopen("/proc/stat", "r");
    char line[256];
    long long seconds;
    while (file && fgets(line, sizeof line, file))
      if (sscanf(line, "btime %lld", &seconds) == 1) boot = FILETIME_UNIX_EPOCH + seconds * 10000000LL;
    if (file) fclose(file);
  }
  return boot;
}

int process_stat(int pid, ProcessStat *stat)
{
  char path[64], text[1024];
  snprintf(path, sizeof path, "/proc/%d/stat", pid);
  FILE *file = fopen(path, "r");
  if (!file) return -1;
  size_t length = fread(text, 1, sizeof text - 1, file);
  fclose(file);
  text[length] = 0;
  /* The command name may hold spaces and parentheses, so the fields start after the last ')'. */
  char *fields = strrchr(text, ')');
  unsigned long long user, kernel, start;
  if (!fields || sscanf(fields + 1, " %c %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %llu %llu %*s %*s %*s %*s "
      "%*s %*s %llu", &stat->state, &user, &kernel, &start) != 4) return -1;
  long hertz = sysconf(_SC_CLK_TCK);
  stat->user = user * 10000000ULL / hertz;
  stat->kernel = kernel * 10000000ULL / hertz;
  stat->created = boot_filetime() + (int64_t)(start * 10000000ULL / hertz);
  return 0;
}

void set_filetime(FileTime *target, int64_t value)
{
  if (!target) return;
  target->low = (uint32_t)value;
  target->high = (uint32_t)((uint64_t)value >> 32);
}
