/* Stand-in for Windows: helpers shared by the stand-ins of kernel32.dll, rstrtmgr.dll, mpr.dll
   and netapi32.dll, which do the Windows calls' work over Linux (see README). */
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))
#define FILETIME_UNIX_EPOCH 116444736000000000LL

typedef struct { uint32_t low, high; } FileTime;
typedef struct { char state; uint64_t user, kernel; int64_t created; } ProcessStat;

/* A UTF-8 copy of a UTF-16 string with Windows' '\' separators turned into '/'; free it. */
char *from_wide(const uint16_t *text);
/* Writes text as UTF-16 when capacity (in characters) holds it and its NUL; returns its length. */
size_t to_wide(const char *text, uint16_t *out, size_t capacity);
uint32_t win32_error(int unix_error);
/* Reads /proc/PID/stat; times are FILETIME units. Returns 0, or -1 when there is no such process. */
int process_stat(int pid, ProcessStat *stat);
void set_filetime(FileTime *target, int64_t value);
