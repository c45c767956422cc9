/*
 * Stand-in for the native DanteWrapper library: DNS-SD browsing (db_browse_*). A started browse
 * announces every device of the network it can see as added, then reports removals, changes and
 * additions from file reloads. A device with "iface_index = N" is seen only on interface N, so a
 * config naming interface indexes (0 = any) sees only the devices on those.
 */
#include <stdlib.h>
#include <string.h>
#include "wrapper.h"

typedef void (*dw_node_changed_fn)(void *browse, const DanteDeviceInfoNative *info);

typedef struct dw_browse {
    uint32_t types;
    int running;
    DanteWrapperBrowseConfig config;
    dw_node_changed_fn node_changed;
    void *sdp_changed; /* kept only: the simulated network has no AES67 sessions */
    struct dw_browse *next;
} dw_browse;

static dw_browse *browses;

static dw_browse *find(void *handle)
{
    for (dw_browse *b = browses; b; b = b->next)
        if (b == handle) return b;
    return NULL;
}

static int visible(const dw_browse *b, const dw_device *d)
{
    const char *iface = dw_device_prop(d, "iface_index");
    uint32_t count = b->config.num_interface_indexes < 2 ? b->config.num_interface_indexes : 2;
    if (!iface || !*iface || count == 0) return 1;
    for (uint32_t i = 0; i < count; i++)
        if (b->config.interface_index[i] == 0 || b->config.interface_index[i] == strtoul(iface, NULL, 0)) return 1;
    return 0;
}

static void fire_node_changed(void *target, const void *payload)
{
    dw_browse *b = target;
    if (b->running && b->node_changed) b->node_changed(b, payload);
}

static void announce(dw_browse *b, const dw_device *d, int change)
{
    DanteDeviceInfoNative info;
    memset(&info, 0, sizeof info);
    info.browse_type = (DW_BROWSE_MEDIA_DEVICE | DW_BROWSE_CONMON_DEVICE) & b->types;
    if (!info.browse_type || !visible(b, d)) return;
    const char *default_name = dw_device_prop(d, "default_name");
    dw_copy(info.name, sizeof info.name, d->name);
    dw_copy(info.default_name, sizeof info.default_name, default_name && *default_name ? default_name : d->name);
    dw_copy(info.domain_name, sizeof info.domain_name, dw_device_prop(d, "domain"));
    dw_copy(info.instance_device_id, sizeof info.instance_device_id, dw_device_prop(d, "instance_id"));
    info.instance_process_id = (uint16_t)dw_device_prop_u32(d, "process_id", 0);
    info.is_added = change;
    dw_post(fire_node_changed, b, &info, sizeof info);
}

void dw_browse_device_changed(const dw_device *d, int change)
{
    for (dw_browse *b = browses; b; b = b->next)
        if (b->running) announce(b, d, change);
}

void dw_browse_free_all(void)
{
    while (browses) {
        dw_browse *b = browses;
        browses = b->next;
        dw_drop_events(b);
        free(b);
    }
}

DW_API int dante_wrapper_db_browse_new(uint32_t types, void **out_browse)
{
    if (!out_browse) return DW_ERR_ARG;
    if (!dw_initialized) return DW_ERR_STATE;
    dw_browse *b = calloc(1, sizeof *b);
    b->types = types;
    b->next = browses;
    browses = b;
    *out_browse = b;
    return DW_OK;
}

DW_API void dante_wrapper_db_browse_delete(void *browse)
{
    for (dw_browse **p = &browses; *p; p = &(*p)->next)
        if (*p == browse) {
            *p = (*p)->next;
            dw_drop_events(browse);
            free(browse);
            return;
        }
}

DW_API int dante_wrapper_db_browse_start_config(void *browse, const DanteWrapperBrowseConfig *config)
{
    dw_browse *b = find(browse);
    if (!b || !config) return DW_ERR_ARG;
    if (b->running) return DW_ERR_BUSY;
    b->config = *config;
    b->running = 1;
    for (const dw_device *d = dw_devices; d; d = d->next) announce(b, d, DW_ADDED);
    return DW_OK;
}

DW_API int dante_wrapper_db_browse_stop(void *browse)
{
    dw_browse *b = find(browse);
    if (!b) return DW_ERR_ARG;
    b->running = 0;
    dw_drop_events(b);
    return DW_OK;
}

DW_API void dante_wrapper_db_browse_set_node_changed_callback(void *browse, dw_node_changed_fn fn)
{
    dw_browse *b = find(browse);
    if (b) b->node_changed = fn;
}

DW_API void dante_wrapper_db_browse_set_sdp_changed_callback(void *browse, void *fn)
{
    dw_browse *b = find(browse);
    if (b) b->sdp_changed = fn;
}
