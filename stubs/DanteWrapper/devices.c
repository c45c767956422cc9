/*
 * Stand-in for the native DanteWrapper library: the routing device collection (dr_devices_*),
 * created by DanteDeviceFactory when the host starts, and the routing devices opened in it.
 */
#include <ctype.h>
#include <stdlib.h>
#include <string.h>
#include "wrapper.h"

typedef struct dw_devices_set {
    uint32_t num_handles;
    uint32_t request_limit;
    int media_aware;
    struct dw_devices_set *next;
} dw_devices_set;

static dw_devices_set *sets;

static dw_devices_set *find(void *handle)
{
    for (dw_devices_set *s = sets; s; s = s->next)
        if (s == handle) return s;
    return NULL;
}

void dw_devices_free_all(void)
{
    while (sets) {
        dw_devices_set *s = sets;
        sets = s->next;
        free(s);
    }
}

DW_API int dante_wrapper_dr_devices_new_dapi(void **out_devices)
{
    if (!out_devices) return DW_ERR_ARG;
    if (!dw_initialized) return DW_ERR_STATE;
    dw_devices_set *s = calloc(1, sizeof *s);
    s->next = sets;
    sets = s;
    *out_devices = s;
    return DW_OK;
}

DW_API int dante_wrapper_dr_devices_delete(void *devices)
{
    for (dw_devices_set **p = &sets; *p; p = &(*p)->next)
        if (*p == devices) {
            *p = (*p)->next;
            free(devices);
            return DW_OK;
        }
    return DW_ERR_ARG;
}

DW_API int dante_wrapper_dr_devices_set_num_handles(void *devices, uint32_t num)
{
    dw_devices_set *s = find(devices);
    if (!s) return DW_ERR_ARG;
    s->num_handles = num;
    return DW_OK;
}

/* Returns the limit now in force. */
DW_API uint32_t dante_wrapper_dr_devices_set_request_limit(void *devices, uint32_t limit)
{
    dw_devices_set *s = find(devices);
    if (!s) return 0;
    return s->request_limit = limit;
}

DW_API void dante_wrapper_dr_devices_set_media_aware(void *devices)
{
    dw_devices_set *s = find(devices);
    if (s) s->media_aware = 1;
}

/*
 * Routing devices (dr_device_*, with rename and lock). A handle is opened by name and
 * is active while a device of that name is in the network. Requests answer through their response
 * callback on the next step; a change anywhere notifies every open handle through its changed
 * callback, since it can resolve or unresolve subscriptions on other devices.
 */
typedef void (*dw_response_fn)(void *device, intptr_t request_id, int result);
typedef void (*dw_changed_fn)(void *device, uint32_t media_type, uint32_t change_flags);

typedef struct dw_dr_device {
    char name[DW_NAME_LEN];
    dw_changed_fn changed;
    int change_pending;
    struct dw_dr_device *next;
} dw_dr_device;

typedef struct dw_response {
    dw_response_fn fn;
    intptr_t request_id;
    int result;
} dw_response;

static dw_dr_device *handles;
static intptr_t last_request_id;

static int same_name(const char *a, const char *b)
{
    while (*a && tolower((unsigned char)*a) == tolower((unsigned char)*b)) a++, b++;
    return *a == *b;
}

dw_device *dw_find_device(const char *name)
{
    for (dw_device *d = dw_devices; d; d = d->next)
        if (same_name(d->name, name)) return d;
    return NULL;
}

static dw_dr_device *find_handle(void *handle)
{
    for (dw_dr_device *h = handles; h; h = h->next)
        if (h == handle) return h;
    return NULL;
}

dw_device *dw_dr_device_model(void *handle)
{
    dw_dr_device *h = find_handle(handle);
    return h ? dw_find_device(h->name) : NULL;
}

static void fire_changed(void *target, const void *payload)
{
    dw_dr_device *h = target;
    (void)payload;
    h->change_pending = 0;
    /* Media type 0 and no flags: the whole device may have changed. */
    if (h->changed) h->changed(h, 0, 0);
}

void dw_routing_device_changed(const dw_device *d, int change)
{
    (void)d;
    (void)change;
    for (dw_dr_device *h = handles; h; h = h->next)
        if (h->changed && !h->change_pending) {
            h->change_pending = 1;
            dw_post(fire_changed, h, h, 0);
        }
}

static void fire_response(void *target, const void *payload)
{
    const dw_response *r = payload;
    if (r->fn) r->fn(target, r->request_id, r->result);
}

int dw_dr_respond(void *handle, void *response_fn, int result, intptr_t *out_request)
{
    dw_response r = { (dw_response_fn)response_fn, ++last_request_id, result };
    dw_post(fire_response, handle, &r, sizeof r);
    *out_request = r.request_id;
    if (result == DW_OK) dw_routing_device_changed(NULL, DW_CHANGED);
    return DW_OK;
}

void dw_routing_free_all(void)
{
    while (handles) {
        dw_dr_device *h = handles;
        handles = h->next;
        dw_drop_events(h);
        free(h);
    }
}

DW_API int dante_wrapper_dr_device_open_remote(void *devices, const char *name, void **out_device)
{
    if (!find(devices) || !name || !*name || !out_device) return DW_ERR_ARG;
    dw_dr_device *h = calloc(1, sizeof *h);
    dw_copy(h->name, sizeof h->name, name);
    h->next = handles;
    handles = h;
    *out_device = h;
    return DW_OK;
}

DW_API void dante_wrapper_dr_device_close(void *device)
{
    for (dw_dr_device **p = &handles; *p; p = &(*p)->next)
        if (*p == device) {
            *p = (*p)->next;
            dw_drop_events(device);
            free(device);
            return;
        }
}

DW_API int dante_wrapper_dr_device_get_state(void *device)
{
    return dw_dr_device_model(device) ? DW_DR_ACTIVE : DW_DR_RESOLVING;
}

DW_API void dante_wrapper_dr_device_set_changed_callback(void *device, dw_changed_fn fn)
{
    dw_dr_device *h = find_handle(device);
    if (h) h->changed = fn;
}

DW_API const char *dante_wrapper_dr_device_get_default_name(void *device)
{
    dw_device *d = dw_dr_device_model(device);
    return d ? dw_device_prop(d, "default_name") : NULL;
}

DW_API int dante_wrapper_dr_device_get_status_flags(void *device, uint32_t *flags)
{
    dw_device *d = dw_dr_device_model(device);
    if (!d || !flags) return DW_ERR_STATE;
    *flags = dw_device_prop_u32(d, "lock", 0) ? DW_STATUS_LOCKED : 0;
    return DW_OK;
}

/* "latency_us" of the device; 0 when the file gives none. */
DW_API uint32_t dante_wrapper_dr_device_get_rx_latency_us(void *device)
{
    dw_device *d = dw_dr_device_model(device);
    return d ? dw_device_prop_u32(d, "latency_us", 0) : 0;
}

/* One address per interface (network byte order) with the device's "port"; *count is the room
 * on entry and the number of interfaces on return. */
DW_API int dante_wrapper_dr_device_get_addresses(void *device, uint32_t *hosts, uint16_t *ports, uint32_t *count)
{
    dw_device *d = dw_dr_device_model(device);
    if (!d || !count) return DW_ERR_STATE;
    for (uint32_t i = 0; i < (uint32_t)d->num_ifaces && i < *count; i++) {
        if (hosts) hosts[i] = d->ifaces[i].address;
        if (ports) ports[i] = (uint16_t)dw_device_prop_u32(d, "port", 0);
    }
    *count = (uint32_t)d->num_ifaces;
    return DW_OK;
}

/* A device with "lock = 1" refuses a rename. */
DW_API int dante_wrapper_dr_device_can_rename(void *device, int *out_can_rename)
{
    dw_device *d = dw_dr_device_model(device);
    if (!d || !out_can_rename) return DW_ERR_STATE;
    *out_can_rename = !dw_device_prop_u32(d, "lock", 0);
    return DW_OK;
}

/* 1 to 31 letters, digits and inner hyphens. */
static int valid_device_name(const char *name)
{
    size_t len = strlen(name);
    if (len == 0 || len > 31 || name[0] == '-' || name[len - 1] == '-') return 0;
    for (const char *c = name; *c; c++)
        if (!isalnum((unsigned char)*c) && *c != '-') return 0;
    return 1;
}

/*
 * An accepted rename takes effect as on a real device: the device leaves under its old name and
 * reappears under the new one with the same instance id (browse Removed + Added), so this handle
 * is no longer active and the device is reopened by its new name.
 */
DW_API int dante_wrapper_dr_device_rename(void *device, void *response_fn, const char *name, intptr_t *out_request)
{
    dw_device *d = dw_dr_device_model(device);
    if (!d || !name || !out_request) return DW_ERR_STATE;
    dw_device *other = dw_find_device(name);
    int result = dw_device_prop_u32(d, "lock", 0) ? DW_ERR_STATE
        : !valid_device_name(name) ? DW_ERR_ARG
        : other && other != d ? DW_ERR_EXISTS : DW_OK;
    dw_dr_respond(device, response_fn, result, out_request);
    if (result == DW_OK && strcmp(d->name, name) != 0) {
        dw_browse_device_changed(d, DW_REMOVED);
        dw_copy(d->name, sizeof d->name, name);
        dw_browse_device_changed(d, DW_ADDED);
    }
    return DW_OK;
}
