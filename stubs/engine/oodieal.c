/*
 * Stand-in for the native imaging engine oodieal.dll (not available): a plain stand-in that lets
 * the managed code run here. It is not the engine. Disks are the files named in the environment
 * variable OODIEAL_DISKS (separated by ';'), each seen as one drive with one volume and one region.
 * An "image" or "file backup" is a file with a text header and the raw bytes it was given, read
 * back for validate and restore. Progress and questions go through the delegates it is handed.
 * Only the entry points the jobs reach here are exported. Strings are UTF-16, as .NET passes them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <dirent.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define FAIL ((int)0xC0000001u)
#define CHUNK (1u << 20)

typedef uint16_t wchar;
typedef int (*callback_fn)(void *);
typedef struct { uint64_t status, message, largeValue, partMessageID, partStatus; wchar *variableString; } status_t;
typedef struct { uint64_t messageID; wchar *bufferToShow; wchar *bufferToFill; uint64_t bufferSize; } question_t;

enum { DRIVE = 1, VOLUME, REGION, LIST, STRINGS, INFO };
typedef struct obj {
    int kind, index;
    char path[1024], name[1024];
    uint64_t offset, size;
    struct obj *volumes, *regions; /* lists of a drive */
    struct obj **items; size_t count, cap;
    char **strings;
    struct obj *parent; /* drive of a volume or region */
} obj;

/* ---------------------------------------------------------------- helpers */

static char g_error[2048];
static int g_engine_error = -1, g_ntstatus = -1;
static volatile int g_abort;
static obj *g_drives;
static obj *g_ignored;

static void *zalloc(size_t n) { return calloc(1, n); }

static char *u8(const wchar *w)
{
    size_t n = 0, o = 0;
    if (!w) return strdup("");
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = 0xC0 | (c >> 6); s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | (c >> 12); s[o++] = 0x80 | ((c >> 6) & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s = realloc(s, o + (n - i) * 4 + 1); s[o++] = 0xF0 | (c >> 18); s[o++] = 0x80 | ((c >> 12) & 0x3F); s[o++] = 0x80 | ((c >> 6) & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

/* Copies UTF-8 text into a UTF-16 buffer of cap characters (ASCII and two-byte UTF-8 only). */
static void put16(wchar *dst, size_t cap, const char *s)
{
    size_t o = 0;
    if (!dst || !cap) return;
    for (const unsigned char *p = (const unsigned char *)s; *p && o + 1 < cap; p++) {
        unsigned c = *p;
        if ((c & 0xE0) == 0xC0 && p[1]) c = ((c & 0x1F) << 6) | (*++p & 0x3F);
        dst[o++] = (wchar)c;
    }
    dst[o] = 0;
}

static wchar *w16(const char *s)
{
    size_t n = strlen(s) + 1;
    wchar *w = malloc(n * sizeof(wchar));
    put16(w, n, s);
    return w;
}

static int set_error(int engine_error, const char *what, const char *detail)
{
    g_engine_error = engine_error;
    snprintf(g_error, sizeof g_error, "%s%s%s", what, detail ? ": " : "", detail ? detail : "");
    return FAIL;
}

static void clear_error(void) { g_error[0] = 0; g_engine_error = -1; g_ntstatus = -1; g_abort = 0; }

static uint64_t fnv(uint64_t h, const void *data, size_t n)
{
    for (size_t i = 0; i < n; i++) h = (h ^ ((const unsigned char *)data)[i]) * 1099511628211ull;
    return h;
}

static uint64_t password_hash(const wchar *password)
{
    char *p = u8(password);
    uint64_t h = *p ? fnv(14695981039346656037ull, p, strlen(p)) : 0;
    free(p);
    return h;
}

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

/* Sends one status; a nonzero answer means the host wants the run to stop. */
static int report(callback_fn status, uint64_t message, uint64_t value, uint64_t large, uint64_t part, uint64_t partValue, const char *text)
{
    if (!status) return 0;
    status_t s = { value, message, large, part, partValue, w16(text ? text : "") };
    int answer = status(&s);
    free(s.variableString);
    return answer;
}

/* Asks the host a question; the host answers 1 to go on and 0 to stop. */
static int ask(callback_fn callback, uint64_t id, const char *text)
{
    if (!callback) return 1;
    wchar *show = w16(text);
    question_t q = { id, show, NULL, 0 };
    int answer = callback(&q);
    free(show);
    free(q.bufferToFill);
    return answer;
}

static obj *new_list(void) { obj *l = zalloc(sizeof *l); l->kind = LIST; return l; }

static void push(obj *list, obj *item)
{
    if (list->count == list->cap) list->items = realloc(list->items, (list->cap = list->cap ? list->cap * 2 : 8) * sizeof *list->items);
    list->items[list->count++] = item;
}

static obj *new_strings(void) { obj *l = zalloc(sizeof *l); l->kind = STRINGS; return l; }

static void push_string(obj *list, const char *s)
{
    if (list->count == list->cap) list->strings = realloc(list->strings, (list->cap = list->cap ? list->cap * 2 : 8) * sizeof(char *));
    list->strings[list->count++] = strdup(s);
}

static obj *part_of(obj *drive, int kind)
{
    obj *o = zalloc(sizeof *o);
    o->kind = kind;
    o->parent = drive;
    o->size = drive->size;
    strcpy(o->path, drive->path);
    snprintf(o->name, sizeof o->name, "%s#%s", drive->name, kind == VOLUME ? "volume" : "region");
    drive->kind == DRIVE && kind == VOLUME ? push(drive->volumes, o) : push(drive->regions, o);
    return o;
}

static obj *new_drive(const char *path, const char *name, uint64_t size, int index)
{
    obj *d = zalloc(sizeof *d);
    d->kind = DRIVE;
    d->index = index;
    d->size = size;
    snprintf(d->path, sizeof d->path, "%s", path);
    snprintf(d->name, sizeof d->name, "%s", name);
    d->volumes = new_list();
    d->regions = new_list();
    part_of(d, VOLUME);
    part_of(d, REGION);
    return d;
}

/* ---------------------------------------------------------------- engine registration, storage */

static int g_storage = 1, g_image = 2, g_backup = 3;
EXPORT void RegisterStorageEngine(void) {}
EXPORT void RegisterImageEngine(void) {}
EXPORT void RegisterBackupEngine(void) {}
EXPORT void *GetStorageInterface(void) { return &g_storage; }
EXPORT void *GetImageEngineInterface(void) { return &g_image; }
EXPORT void *GetBackupEngineInterface(void) { return &g_backup; }
EXPORT void SetCommunicationObject(void *s, void *i, void *b) { (void)s; (void)i; (void)b; }
EXPORT void SetInitializedStorageDevices(void *iface, uint16_t devices) { (void)iface; (void)devices; }
EXPORT void AbortCurrentProcessing(void) { g_abort = 1; }

EXPORT void InitializeStorage(void *iface)
{
    (void)iface;
    obj *drives = new_list();
    const char *env = getenv("OODIEAL_DISKS");
    char *all = strdup(env ? env : ""), *save = NULL;
    for (char *path = strtok_r(all, ";", &save); path; path = strtok_r(NULL, ";", &save)) {
        struct stat st;
        if (stat(path, &st) == 0 && S_ISREG(st.st_mode)) push(drives, new_drive(path, path, (uint64_t)st.st_size, (int)drives->count));
    }
    free(all);
    g_drives = drives; /* an older list stays valid for handles still held */
}

EXPORT int RescanDisks(void *iface) { InitializeStorage(iface); return 1; }
EXPORT void *GetStorageDriveList(void *iface, int refresh, uint16_t wanted) { (void)wanted; if (refresh || !g_drives) InitializeStorage(iface); return g_drives; }
EXPORT uint64_t GetDriveCount(void *iface) { (void)iface; return g_drives ? g_drives->count : 0; }
EXPORT void *StorageFindDriveByNumber(void *iface, uint32_t n) { (void)iface; return g_drives && n < g_drives->count ? g_drives->items[n] : NULL; }

/* ---------------------------------------------------------------- errors */

EXPORT int HasErrorInformation(void *iface) { (void)iface; return g_error[0] != 0; }
EXPORT int GetErrorInformation(void *iface, wchar *buffer, int capacity) { (void)iface; put16(buffer, (size_t)capacity, g_error); return 0; }
EXPORT int GetEngineError(void) { return g_engine_error; }
EXPORT int GetNTSTATUS(void) { return g_ntstatus; }

/* ---------------------------------------------------------------- lists and objects */

EXPORT void *CreateList(void) { return new_list(); }
EXPORT void AddItemToList(void *item, obj *list) { push(list, item); }
EXPORT uint32_t GetListCount(obj *list) { return list ? (uint32_t)list->count : 0; }
EXPORT void *GetItemFromList(obj *list, uint32_t i) { return list && i < list->count ? list->items[i] : NULL; }
EXPORT void FreeList(obj *list) { if (list && list != g_drives) { free(list->items); free(list); } }
EXPORT void *CreateStringList(void) { return new_strings(); }
EXPORT void AddStringToList(const wchar *s, obj *list) { char *t = u8(s); push_string(list, t); free(t); }
EXPORT uint64_t GetStringListSize(obj *list) { return list ? list->count : 0; }
EXPORT int GetStringFromList(obj *list, uint64_t i, wchar *buffer) { put16(buffer, 2048, list && i < list->count ? list->strings[i] : ""); return 0; }
EXPORT void FreeStringList(obj *list) { if (!list) return; for (size_t i = 0; i < list->count; i++) free(list->strings[i]); free(list->strings); free(list); }
EXPORT void FreeEalPointer(obj *o) { if (o && o->kind == INFO) free(o); }
EXPORT int AddTargetSourceLinkage(obj *list, obj *target, obj *source)
{
    if (!list || !target || !source || target->kind != source->kind) return 0;
    push(list, target);
    push(list, source);
    return 1;
}

EXPORT int GetDriveDeviceName(obj *d, wchar *b) { put16(b, 2048, d->path); return 0; }
EXPORT int GetDriveModel(obj *d, wchar *b) { (void)d; put16(b, 2048, "Stand-in file disk"); return 0; }
EXPORT int GetDriveGuid(obj *d, wchar *b)
{
    char text[64];
    uint64_t h = fnv(14695981039346656037ull, d->name, strlen(d->name));
    snprintf(text, sizeof text, "{%08X-%04X-%04X-%04X-%012llX}", (unsigned)(h >> 32), (unsigned)(h >> 16) & 0xFFFF, (unsigned)h & 0xFFFF,
             (unsigned)(h >> 48), (unsigned long long)(h & 0xFFFFFFFFFFFFull));
    put16(b, 2048, text);
    return 0;
}
EXPORT int GetDriveSerialNumber(obj *d, wchar *b) { char t[32]; snprintf(t, sizeof t, "%016llX", (unsigned long long)fnv(14695981039346656037ull, d->name, strlen(d->name))); put16(b, 2048, t); return 0; }
EXPORT uint64_t GetDriveSize(obj *d) { return d->size; }
EXPORT uint32_t GetDriveSignature(obj *d) { return (uint32_t)fnv(14695981039346656037ull, d->name, strlen(d->name)); }
EXPORT int IsDriveMounted(obj *d) { (void)d; return 0; }
EXPORT int IsExternalDrive(obj *d) { (void)d; return 0; }
EXPORT void *GetDriveVolumeList(obj *d) { return d->volumes; }
EXPORT void *GetDriveRegionList(obj *d) { return d->regions; }
EXPORT void *GetImageDriveVolumeList(obj *d) { return d->volumes; }
EXPORT void *GetImageDriveRegionList(obj *d) { return d->regions; }
EXPORT uint64_t GetVolumeSize(obj *v) { return v->size; }
EXPORT uint64_t GetVolumeOffset(obj *v) { return v->offset; }
EXPORT uint64_t GetVolumeFreeSpace(obj *v) { (void)v; return 0; }
EXPORT wchar GetVolumeLetter(obj *v) { (void)v; return 0; }
EXPORT uint16_t GetVolumeFilesystem(obj *v) { (void)v; return 1; /* RAW */ }
EXPORT int IsSystemVolume(obj *v) { (void)v; return 0; }
EXPORT int IsActiveOSVolume(obj *v) { (void)v; return 0; }
EXPORT int GetDriveVolumeLabel(obj *v, wchar *b) { const char *slash = strrchr(v->path, '/'); put16(b, 2048, slash ? slash + 1 : v->path); return 0; }
EXPORT int GetDriveVolumeName(obj *v, wchar *b) { put16(b, 2048, v->name); return 0; }
EXPORT int GetVolumeID(obj *v, wchar *b) { char t[16]; snprintf(t, sizeof t, "%d", v->parent ? v->parent->index : v->index); put16(b, 2048, t); return 0; }
EXPORT int IsCompleteImageVolume(obj *v) { (void)v; return 1; }
EXPORT uint64_t GetRegionOffset(obj *r) { return r->offset; }
EXPORT uint64_t GetRegionSize(obj *r) { return r->size; }
EXPORT uint32_t GetRegionFlags(obj *r) { (void)r; return 0x1001; /* partition region on an MBR disk */ }
EXPORT int IsEmptyRegion(obj *r) { (void)r; return 0; }
EXPORT int IsCompleteImageRegion(obj *r) { (void)r; return 1; }
EXPORT int CompareImageDriveWithDrive(obj *image, obj *drive) { return strcmp(image->name, drive->name) == 0; }

/* ---------------------------------------------------------------- container files */

typedef struct {
    char kind[16], comment[1024], parent[1024], parentid[64], id[64], date[64], password[32], user[256], computer[256];
    int type, encryption, compression, count;
    obj *objects, *ignored, *criteria;
    long data; /* file offset of the first object's bytes */
} header_t;

static void free_header(header_t *h)
{
    if (h->objects) FreeList(h->objects);
    if (h->ignored) FreeStringList(h->ignored);
    if (h->criteria) FreeStringList(h->criteria);
}

static int read_header(FILE *f, header_t *h)
{
    char line[2200];
    memset(h, 0, sizeof *h);
    h->objects = new_list(); h->ignored = new_strings(); h->criteria = new_strings();
    if (!fgets(line, sizeof line, f) || strcmp(line, "OODIEAL-STAND-IN 1\n") != 0) return 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        char *value = strchr(line, '=');
        if (!strcmp(line, "data")) { h->data = ftell(f); return 1; }
        if (!value) return 0;
        *value++ = 0;
#define TEXT(key) if (!strcmp(line, #key)) snprintf(h->key, sizeof h->key, "%s", value);
        TEXT(kind) TEXT(comment) TEXT(parent) TEXT(parentid) TEXT(id) TEXT(date) TEXT(password) TEXT(user) TEXT(computer)
        if (!strcmp(line, "type")) h->type = atoi(value);
        if (!strcmp(line, "encryption")) h->encryption = atoi(value);
        if (!strcmp(line, "compression")) h->compression = atoi(value);
        if (!strcmp(line, "ignored")) push_string(h->ignored, value);
        if (!strcmp(line, "criteria")) push_string(h->criteria, value);
        if (!strcmp(line, "object")) {
            unsigned long long size, offset;
            int used = 0;
            if (sscanf(value, "%llu %llu %n", &size, &offset, &used) < 2) return 0;
            obj *d = new_drive(value + used, value + used, size, h->count++);
            d->offset = offset;
            push(h->objects, d);
        }
    }
    return 0;
}

/* Copies one byte range between files in chunks, reporting progress; nonzero on failure. */
static int copy_range(FILE *from, FILE *to, uint64_t size, uint64_t *done, uint64_t total, uint64_t *hash,
                      callback_fn status, uint64_t part, const char *item, double started)
{
    static unsigned char buffer[CHUNK];
    for (uint64_t left = size; left; ) {
        size_t n = left < CHUNK ? (size_t)left : CHUNK;
        if (fread(buffer, 1, n, from) != n) return set_error(0x3, "cannot read the source data", item);
        if (to && fwrite(buffer, 1, n, to) != n) return set_error(0xC, "cannot write the target", item);
        if (hash) *hash = fnv(*hash, buffer, n);
        left -= n;
        *done += n;
        uint64_t percent = total ? *done * 100 / total : 100;
        double elapsed = now() - started;
        uint64_t throughput = part == 7001 ? 7014 : part == 25003 ? 25004 : 0;
        if (g_abort || report(status, 1001, percent, *done, part, percent, item)
            || (throughput && report(status, throughput, 0, elapsed > 0 ? (uint64_t)(*done / elapsed) : 0, 0, 0, item)))
            return set_error(0x0, "the operation was cancelled", NULL);
    }
    return 0;
}

static uint64_t total_of(obj *list) { uint64_t t = 0; for (size_t i = 0; list && i < list->count; i++) t += list->items[i]->size; return t; }

/* Writes a container holding the given objects (drives, volumes, regions or files). */
static int write_container(const wchar *filename, const char *kind, obj *sources, int type, int compression, int encryption,
                           const wchar *comment, const wchar *password, const char *parent, const char *parentid, obj *criteria,
                           callback_fn status, callback_fn callback, uint64_t part)
{
    char *path = u8(filename), *text = u8(comment), *user = getenv("USER");
    struct stat st;
    int rc = 0;
    if (!sources->count) rc = set_error(0x1, "no source objects were given", path);
    else if (stat(path, &st) == 0 && !ask(callback, part == 7001 ? 7251 : 25251, path)) rc = set_error(0xC, "the target file exists", path);
    FILE *out = rc ? NULL : fopen(path, "wb");
    if (!rc && !out) rc = set_error(0xC, "cannot create the target file", path);
    if (!rc) {
        time_t t = time(NULL);
        char date[64], host[256] = "";
        strftime(date, sizeof date, "%Y-%m-%dT%H:%M:%S", localtime(&t));
        gethostname(host, sizeof host - 1);
        fprintf(out, "OODIEAL-STAND-IN 1\nkind=%s\ncomment=%s\nparent=%s\nparentid=%s\nid={%08X-0000-4000-8000-%012llX}\ndate=%s\nuser=%s\ncomputer=%s\n"
                     "type=%d\ncompression=%d\nencryption=%d\npassword=%llx\n",
                kind, text, parent ? parent : "", parent ? parentid : "", (unsigned)t, (unsigned long long)(fnv(t, path, strlen(path)) & 0xFFFFFFFFFFFFull), date,
                user ? user : "", host, type, compression, encryption, (unsigned long long)password_hash(password));
        for (size_t i = 0; g_ignored && i < g_ignored->count; i++) fprintf(out, "ignored=%s\n", g_ignored->strings[i]);
        for (size_t i = 0; criteria && i < criteria->count; i++) fprintf(out, "criteria=%s\n", criteria->strings[i]);
        for (size_t i = 0; i < sources->count; i++)
            fprintf(out, "object=%llu %llu %s\n", (unsigned long long)sources->items[i]->size, (unsigned long long)sources->items[i]->offset, sources->items[i]->path);
        fputs("data\n", out);
        uint64_t done = 0, total = total_of(sources), hash = 14695981039346656037ull;
        double started = now();
        report(status, 1003, 0, 0, 0, 0, path);
        for (size_t i = 0; !rc && i < sources->count; i++) {
            obj *o = sources->items[i];
            FILE *in = fopen(o->path, "rb");
            if (!in || fseeko(in, (off_t)o->offset, SEEK_SET)) rc = set_error(0x3, "cannot open the source", o->path);
            else rc = copy_range(in, out, o->size, &done, total, &hash, status, part, o->path, started);
            if (in) fclose(in);
        }
        fprintf(out, "\ncheck=%016llx\n", (unsigned long long)hash);
        if (fclose(out) && !rc) rc = set_error(0xC, "cannot write the target file", path);
        report(status, 1004, 100, done, 0, 0, path);
    }
    free(path);
    free(text);
    return rc;
}

/* Opens a container and checks the password; the caller frees the header and closes the file. */
static FILE *open_container(const wchar *filename, const wchar *password, header_t *h, int *rc)
{
    char *path = u8(filename);
    FILE *f = fopen(path, "rb");
    *rc = 0;
    memset(h, 0, sizeof *h);
    if (!f) *rc = set_error(0xB, "cannot open the image file", path);
    else if (!read_header(f, h)) *rc = set_error(0x8, "the image file is not valid", path);
    else if (strtoull(h->password, NULL, 16) != password_hash(password)) *rc = set_error(0xA, "the password is not valid", path);
    free(path);
    if (*rc && f) { fclose(f); f = NULL; }
    return f;
}

/* Reads all object bytes back and compares them with the stored check value. */
static int verify(const wchar *filename, const wchar *password, callback_fn status, uint64_t part)
{
    header_t h;
    int rc;
    FILE *f = open_container(filename, password, &h, &rc);
    if (f) {
        uint64_t done = 0, hash = 14695981039346656037ull;
        unsigned long long stored = 0;
        double started = now();
        report(status, 1003, 0, 0, 0, 0, h.kind);
        for (size_t i = 0; !rc && i < h.objects->count; i++)
            rc = copy_range(f, NULL, h.objects->items[i]->size, &done, total_of(h.objects), &hash, status, part, h.objects->items[i]->path, started);
        if (!rc && (fscanf(f, "\ncheck=%llx", &stored) != 1 || stored != hash)) rc = set_error(0x8, "the image data does not match its check value", NULL);
        report(status, 1004, 100, done, 0, 0, h.kind);
        fclose(f);
    }
    free_header(&h);
    return rc;
}

/* ---------------------------------------------------------------- image engine */

EXPORT uint16_t GetBaseImageFactoryKey(void *iface, const wchar *name)
{
    (void)iface;
    char *n = u8(name);
    uint16_t key = !strcmp(n, "used sector") ? 1 : !strcmp(n, "forensic sector") ? 2 : !strcmp(n, "direct forensic sector") ? 3 : 0;
    free(n);
    return key;
}
EXPORT uint16_t GetDeviceFactoryKey(void *iface, const wchar *name) { (void)iface; (void)name; return 0x102; }
EXPORT void SetIgnoredFile(void *iface, const wchar *file) { (void)iface; if (!g_ignored) g_ignored = new_strings(); AddStringToList(file, g_ignored); }
EXPORT void ClearIgnoredFiles(void *iface) { (void)iface; if (g_ignored) FreeStringList(g_ignored); g_ignored = NULL; }

EXPORT int CreateImage(void *iface, uint16_t baseFactory, uint16_t deviceFactory, obj *drives, obj *volumes, obj *regions,
                       uint16_t compression, uint16_t encryption, uint32_t format, const wchar *filename, const wchar *comment,
                       const wchar *password, callback_fn status, callback_fn callback)
{
    (void)iface; (void)deviceFactory; (void)format;
    clear_error();
    obj *sources = new_list();
    obj *lists[] = { drives, volumes, regions };
    for (int l = 0; l < 3; l++)
        for (size_t i = 0; lists[l] && i < lists[l]->count; i++) push(sources, lists[l]->items[i]);
    int rc = write_container(filename, "image", sources, baseFactory, compression, encryption, comment, password, NULL, NULL, NULL, status, callback, 7001);
    FreeList(sources);
    return rc;
}

static int backup(obj *criteria, obj *excludes, const wchar *filename, uint16_t compression, uint16_t encryption, const wchar *password,
                  const wchar *comment, const char *parent, const char *parentid, callback_fn status, callback_fn callback);

/* Writes a container that names its base as parent: the base's objects again (image) or its criteria (file backup). */
static int incremental(int is_backup, const wchar *baseFilename, const wchar *newFilename, uint16_t compression, uint16_t encryption,
                       const wchar *comment, const wchar *password, callback_fn status, callback_fn callback)
{
    clear_error();
    header_t h;
    int rc;
    FILE *f = open_container(baseFilename, password, &h, &rc);
    if (f) {
        fclose(f);
        char *base = u8(baseFilename), *name = strrchr(base, '/') ? strrchr(base, '/') + 1 : base;
        rc = is_backup ? backup(h.criteria, NULL, newFilename, compression, encryption, password, comment, name, h.id, status, callback)
                       : write_container(newFilename, "image", h.objects, h.type, compression, encryption, comment, password, name, h.id, NULL, status, callback, 7001);
        free(base);
    }
    free_header(&h);
    return rc;
}

EXPORT int CreateIncrementalImage(void *iface, uint16_t deviceFactory, uint16_t compression, uint16_t encryption, const wchar *baseFilename,
                                  const wchar *newFilename, const wchar *comment, const wchar *password, callback_fn status, callback_fn callback)
{
    (void)iface; (void)deviceFactory;
    return incremental(0, baseFilename, newFilename, compression, encryption, comment, password, status, callback);
}

EXPORT int ValidateImage(void *iface, uint16_t deviceFactory, const wchar *filename, const wchar *password, callback_fn status, callback_fn callback)
{
    (void)iface; (void)deviceFactory; (void)callback;
    clear_error();
    return verify(filename, password, status, 7008);
}

/* Writes each linked source (an object of the image, or a drive for a clone) over its target. */
static int restore(FILE *image, header_t *h, obj *linkages, callback_fn status, callback_fn callback, uint64_t part)
{
    int rc = 0;
    uint64_t done = 0, total = 0;
    double started = now();
    if (!linkages || !linkages->count) return set_error(0x9, "no target was linked to a source", NULL);
    for (size_t i = 1; i < linkages->count; i += 2) total += linkages->items[i]->size;
    report(status, 1003, 0, 0, 0, 0, NULL);
    for (size_t i = 0; !rc && i + 1 < linkages->count; i += 2) {
        obj *target = linkages->items[i], *source = linkages->items[i + 1];
        if (source->size > target->size) { rc = set_error(0x10, "the target is smaller than the source", target->path); break; }
        if (!ask(callback, 7262, target->path)) { rc = set_error(0xF, "the target was not released", target->path); break; }
        FILE *in = image, *out = fopen(target->path, "r+b");
        obj *stored = source->parent ? source->parent : source; /* a volume or region of an image drive */
        long start = h ? h->data : 0;
        for (size_t k = 0; h && (int)k < stored->index; k++) start += (long)h->objects->items[k]->size;
        if (!h) in = fopen(source->path, "rb");
        if (!in || !out || fseeko(in, h ? start : (off_t)source->offset, SEEK_SET) || fseeko(out, (off_t)target->offset, SEEK_SET))
            rc = set_error(0xF, "cannot open the target or the source", target->path);
        else rc = copy_range(in, out, source->size, &done, total, NULL, status, part, target->path, started);
        if (out) fclose(out);
        if (!h && in) fclose(in);
    }
    report(status, 1004, 100, done, 0, 0, NULL);
    return rc;
}

EXPORT int RestoreImage(void *iface, obj *linkages, const wchar *filename, const wchar *password, callback_fn status, callback_fn callback)
{
    (void)iface;
    clear_error();
    header_t h;
    int rc;
    FILE *f = open_container(filename, password, &h, &rc);
    if (f) { rc = restore(f, &h, linkages, status, callback, 7003); fclose(f); }
    free_header(&h);
    return rc;
}

EXPORT int CloneDevice(void *iface, uint16_t baseFactory, obj *linkages, callback_fn status, callback_fn callback)
{
    (void)iface; (void)baseFactory;
    clear_error();
    return restore(NULL, NULL, linkages, status, callback, 7001);
}

EXPORT obj *GetImageInformation(void *iface, const wchar *filename)
{
    (void)iface;
    header_t h;
    int rc;
    clear_error();
    FILE *f = open_container(filename, NULL, &h, &rc);
    if (!f && g_engine_error == 0xA) { char *p = u8(filename); f = fopen(p, "rb"); free(p); if (f) { free_header(&h); read_header(f, &h); } }
    if (!f) { free_header(&h); return NULL; }
    fclose(f);
    clear_error();
    obj *info = zalloc(sizeof *info + sizeof h);
    info->kind = INFO;
    memcpy(info + 1, &h, sizeof h);
    return info;
}

#define HEADER(info) ((header_t *)((info) + 1))
EXPORT int GetImageCreationDate(obj *i, wchar *b) { put16(b, 2048, HEADER(i)->date); return 0; }
EXPORT int GetImageCreationUser(obj *i, wchar *b) { put16(b, 2048, HEADER(i)->user); return 0; }
EXPORT int GetImageCreationComputer(obj *i, wchar *b) { put16(b, 2048, HEADER(i)->computer); return 0; }
EXPORT int GetImageComments(obj *i, wchar *b) { put16(b, 2048, HEADER(i)->comment); return 0; }
EXPORT int GetImageID(obj *i, wchar *b) { put16(b, 2048, HEADER(i)->id); return 0; }
EXPORT int IsIncrementalImage(obj *i) { return HEADER(i)->parent[0] != 0; }
EXPORT uint16_t GetImageType(obj *i) { return (uint16_t)HEADER(i)->type; }
EXPORT uint16_t GetImageEncryptionType(obj *i) { return (uint16_t)HEADER(i)->encryption; }
EXPORT uint64_t GetImageDiskCount(obj *i) { return HEADER(i)->objects->count; }
EXPORT void *GetImageDriveList(obj *i) { return HEADER(i)->objects; }
EXPORT void *GetParentImageList(obj *i) { obj *l = new_strings(); if (HEADER(i)->parent[0]) push_string(l, HEADER(i)->parent); return l; }
EXPORT void *GetParentImageIDList(obj *i) { obj *l = new_strings(); if (HEADER(i)->parentid[0]) push_string(l, HEADER(i)->parentid); return l; }
EXPORT void *GetImageExcludedEntries(obj *i) { obj *l = new_strings(); for (size_t k = 0; k < HEADER(i)->ignored->count; k++) push_string(l, HEADER(i)->ignored->strings[k]); return l; }

/* ---------------------------------------------------------------- file backup engine */

/* A file backup's information is read from its container header, as an image's is. */
EXPORT obj *GetBackupInformation(void *iface, const wchar *filename) { return GetImageInformation(iface, filename); }
EXPORT int GetBackupCreationDate(obj *i, wchar *b) { return GetImageCreationDate(i, b); }
EXPORT int IsIncrementalBackup(obj *i) { return IsIncrementalImage(i); }
EXPORT void *GetParentBackupList(obj *i) { return GetParentImageList(i); }

EXPORT uint16_t GetBackupEncryptionType(obj *i) { return GetImageEncryptionType(i); }
EXPORT int GetBackupCreationComputer(obj *i, wchar *b) { return GetImageCreationComputer(i, b); }
EXPORT int GetBackupCreationUser(obj *i, wchar *b) { return GetImageCreationUser(i, b); }
EXPORT int GetBackupComments(obj *i, wchar *b) { return GetImageComments(i, b); }
EXPORT void *GetBackupContentFileTree(void *iface, const wchar *filename, const wchar *password)
{
    (void)iface; (void)filename; (void)password;
    set_error(0xD, "reading content trees is not done by this stand-in", NULL);
    return NULL;
}

EXPORT obj *CreateBackupSet(const wchar *name) { (void)name; obj *set = new_list(); set->kind = LIST; set->volumes = new_strings(); set->regions = new_strings(); return set; }
EXPORT void AddCriteriaToBackupSet(obj *set, obj *criteria) { for (size_t i = 0; i < criteria->count; i++) push_string(set->volumes, criteria->strings[i]); }
EXPORT void SetBackupSetIncludedObjects(obj *set, obj *included) { for (size_t i = 0; i < included->count; i++) push_string(set->volumes, included->strings[i]); }
EXPORT void SetBackupSetExcludedObjects(obj *set, obj *excluded) { for (size_t i = 0; i < excluded->count; i++) push_string(set->regions, excluded->strings[i]); }
EXPORT int IsValidBackupCriteria(void *iface, const wchar *criteria) { (void)iface; return criteria && criteria[0]; }

static int excluded(obj *excludes, const char *path)
{
    for (size_t i = 0; excludes && i < excludes->count; i++)
        if (!strncmp(path, excludes->strings[i], strlen(excludes->strings[i]))) return 1;
    return 0;
}

/* Adds the file, or every file below the folder, that no exclusion covers. */
static void collect(obj *files, const char *path, obj *excludes)
{
    struct stat st;
    if (excluded(excludes, path) || stat(path, &st)) return;
    if (S_ISREG(st.st_mode)) { obj *f = zalloc(sizeof *f); f->kind = DRIVE; f->size = (uint64_t)st.st_size; snprintf(f->path, sizeof f->path, "%s", path); push(files, f); return; }
    DIR *dir = S_ISDIR(st.st_mode) ? opendir(path) : NULL;
    for (struct dirent *e; dir && (e = readdir(dir)); ) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char child[1024];
        snprintf(child, sizeof child, "%s/%s", path, e->d_name);
        collect(files, child, excludes);
    }
    if (dir) closedir(dir);
}

static int backup(obj *criteria, obj *excludes, const wchar *filename, uint16_t compression, uint16_t encryption, const wchar *password,
                  const wchar *comment, const char *parent, const char *parentid, callback_fn status, callback_fn callback)
{
    obj *files = new_list();
    for (size_t i = 0; i < criteria->count; i++) collect(files, criteria->strings[i], excludes);
    int rc = write_container(filename, "backup", files, 0, compression, encryption, comment, password, parent, parentid, criteria, status, callback, 25003);
    for (size_t i = 0; i < files->count; i++) free(files->items[i]);
    FreeList(files);
    return rc;
}

EXPORT int CreateBackup(void *iface, obj *set, const wchar *filename, uint16_t type, uint16_t compression, uint16_t encryption,
                        const wchar *password, const wchar *comment, uint16_t forceDismount, callback_fn status, callback_fn callback)
{
    (void)iface; (void)type; (void)forceDismount;
    clear_error();
    return backup(set->volumes, set->regions, filename, compression, encryption, password, comment, NULL, NULL, status, callback);
}

EXPORT int CreateIncrementalBackup(void *iface, const wchar *baseFilename, const wchar *newFilename, uint16_t compression, uint16_t encryption,
                                   const wchar *password, const wchar *comment, uint16_t forceDismount, callback_fn status, callback_fn callback)
{
    (void)iface; (void)forceDismount;
    return incremental(1, baseFilename, newFilename, compression, encryption, comment, password, status, callback);
}

EXPORT int ValidateBackup(void *iface, const wchar *filename, const wchar *password, callback_fn status, callback_fn callback)
{
    (void)iface; (void)callback;
    clear_error();
    return verify(filename, password, status, 25007);
}
