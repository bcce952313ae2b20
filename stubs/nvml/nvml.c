/* Stand-in for NVIDIA's NVML driver library (nvml.dll), which HiveNvidia and MiningGpuInventory load
   from the current folder (System32 has no meaning here) through the Windows-API stand-in. It is a
   device stand-in over the same GPUs as the NvAPIWrapper stand-in: the JSON file named by
   BRAVATO_NVAPI_GPUS, else nvapi-gpus.json beside this library. Only the calls whose cards the NVAPI
   stand-in cannot cover: count, handles, PCI address, name, UUID, memory and the power limit. The
   limit in milliwatts is the "power" section's per-cent-mille numbers read as such (a 100 W card),
   and a new limit is written back into that file, so both views agree. Other NVML calls are absent,
   which the Client reads as not supported. Return codes: 0 success, 2 invalid argument, 3 not
   supported, 999 unknown. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char file[4096];
static char *text;

static int load(void) {
    free(text); text = NULL;
    FILE *f = fopen(file, "rb"); if (!f) return 0;
    fseek(f, 0, SEEK_END); long n = ftell(f); rewind(f);
    text = calloc(n + 1, 1); int ok = fread(text, 1, n, f) == (size_t)n; fclose(f); return ok;
}
/* Past the end of the JSON value starting at p. */
static char *skip(char *p) {
    int depth = 0;
    do {
        if (*p == '"') { for (p++; *p && *p != '"'; p++) if (*p == '\\') p++; }
        else if (*p == '{' || *p == '[') depth++;
        else if (*p == '}' || *p == ']') depth--;
        else if (!depth) { while (*p && !strchr(",}] \t\r\n", *p)) p++; return p; }
        if (*p) p++;
    } while (*p && depth > 0);
    return p;
}
static char *space(char *p) { while (*p && strchr(" \t\r\n", *p)) p++; return p; }
/* The value of key k in the object at p, or NULL. */
static char *field(char *p, const char *k) {
    if (!p || *p != '{') return NULL;
    for (p = space(p + 1); *p == '"';) {
        char *name = p + 1, *end = skip(p); size_t n = strlen(k);
        char *value = space(space(end) + 1);
        if ((size_t)(end - 1 - name) == n && !strncmp(name, k, n)) return value;
        p = space(skip(value)); if (*p == ',') p = space(p + 1);
    }
    return NULL;
}
static char *gpu(int i) {
    char *p = field(space(text), "gpus"); if (!p || *p != '[') return NULL;
    for (p = space(p + 1); *p == '{'; i--) { if (!i) return p; p = space(skip(p)); if (*p == ',') p = space(p + 1); }
    return NULL;
}
static long number(char *p, const char *k) { char *v = field(p, k); return v ? strtol(v, NULL, 10) : 0; }

int nvmlInit_v2(void) {
    const char *named = getenv("BRAVATO_NVAPI_GPUS"); Dl_info self;
    if (named) snprintf(file, sizeof file, "%s", named);
    else if (dladdr((void *)nvmlInit_v2, &self) && strlen(self.dli_fname) < 4000) { strcpy(file, self.dli_fname); char *slash = strrchr(file, '/'); strcpy(slash ? slash + 1 : file, "nvapi-gpus.json"); }
    return 0;
}
int nvmlDeviceGetCount_v2(unsigned *count) { *count = 0; if (load()) while (gpu(*count)) ++*count; return 0; }
int nvmlDeviceGetHandleByIndex_v2(unsigned i, void **device) { unsigned n; nvmlDeviceGetCount_v2(&n); if (i >= n) return 2; *device = (void *)(size_t)(i + 1); return 0; }
static char *card(void *device) { return load() ? gpu((int)(size_t)device - 1) : NULL; }
struct pci { char legacy[16]; unsigned domain, bus, device, id, subsystem; char busid[32]; };
int nvmlDeviceGetPciInfo_v3(void *device, struct pci *pci) {
    char *g = card(device); if (!g) return 2;
    memset(pci, 0, sizeof *pci); pci->bus = number(g, "bus"); pci->device = number(g, "slot"); pci->id = number(g, "id");
    snprintf(pci->busid, sizeof pci->busid, "00000000:%02X:%02X.0", pci->bus, pci->device); snprintf(pci->legacy, sizeof pci->legacy, "0000:%02X:%02X.0", pci->bus, pci->device);
    return 0;
}
int nvmlDeviceGetName(void *device, char *name, unsigned size) {
    char *g = card(device), *v = g ? field(g, "name") : NULL; if (!v || *v != '"') return 2;
    int n = (int)(skip(v) - v) - 2; if (n < 0 || (unsigned)n >= size) return 2;
    memcpy(name, v + 1, n); name[n] = 0; return 0;
}
int nvmlDeviceGetUUID(void *device, char *uuid, unsigned size) { char *g = card(device); if (!g) return 2; return snprintf(uuid, size, "GPU-stand-in-%02lx-%08lx", number(g, "bus"), number(g, "id")) < (int)size ? 0 : 2; }
struct memory { unsigned long long total, free, used; };
int nvmlDeviceGetMemoryInfo(void *device, struct memory *m) { char *g = card(device); if (!g) return 2; m->total = (unsigned long long)number(g, "memory_kb") * 1024; m->free = m->total; m->used = 0; return 0; }
static int power(void *device, const char *k, unsigned *mw) { char *g = card(device), *p = g ? field(g, "power") : NULL; if (!p) return 3; *mw = number(p, k); return 0; }
int nvmlDeviceGetPowerManagementLimit(void *device, unsigned *mw) { return power(device, "target", mw); }
int nvmlDeviceGetPowerManagementDefaultLimit(void *device, unsigned *mw) { return power(device, "default", mw); }
int nvmlDeviceGetPowerManagementLimitConstraints(void *device, unsigned *min, unsigned *max) { int rc = power(device, "min", min); return rc ? rc : power(device, "max", max); }
int nvmlDeviceSetPowerManagementLimit(void *device, unsigned mw) {
    unsigned min, max; int rc = nvmlDeviceGetPowerManagementLimitConstraints(device, &min, &max); if (rc) return rc;
    if (mw < min || mw > max) return 2;
    char *v = field(field(card(device), "power"), "target"), tmp[4200]; if (!v) return 3;
    snprintf(tmp, sizeof tmp, "%s.tmp", file); FILE *f = fopen(tmp, "wb"); if (!f) return 999;
    fwrite(text, 1, v - text, f); fprintf(f, "%u", mw); fputs(skip(v), f);
    return fclose(f) == 0 && rename(tmp, file) == 0 ? 0 : 999;
}
