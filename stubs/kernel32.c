/* Stand-in for Windows' kernel32.dll: the volume and process calls of the installer helper,
   answered from stat, statvfs, /proc and kill (see README). */
#include <errno.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <time.h>
#include <unistd.h>
#include "winstub.h"

typedef struct { int pid; int64_t created; } Process;

static int put_result(const char *text, uint16_t *out, uint32_t capacity)
{
  if (to_wide(text, out, capacity) < capacity) return 1;
  errno = 206;  /* ERROR_FILENAME_EXCED_RANGE */
  return 0;
}

/* The mount point is the highest folder above the path that is still on the path's device. */
EXPORT int GetVolumePathNameW(const uint16_t *file, uint16_t *path, uint32_t length)
{
  char *name = from_wide(file), mount[PATH_MAX + 2];
  struct stat own, parent;
  int found = realpath(name, mount) != NULL && stat(mount, &own) == 0;
  int error = errno;
  free(name);
  if (!found) { errno = win32_error(error); return 0; }
  while (strcmp(mount, "/") != 0) {
    char above[PATH_MAX + 1];
    strcpy(above, mount);
    char *slash = strrchr(above, '/');
    slash[slash == above ? 1 : 0] = 0;
    if (stat(above, &parent) != 0 || parent.st_dev != own.st_dev) break;
    strcpy(mount, above);
  }
  if (mount[strlen(mount) - 1] != '/') strcat(mount, "/");
  return put_result(mount, path, length);
}

/* Every path on one file system gets the same volume name, made from its device number. */
EXPORT int GetVolumeNameForVolumeMountPointW(const uint16_t *mount, uint16_t *name, uint32_t length)
{
  char *path = from_wide(mount), text[64];
  struct stat status;
  int found = stat(path, &status) == 0;
  int error = errno;
  free(path);
  if (!found) { errno = win32_error(error); return 0; }
  uint64_t device = status.st_dev;
  snprintf(text, sizeof text, "\\\\?\\Volume{%08x-%04x-%04x-0000-000000000000}\\",
    (unsigned)(device >> 32), (unsigned)(device >> 16 & 0xFFFF), (unsigned)(device & 0xFFFF));
  return put_result(text, name, length);
}

EXPORT int GetDiskFreeSpaceExW(const uint16_t *directory, uint64_t *available, uint64_t *total, uint64_t *free_bytes)
{
  char *path = from_wide(directory);
  struct statvfs volume;
  int found = statvfs(path, &volume) == 0;
  int error = errno;
  free(path);
  if (!found) { errno = win32_error(error); return 0; }
  if (available) *available = (uint64_t)volume.f_bavail * volume.f_frsize;
  if (total) *total = (uint64_t)volume.f_blocks * volume.f_frsize;
  if (free_bytes) *free_bytes = (uint64_t)volume.f_bfree * volume.f_frsize;
  return 1;
}

/* A handle keeps the start time, so a reused PID never passes for the process it was opened on. */
EXPORT void *OpenProcess(uint32_t access, int inherit, uint32_t processId)
{
  ProcessStat stat;
  if (processId == 0 || process_stat((int)processId, &stat) != 0) {
    errno = 87;  /* ERROR_INVALID_PARAMETER */
    return NULL;
  }
  Process *process = malloc(sizeof *process);
  process->pid = (int)processId;
  process->created = stat.created;
  return process;
}

static int has_exited(Process *process)
{
  ProcessStat stat;
  return process_stat(process->pid, &stat) != 0 || stat.created != process->created ||
    stat.state == 'Z' || stat.state == 'X';
}

EXPORT int GetProcessTimes(Process *process, FileTime *created, FileTime *exited, FileTime *kernel, FileTime *user)
{
  ProcessStat stat;
  if (process_stat(process->pid, &stat) != 0 || stat.created != process->created) stat = (ProcessStat){ 0 };
  set_filetime(created, process->created);
  set_filetime(exited, 0);
  set_filetime(kernel, (int64_t)stat.kernel);
  set_filetime(user, (int64_t)stat.user);
  return 1;
}

EXPORT int QueryFullProcessImageNameW(Process *process, int flags, uint16_t *path, uint32_t *length)
{
  char link[64], image[PATH_MAX + 1];
  snprintf(link, sizeof link, "/proc/%d/exe", process->pid);
  int gone = has_exited(process);
  ssize_t size = gone ? -1 : readlink(link, image, PATH_MAX);
  if (size < 0) { errno = gone ? 5 : win32_error(errno); return 0; }
  image[size] = 0;
  size_t written = to_wide(image, path, *length);
  if (written >= *length) { errno = 122; return 0; }  /* ERROR_INSUFFICIENT_BUFFER */
  *length = (uint32_t)written;
  return 1;
}

EXPORT int TerminateProcess(Process *process, uint32_t exitCode)
{
  if (has_exited(process) || kill(process->pid, SIGKILL) != 0) { errno = 5; return 0; }
  return 1;
}

/* 0 (WAIT_OBJECT_0) once the process has exited, 0x102 (WAIT_TIMEOUT) when time runs out. */
EXPORT uint32_t WaitForSingleObject(Process *process, uint32_t milliseconds)
{
  struct timespec start, now;
  clock_gettime(CLOCK_MONOTONIC, &start);
  while (!has_exited(process)) {
    clock_gettime(CLOCK_MONOTONIC, &now);
    long long waited = (now.tv_sec - start.tv_sec) * 1000LL + (now.tv_nsec - start.tv_nsec) / 1000000;
    if (milliseconds != 0xFFFFFFFF && waited >= milliseconds) return 0x102;
    usleep(10000);
  }
  return 0;
}

EXPORT int CloseHandle(Process *process)
{
  free(process);
  return 1;
}
