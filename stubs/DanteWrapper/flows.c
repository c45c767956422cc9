/*
 * Stand-in for the native DanteWrapper library: media devices and Tx/Rx flows.
 * A media device is a routing device seen for one media type; its capacity comes from the
 * network file ("audio_flows" / "video_flows" = max Tx flows | max slots | max Rx flows). A
 * multicast Tx flow is made through a config (new, add channels, name, commit or discard) and
 * kept until deleted. Unicast flows are implied: a device subscribed to Tx channels of another
 * that no multicast flow carries receives one unicast flow from it, named after the receiver.
 * A device receives its unicast flows and each multicast flow carrying a channel it subscribes to.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "wrapper.h"

enum { DW_FLOW_PORT = 4321 };

static const char *capacity_key(uint32_t media)
{
    return media == DW_MEDIA_VIDEO ? "video_flows" : "audio_flows";
}

/* which: 0 max Tx flows, 1 max slots per flow, 2 max Rx flows; what the file omits takes the default. */
static uint16_t capacity(const dw_device *d, uint32_t media, int which)
{
    static const unsigned defaults[2][3] = { { 32, 8, 32 }, { 4, 1, 4 } };
    unsigned v[3];
    memcpy(v, defaults[media - 1], sizeof v);
    const char *s = dw_device_prop(d, capacity_key(media));
    if (s) sscanf(s, "%u | %u | %u", &v[0], &v[1], &v[2]);
    if (v[1] > DW_MAX_SLOTS) v[1] = DW_MAX_SLOTS;
    return (uint16_t)v[which];
}

/* A device handles a media type it has channels of, or a capacity for. */
static int supported(const dw_device *d, uint32_t media)
{
    int found = dw_device_prop(d, capacity_key(media)) != NULL;
    for (int i = 0; i < d->num_tx; i++) found |= d->tx[i].media == media;
    for (int i = 0; i < d->num_rx; i++) found |= d->rx[i].media == media;
    return found;
}

/* A media device handle is its dr_device handle plus the media code (handles are 8-byte aligned). */
static dw_device *media_model(void *media_device, uint32_t *media)
{
    uintptr_t p = (uintptr_t)media_device;
    *media = (uint32_t)(p & 7);
    if (*media != DW_MEDIA_AUDIO && *media != DW_MEDIA_VIDEO) return NULL;
    dw_device *d = dw_dr_device_model((void *)(p - *media));
    return d && supported(d, *media) ? d : NULL;
}

/* The id of t's Tx channel that Rx channel c is subscribed to; 0 when none. */
static uint16_t received(const dw_device *t, const dw_channel *c, uint32_t media)
{
    if (c->media != media || !c->sub_device[0] || dw_find_device(c->sub_device) != t) return 0;
    for (int i = 0; i < t->num_tx; i++)
        if (t->tx[i].media == media && strcmp(t->tx[i].name, c->sub_channel) == 0) return t->tx[i].id;
    return 0;
}

static int carries(const dw_flow *flows, int count, uint16_t id)
{
    for (int i = 0; i < count && id; i++)
        for (int s = 0; s < flows[i].num_slots; s++)
            if (flows[i].slots[s] == id) return 1;
    return 0;
}

static uint16_t free_id(const dw_flow *flows, int count)
{
    for (uint16_t id = 1;; id++) {
        int used = 0;
        for (int i = 0; i < count; i++) used |= flows[i].id == id;
        if (!used) return id;
    }
}

static int multicast_id_used(const dw_device *d, uint32_t media, uint16_t id)
{
    for (int i = 0; i < d->num_flows; i++)
        if (d->flows[i].media == media && d->flows[i].id == id) return 1;
    return 0;
}

/* Every Tx flow of t for the media type, multicast ones first; the caller frees the array. */
static dw_flow *collect(dw_device *t, uint32_t media, int *count)
{
    int n = t->num_flows + 1;
    for (dw_device *r = dw_devices; r; r = r->next) n++;
    dw_flow *flows = calloc((size_t)n, sizeof *flows);
    int multicast = 0;
    for (int i = 0; i < t->num_flows; i++)
        if (t->flows[i].media == media) flows[multicast++] = t->flows[i];
    *count = multicast;
    for (dw_device *r = dw_devices; r; r = r->next) {
        dw_flow *u = &flows[*count];
        for (int i = 0; i < r->num_rx && r != t; i++) {
            uint16_t id = received(t, &r->rx[i], media);
            if (id && !carries(flows, multicast, id) && !carries(u, 1, id) && u->num_slots < DW_MAX_SLOTS)
                u->slots[u->num_slots++] = id;
        }
        if (!u->num_slots) continue;
        u->media = media;
        dw_copy(u->name, sizeof u->name, r->name);
        for (int k = 0; k < r->num_ifaces; k++) u->addresses[u->num_addresses++] = r->ifaces[k].address;
        u->id = free_id(flows, *count);
        ++*count;
    }
    for (int i = 0; i < *count; i++) flows[i].device = t;
    return flows;
}

static uint16_t num_rx_flows(const dw_device *r, uint32_t media)
{
    int total = 0;
    for (dw_device *t = dw_devices; t; t = t->next) {
        int n;
        dw_flow *flows = collect(t, media, &n);
        for (int i = 0; i < n && t != r; i++) {
            int receives = !flows[i].manual && strcmp(flows[i].name, r->name) == 0;
            for (int k = 0; k < r->num_rx && flows[i].manual && !receives; k++)
                receives = carries(&flows[i], 1, received(t, &r->rx[k], media));
            total += receives;
        }
        free(flows);
    }
    return (uint16_t)total;
}

DW_API void *dante_wrapper_dr_media_device_for_media_type(void *device, uint32_t media)
{
    dw_device *d = dw_dr_device_model(device);
    return d && (media == DW_MEDIA_AUDIO || media == DW_MEDIA_VIDEO) && supported(d, media) ? (char *)device + media : NULL;
}

#define DW_MEDIA_COUNT(fn, value) \
    DW_API uint16_t dante_wrapper_dr_media_device_##fn(void *media_device) \
    { uint32_t m; dw_device *d = media_model(media_device, &m); return d ? (value) : 0; }
DW_MEDIA_COUNT(max_tx_flows, capacity(d, m, 0))
DW_MEDIA_COUNT(max_tx_flow_slots, capacity(d, m, 1))
DW_MEDIA_COUNT(max_rx_flows, capacity(d, m, 2))
DW_MEDIA_COUNT(num_rx_flows, num_rx_flows(d, m))

DW_API uint16_t dante_wrapper_dr_media_device_num_tx_flows(void *media_device)
{
    uint32_t m;
    int n = 0;
    dw_device *d = media_model(media_device, &m);
    if (d) free(collect(d, m, &n));
    return (uint16_t)n;
}

/* A copy of the flow at the index (index >= 0) or with the id; the caller releases it. */
static int copy_flow(void *media_device, int index, uint16_t id, dw_flow **out)
{
    uint32_t m;
    int n;
    dw_device *d = media_model(media_device, &m);
    if (!d || !out) return DW_ERR_STATE;
    dw_flow *flows = collect(d, m, &n), *found = NULL;
    for (int i = 0; i < n; i++)
        if (index >= 0 ? i == index : flows[i].id == id) found = &flows[i];
    if (found) *(*out = malloc(sizeof **out)) = *found;
    free(flows);
    return found ? DW_OK : DW_ERR_NOT_FOUND;
}

DW_API int dante_wrapper_dr_media_device_tx_flow_at_index(void *media_device, uint16_t index, dw_flow **out)
{
    return copy_flow(media_device, index, 0, out);
}

DW_API int dante_wrapper_dr_media_device_tx_flow_by_id(void *media_device, uint16_t id, dw_flow **out)
{
    return copy_flow(media_device, -1, id, out);
}

DW_API int dante_wrapper_dr_tx_flow_release(dw_flow *flow)
{
    free(flow);
    return DW_OK;
}

#define DW_FLOW_GETTER(fn, type, value) \
    DW_API int dante_wrapper_dr_tx_flow_##fn(const dw_flow *f, type *out) \
    { if (!f || !out) return DW_ERR_ARG; *out = (type)(value); return DW_OK; }
DW_FLOW_GETTER(get_id, uint16_t, f->id)
DW_FLOW_GETTER(get_name, const char *, f->name)
DW_FLOW_GETTER(get_media_type, uint32_t, f->media)
DW_FLOW_GETTER(is_manual, int, f->manual)
DW_FLOW_GETTER(num_slots, uint16_t, f->num_slots)
DW_FLOW_GETTER(num_interfaces, uint16_t, f->num_addresses)

/* The Tx channel in the slot; an empty slot has none. */
DW_API int dante_wrapper_dr_tx_flow_channel_at_slot(const dw_flow *f, uint16_t slot, dw_channel **out)
{
    if (!f || !out || slot >= f->num_slots) return DW_ERR_ARG;
    for (int i = 0; i < f->device->num_tx; i++)
        if (f->slots[slot] && f->device->tx[i].media == f->media && f->device->tx[i].id == f->slots[slot]) {
            *out = &f->device->tx[i];
            return DW_OK;
        }
    return DW_ERR_NOT_FOUND;
}

DW_API int dante_wrapper_dr_tx_flow_address_at_index(const dw_flow *f, uint16_t index, uint32_t *host, uint16_t *port)
{
    if (!f || !host || !port || index >= f->num_addresses) return DW_ERR_ARG;
    *host = f->addresses[index];
    *port = DW_FLOW_PORT;
    return DW_OK;
}

/* A config is a multicast flow being built; commit and discard free it. */
DW_API int dante_wrapper_dr_media_txflow_config_new(void *media_device, uint16_t id, uint16_t num_slots, dw_flow **out)
{
    uint32_t m;
    dw_device *d = media_model(media_device, &m);
    if (!d || !out) return DW_ERR_STATE;
    if (num_slots == 0 || num_slots > capacity(d, m, 1)) return DW_ERR_ARG;
    dw_flow *cfg = *out = calloc(1, sizeof *cfg);
    cfg->id = id;
    cfg->media = m;
    cfg->manual = 1;
    cfg->num_slots = num_slots;
    return DW_OK;
}

DW_API int dante_wrapper_dr_tx_flow_config_add_channel(dw_flow *cfg, const dw_channel *tx, uint16_t slot)
{
    if (!cfg || !tx || slot >= cfg->num_slots || tx->media != cfg->media) return DW_ERR_ARG;
    cfg->slots[slot] = tx->id;
    return DW_OK;
}

DW_API int dante_wrapper_dr_tx_flow_config_set_name(dw_flow *cfg, const char *name)
{
    if (!cfg || !name) return DW_ERR_ARG;
    dw_copy(cfg->name, sizeof cfg->name, name);
    return DW_OK;
}

DW_API int dante_wrapper_dr_tx_flow_config_discard(dw_flow *cfg)
{
    free(cfg);
    return DW_OK;
}

/*
 * Answers DW_ERR_ARG for a flow without channels, DW_ERR_NO_SPACE when the media type's Tx flows
 * (unicast ones included) are at their maximum and DW_ERR_EXISTS for an id another multicast flow
 * has; id 0 takes the lowest id no multicast flow has (unicast ids make way). The flow sends to 239.255.<last byte of the primary
 * interface>.<id>.
 */
DW_API int dante_wrapper_dr_tx_flow_config_commit(void *device, dw_flow *cfg, void *response_fn, intptr_t *out_request)
{
    dw_device *d = dw_dr_device_model(device);
    if (!d || !cfg || !out_request) {
        free(cfg);
        return DW_ERR_STATE;
    }
    int n, result = DW_ERR_ARG;
    for (int s = 0; s < cfg->num_slots; s++) if (cfg->slots[s]) result = DW_OK;
    free(collect(d, cfg->media, &n));
    if (result == DW_OK && n >= capacity(d, cfg->media, 0)) result = DW_ERR_NO_SPACE;
    if (result == DW_OK && cfg->id && multicast_id_used(d, cfg->media, cfg->id)) result = DW_ERR_EXISTS;
    uint16_t id = cfg->id;
    while (!id || multicast_id_used(d, cfg->media, id)) id++;
    if (result == DW_OK) {
        d->flows = realloc(d->flows, (size_t)(d->num_flows + 1) * sizeof *d->flows);
        dw_flow *f = &d->flows[d->num_flows++];
        *f = *cfg;
        f->id = id;
        f->num_addresses = 1;
        unsigned char *a = (unsigned char *)&f->addresses[0];
        a[0] = 239, a[1] = 255, a[2] = d->num_ifaces ? ((unsigned char *)&d->ifaces[0].address)[3] : 0, a[3] = (unsigned char)id;
    }
    free(cfg);
    return dw_dr_respond(device, response_fn, result, out_request);
}

/* Deletes a multicast flow; a unicast flow lasts as long as its receiver's subscriptions. */
DW_API int dante_wrapper_dr_tx_flow_delete(void *device, const dw_flow *flow, void *response_fn, intptr_t *out_request)
{
    dw_device *d = dw_dr_device_model(device);
    if (!d || !flow || !out_request) return DW_ERR_STATE;
    int result = DW_ERR_NOT_FOUND;
    for (int i = 0; i < d->num_flows && result != DW_OK; i++)
        if (flow->manual && d->flows[i].media == flow->media && d->flows[i].id == flow->id) {
            memmove(&d->flows[i], &d->flows[i + 1], (size_t)(--d->num_flows - i) * sizeof *d->flows);
            result = DW_OK;
        }
    return dw_dr_respond(device, response_fn, result, out_request);
}
