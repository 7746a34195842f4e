/*
 * Stand-in for the vendor's native QDll.dll (host volume and iSCSI queries of the
 * ZENRATEC Snapshot Agent), built to libQDll.so so that Mono loads it for
 * DllImport("QDll.dll"). Only the five functions the agent calls.
 *
 * The host's disks are read from the file named by the environment variable
 * AGENT_HOST_FILE (read again on every call; the AlphaVSS stand-in reads its writer
 * lines from the same file). One entry a line, fields split by '|', '#' starts a
 * comment, other kinds of lines are ignored:
 *   volume|<volume path>|<unique volume name>|<vendor id>|<product id>|<serial number>|<LUN NAA>|<NAS IP>
 *   initiator|<host iSCSI initiator IQN>
 * A volume line with an empty volume path is a LUN the host sees but has not mounted.
 * Volumes on the same LUN NAA (or serial number, for local disks) are one disk.
 * Without the setting or the file the host has no volumes.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct {
    int deviceNumber;
    char *legacyName;
    char *venderId;
    char *productId;
    char *serialNumber;
    char *lunNaa;
    char *volPath;
    char *nasIp;
} VolumeInfo;

typedef struct {
    char *volumePath;
    char *volumeUniqueVolumeName;
} VolumePathUUID;

typedef struct {
    char *initiatorIqn;
} HostIscsiInfo;

#define MAX_LINES 256
#define FIELDS 8

typedef struct {
    int count;
    char *f[MAX_LINES][FIELDS]; /* kind, path, unique name, vendor, product, serial, naa, nas ip */
} HostFile;

static char *dup_str(const char *s)
{
    char *d = malloc(strlen(s) + 1);
    strcpy(d, s);
    return d;
}

static void read_host(HostFile *h)
{
    const char *name = getenv("AGENT_HOST_FILE");
    char line[2048];
    FILE *fp;

    h->count = 0;
    if (name == NULL || (fp = fopen(name, "r")) == NULL)
        return;
    while (h->count < MAX_LINES && fgets(line, sizeof(line), fp) != NULL) {
        char *p = line, *sep;
        int i;
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '#' || line[0] == '\0')
            continue;
        for (i = 0; i < FIELDS; i++) {
            sep = p ? strchr(p, '|') : NULL;
            if (sep)
                *sep = '\0';
            h->f[h->count][i] = dup_str(p ? p : "");
            p = sep ? sep + 1 : NULL;
        }
        h->count++;
    }
    fclose(fp);
}

static void free_host(HostFile *h)
{
    int i, j;
    for (i = 0; i < h->count; i++)
        for (j = 0; j < FIELDS; j++)
            free(h->f[i][j]);
}

static int is_volume(HostFile *h, int i)
{
    return strcmp(h->f[i][0], "volume") == 0;
}

/* the disk a volume line lies on: its LUN NAA, or its serial number for a local disk */
static const char *disk_of(HostFile *h, int i)
{
    return h->f[i][6][0] ? h->f[i][6] : h->f[i][5];
}

/* the results handed out by the last call stay valid until the same thread calls again */
static __thread VolumeInfo *last_volumes;
static __thread int last_volume_count;
static __thread VolumePathUUID *last_paths;
static __thread int last_path_count;
static __thread HostIscsiInfo *last_iqns;
static __thread int last_iqn_count;

char *GetVolumePathByLunNaa(const char *lunNaa)
{
    HostFile h;
    char result[4096] = "";
    int i;

    read_host(&h);
    for (i = 0; i < h.count; i++) {
        if (!is_volume(&h, i) || strcasecmp(h.f[i][6], lunNaa) != 0 || h.f[i][1][0] == '\0')
            continue;
        if (result[0])
            strncat(result, ",", sizeof(result) - strlen(result) - 1);
        strncat(result, h.f[i][1], sizeof(result) - strlen(result) - 1);
    }
    free_host(&h);
    return dup_str(result); /* the caller's marshaller frees it */
}

int GetVolumesByVenderId(const char *venderId, VolumeInfo **volInfos)
{
    HostFile h;
    int i, j, disk = -1;
    const char *disks[MAX_LINES];
    int diskCount = 0;

    for (i = 0; i < last_volume_count; i++) {
        free(last_volumes[i].legacyName); free(last_volumes[i].venderId); free(last_volumes[i].productId);
        free(last_volumes[i].serialNumber); free(last_volumes[i].lunNaa); free(last_volumes[i].volPath);
        free(last_volumes[i].nasIp);
    }
    free(last_volumes);
    last_volumes = calloc(MAX_LINES, sizeof(VolumeInfo));
    last_volume_count = 0;

    read_host(&h);
    for (i = 0; i < h.count; i++) {
        char name[64];
        VolumeInfo *v;

        if (!is_volume(&h, i))
            continue;
        /* device numbers follow the order of the disks in the file */
        for (disk = 0; disk < diskCount && strcmp(disks[disk], disk_of(&h, i)) != 0; disk++)
            ;
        if (disk == diskCount)
            disks[diskCount++] = disk_of(&h, i);
        if (strcasecmp(h.f[i][3], venderId) != 0)
            continue;

        for (j = 0; j < last_volume_count && last_volumes[j].deviceNumber != disk; j++)
            ;
        v = &last_volumes[j];
        if (j == last_volume_count) {
            snprintf(name, sizeof(name), "\\\\.\\PhysicalDrive%d", disk);
            v->deviceNumber = disk;
            v->legacyName = dup_str(name);
            v->venderId = dup_str(h.f[i][3]);
            v->productId = dup_str(h.f[i][4]);
            v->serialNumber = dup_str(h.f[i][5]);
            v->lunNaa = dup_str(h.f[i][6]);
            v->volPath = dup_str("");
            v->nasIp = dup_str(h.f[i][7]);
            last_volume_count++;
        }
        if (h.f[i][1][0]) {
            /* the volume paths of one disk, joined by ',' */
            char *joined = malloc(strlen(v->volPath) + strlen(h.f[i][1]) + 2);
            sprintf(joined, "%s%s%s", v->volPath, v->volPath[0] ? "," : "", h.f[i][1]);
            free(v->volPath);
            v->volPath = joined;
        }
    }
    free_host(&h);
    *volInfos = last_volumes;
    return last_volume_count;
}

int GetHostVolumePathAndUUID(VolumePathUUID **volInfos)
{
    HostFile h;
    int i;

    for (i = 0; i < last_path_count; i++) {
        free(last_paths[i].volumePath);
        free(last_paths[i].volumeUniqueVolumeName);
    }
    free(last_paths);
    last_paths = calloc(MAX_LINES, sizeof(VolumePathUUID));
    last_path_count = 0;

    read_host(&h);
    for (i = 0; i < h.count; i++) {
        if (!is_volume(&h, i) || h.f[i][1][0] == '\0')
            continue;
        last_paths[last_path_count].volumePath = dup_str(h.f[i][1]);
        last_paths[last_path_count].volumeUniqueVolumeName = dup_str(h.f[i][2]);
        last_path_count++;
    }
    free_host(&h);
    *volInfos = last_paths;
    return last_path_count;
}

/* the unique name of the mounted volume holding the path (longest matching volume path) */
char *GetUniqueVolumeNameByPath(const char *path)
{
    HostFile h;
    const char *found = "";
    size_t best = 0;
    char *result;
    int i;

    read_host(&h);
    for (i = 0; i < h.count; i++) {
        size_t len = strlen(h.f[i][1]);
        if (is_volume(&h, i) && len > best && strncasecmp(path, h.f[i][1], len) == 0) {
            found = h.f[i][2];
            best = len;
        }
    }
    result = dup_str(found);
    free_host(&h);
    return result;
}

int GetHostIscsiInitiatorIqns(HostIscsiInfo **hostIscsiInfos)
{
    HostFile h;
    int i;

    for (i = 0; i < last_iqn_count; i++)
        free(last_iqns[i].initiatorIqn);
    free(last_iqns);
    last_iqns = calloc(MAX_LINES, sizeof(HostIscsiInfo));
    last_iqn_count = 0;

    read_host(&h);
    for (i = 0; i < h.count; i++) {
        if (strcmp(h.f[i][0], "initiator") == 0)
            last_iqns[last_iqn_count++].initiatorIqn = dup_str(h.f[i][1]);
    }
    free_host(&h);
    *hostIscsiInfos = last_iqns;
    return last_iqn_count;
}
