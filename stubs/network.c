/* Stand-in for Windows' mpr.dll and netapi32.dll: a network of SMB servers kept as a folder,
   named by WINDOWS_STUB_NETWORK. Each subfolder is a server, each of its subfolders a disk share,
   and every server also has IPC$ (see README). */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "winstub.h"

#define BAD_NETPATH 53
#define BAD_NET_NAME 67
#define NOT_CONNECTED 2250

typedef struct {
  uint32_t scope, type, displayType, usage;
  uint16_t *localName, *remoteName, *comment, *provider;
} NetResource;

typedef struct { uint16_t *name; uint32_t type; uint16_t *remark; } ShareInfo;
typedef struct { uint16_t *local, *remote; } UseInfo;

static char **connections;
static size_t connected;

static int folder(const char *server, const char *share)
{
  const char *root = getenv("WINDOWS_STUB_NETWORK");
  char path[4096];
  struct stat status;
  if (!root || !strcmp(server, ".") || !strcmp(server, "..") || (share && (!strcmp(share, ".") || !strcmp(share, ".."))))
    return 0;
  snprintf(path, sizeof path, share ? "%s/%s/%s" : "%s/%s", root, server, share);
  return stat(path, &status) == 0 && S_ISDIR(status.st_mode);
}

/* Splits //server/share in place; share is NULL for a bare //server. */
static int split(char *name, char **server, char **share)
{
  if (strncmp(name, "//", 2) != 0 || !name[2]) return 0;
  *server = name + 2;
  *share = strchr(*server, '/');
  if (*share) *(*share)++ = 0;
  return **server && (!*share || (**share && !strchr(*share, '/')));
}

static long find(const char *name)
{
  for (size_t index = 0; index < connected; index++)
    if (!strcasecmp(connections[index], name)) return (long)index;
  return -1;
}

EXPORT uint32_t WNetAddConnection3W(void *owner, NetResource *resource, const uint16_t *password,
  const uint16_t *username, uint32_t flags)
{
  char *name = from_wide(resource->remoteName), *copy = strdup(name), *server, *share;
  uint32_t status = !split(copy, &server, &share) || !share ? BAD_NET_NAME : !folder(server, NULL) ? BAD_NETPATH :
    strcasecmp(share, "IPC$") && !folder(server, share) ? BAD_NET_NAME : 0;
  free(copy);
  if (status == 0 && find(name) < 0) {
    connections = realloc(connections, (connected + 1) * sizeof *connections);
    connections[connected++] = name;
  } else free(name);
  return status;
}

EXPORT uint32_t WNetCancelConnection2W(const uint16_t *remote, uint32_t flags, int force)
{
  char *name = from_wide(remote);
  long index = find(name);
  free(name);
  if (index < 0) return NOT_CONNECTED;
  free(connections[index]);
  connections[index] = connections[--connected];
  return 0;
}

EXPORT uint32_t NetUseGetInfo(const uint16_t *server, const uint16_t *useName, uint32_t level, void **buffer)
{
  *buffer = NULL;
  if (level != 0) return 124;  /* ERROR_INVALID_LEVEL */
  char *name = from_wide(useName);
  long index = find(name);
  free(name);
  if (index < 0) return NOT_CONNECTED;
  size_t length = to_wide(connections[index], NULL, 0) + 1;
  UseInfo *info = malloc(sizeof *info + length * sizeof(uint16_t));
  info->local = NULL;
  info->remote = (uint16_t *)(info + 1);
  to_wide(connections[index], info->remote, length);
  for (size_t at = 0; at < length; at++) if (info->remote[at] == '/') info->remote[at] = '\\';
  *buffer = info;
  return 0;
}

static int by_name(const void *left, const void *right)
{
  return strcmp(*(char *const *)left, *(char *const *)right);
}

/* Gives every share at once, however small the preferred length, as Windows may. */
EXPORT uint32_t NetShareEnum(const uint16_t *server, uint32_t level, void **buffer, uint32_t maxLength,
  uint32_t *entries, uint32_t *totalEntries, uint32_t *resume)
{
  *buffer = NULL;
  if (level != 1) return 124;
  char *name = from_wide(server), *host = name;
  while (*host == '/') host++;
  if (!*host || strchr(host, '/') || !folder(host, NULL)) { free(name); return BAD_NETPATH; }
  char path[4096], **names = NULL;
  size_t count = 0, text = 0;
  snprintf(path, sizeof path, "%s/%s", getenv("WINDOWS_STUB_NETWORK"), host);
  DIR *shares = opendir(path);
  struct dirent *entry;
  while (shares && (entry = readdir(shares)) != NULL) {
    if (entry->d_name[0] == '.' && (!entry->d_name[1] || !strcmp(entry->d_name, ".."))) continue;
    if (!folder(host, entry->d_name)) continue;
    names = realloc(names, (count + 1) * sizeof *names);
    names[count++] = strdup(entry->d_name);
  }
  if (shares) closedir(shares);
  free(name);
  qsort(names, count, sizeof *names, by_name);
  for (size_t index = 0; index < count; index++) text += to_wide(names[index], NULL, 0) + 2;
  const char *ipc = "IPC$", *remark = "Remote IPC";
  text += strlen(ipc) + strlen(remark) + 2;
  ShareInfo *info = malloc((count + 1) * sizeof *info + text * sizeof(uint16_t));
  uint16_t *next = (uint16_t *)(info + count + 1);
  for (size_t index = 0; index <= count; index++) {
    const char *share = index < count ? names[index] : ipc, *comment = index < count ? "" : remark;
    info[index].type = index < count ? 0 : 3;  /* STYPE_DISKTREE, STYPE_IPC */
    info[index].name = next;
    next += to_wide(share, next, SIZE_MAX) + 1;
    info[index].remark = next;
    next += to_wide(comment, next, SIZE_MAX) + 1;
    if (index < count) free(names[index]);
  }
  free(names);
  *buffer = info;
  *entries = *totalEntries = (uint32_t)count + 1;
  *resume = 0;
  return 0;
}

EXPORT uint32_t NetApiBufferFree(void *buffer)
{
  free(buffer);
  return 0;
}
