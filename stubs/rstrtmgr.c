/* Stand-in for Windows' rstrtmgr.dll (Restart Manager): lists the processes that have a
   registered file open, or run it as their executable, from /proc (see README). */
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "winstub.h"

#define SESSIONS 64

typedef struct {
  uint32_t pid;
  FileTime created;
  uint16_t appName[256], serviceName[64];
  int32_t applicationType;
  uint32_t appStatus, sessionId;
  int32_t restartable;
} ProcessInfo;

typedef struct { int open; uint32_t count; struct stat *files; } Session;

static Session sessions[SESSIONS];

EXPORT uint32_t RmStartSession(uint32_t *session, uint32_t flags, uint16_t *key)
{
  for (uint32_t index = 0; index < SESSIONS; index++) {
    if (sessions[index].open) continue;
    sessions[index] = (Session){ 1, 0, NULL };
    char text[33];
    snprintf(text, sizeof text, "%032x", index);
    to_wide(text, key, 33);
    *session = index;
    return 0;
  }
  return 353;  /* ERROR_MAX_SESSIONS_REACHED */
}

EXPORT uint32_t RmRegisterResources(uint32_t session, uint32_t count, uint16_t **names, uint32_t applications,
  void *processes, uint32_t services, void *serviceNames)
{
  if (session >= SESSIONS || !sessions[session].open) return 6;  /* ERROR_INVALID_HANDLE */
  Session *own = &sessions[session];
  own->files = realloc(own->files, (own->count + count) * sizeof *own->files);
  for (uint32_t index = 0; index < count; index++) {
    char *name = from_wide(names[index]);
    /* A file that does not exist is held by nobody, so it is not kept. */
    if (stat(name, &own->files[own->count]) == 0) own->count++;
    free(name);
  }
  return 0;
}

static int registered(Session *session, const char *path)
{
  struct stat status;
  if (stat(path, &status) != 0) return 0;
  for (uint32_t index = 0; index < session->count; index++)
    if (session->files[index].st_dev == status.st_dev && session->files[index].st_ino == status.st_ino) return 1;
  return 0;
}

static int holds(Session *session, const char *pid)
{
  char path[600];
  snprintf(path, sizeof path, "/proc/%s/exe", pid);
  if (registered(session, path)) return 1;
  snprintf(path, sizeof path, "/proc/%s/fd", pid);
  DIR *descriptors = opendir(path);
  struct dirent *entry;
  int found = 0;
  while (!found && descriptors && (entry = readdir(descriptors)) != NULL) {
    snprintf(path, sizeof path, "/proc/%s/fd/%s", pid, entry->d_name);
    found = entry->d_name[0] != '.' && registered(session, path);
  }
  if (descriptors) closedir(descriptors);
  return found;
}

EXPORT uint32_t RmGetList(uint32_t session, uint32_t *needed, uint32_t *count, ProcessInfo *processes,
  uint32_t *rebootReasons)
{
  if (session >= SESSIONS || !sessions[session].open) return 6;
  uint32_t found = 0, capacity = 0;
  int *pids = NULL;
  DIR *all = opendir("/proc");
  struct dirent *entry;
  while (all && (entry = readdir(all)) != NULL) {
    if (!isdigit((unsigned char)entry->d_name[0]) || !holds(&sessions[session], entry->d_name)) continue;
    if (found == capacity) pids = realloc(pids, (capacity = capacity * 2 + 16) * sizeof *pids);
    pids[found++] = atoi(entry->d_name);
  }
  if (all) closedir(all);
  *needed = found;
  *rebootReasons = 0;
  if (*count < found) { free(pids); return 234; }  /* ERROR_MORE_DATA */
  uint32_t filled = 0;
  for (uint32_t index = 0; index < found; index++) {
    ProcessStat stat;
    char path[64], name[256] = "";
    if (process_stat(pids[index], &stat) != 0) continue;  /* it ended meanwhile */
    snprintf(path, sizeof path, "/proc/%d/comm", pids[index]);
    FILE *comm = fopen(path, "r");
    if (comm && fgets(name, sizeof name, comm)) name[strcspn(name, "\n")] = 0;
    if (comm) fclose(comm);
    ProcessInfo *info = &processes[filled++];
    memset(info, 0, sizeof *info);
    info->pid = (uint32_t)pids[index];
    set_filetime(&info->created, stat.created);
    to_wide(name, info->appName, 256);
    info->appStatus = 1;  /* RmStatusRunning; the type stays RmUnknownApp */
  }
  *count = filled;
  free(pids);
  return 0;
}

EXPORT uint32_t RmEndSession(uint32_t session)
{
  if (session >= SESSIONS || !sessions[session].open) return 6;
  free(sessions[session].files);
  sessions[session] = (Session){ 0, 0, NULL };
  return 0;
}
