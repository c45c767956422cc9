/*
 * Stand-in for the native DanteWrapper library: the ConMon client (conmon_client_*) and the
 * decoding of its Tx signal telemetry (conmon_telemetry_get_signal_presence).
 *
 * A client connects on the step after auto_connect, which is refused while the network file says
 * "conmon_server = off" above its first section; it then reports the remote side ready. A client
 * registered for monitoring messages on the monitoring channel and subscribed to a device (or
 * globally) receives that device's Tx peak levels every 100 ms, from its "tx = id | media | name
 * | peak" lines (a channel without a peak reads 255, no signal). Audinate queries are answered
 * from the device's identity keys and "interface" lines; a device added or changed on a reload
 * sends its interface status to the clients following its status channel, and
 * dw_conmon_rx_changed its Rx connections. Requests are answered on a later step, queries one
 * network round trip (50 ms) later.
 *
 * Telemetry body (this stand-in's own format): sequence number and channel count (u16, little
 * endian), then one peak byte per Tx channel in channel-id order.
 */
#include <stdlib.h>
#include <stdio.h>
#include <string.h>
#include "wrapper.h"

#if defined(_WIN32)
#define strcasecmp _stricmp
#else
#include <strings.h>
#endif

#define DW_CONMON_CHANNELS 16
#define DW_CONMON_MAX_SUBSCRIPTIONS 32
#define DW_CONMON_METER_MS 100
#define DW_CONMON_ROUND_TRIP_MS 50 /* a query is answered this much later, as over the network */
#define DW_CONMON_TX_SIGNAL_TYPE 0x0100 /* AudinateType of the telemetry messages */

/* Layouts of the Dante.Core.Interop.NativeDanteApi DanteWrapperConmon*Native structs. */
#pragma pack(push, 1)
typedef struct DanteWrapperConmonMessageNative {
    uint16_t channel_type, channel_direction, message_class, body_size, audinate_version, audinate_type;
    uint32_t event_flags, process_id;
    char instance_id[64];
    char device_name[256];
    uint8_t payload[1448];
} DanteWrapperConmonMessageNative;

typedef struct DanteWrapperConmonSubscriptionChangeNative {
    uint16_t channel_type, rx_status, connections_available, connections_active;
    char device_name[256];
    char instance_id[64];
} DanteWrapperConmonSubscriptionChangeNative;

typedef struct DanteWrapperConmonDeviceIdentityNative {
    char device_name[256];
    char manufacturer_id[17];
    char manufacturer_name[256];
    char model_id[17];
    char model_name[256];
    char model_version[64];
    char device_type[17];
    char device_type_string[256];
    uint32_t firmware_version, firmware_build, preferred_link_speed, software_version, software_build;
} DanteWrapperConmonDeviceIdentityNative;

typedef struct DanteWrapperConmonInterfaceStatusNative {
    char device_name[256];
    uint16_t num_interfaces;
    struct { uint32_t ip_address, link_speed, flags; } itf[DW_MAX_IFACES];
} DanteWrapperConmonInterfaceStatusNative;

typedef struct DanteWrapperConmonIfStatsNative {
    char device_name[256];
    uint16_t num_interfaces;
    uint32_t capabilities;
    struct { uint32_t link_speed, tx_util, rx_util, tx_errors, rx_errors, flags; } itf[DW_MAX_IFACES];
} DanteWrapperConmonIfStatsNative;
#pragma pack(pop)

_Static_assert(sizeof(DanteWrapperConmonMessageNative) == 1788, "message layout");
_Static_assert(sizeof(DanteWrapperConmonSubscriptionChangeNative) == 328, "subscription change layout");
_Static_assert(sizeof(DanteWrapperConmonDeviceIdentityNative) == 1159, "identity layout");
_Static_assert(sizeof(DanteWrapperConmonInterfaceStatusNative) == 282, "interface status layout");
_Static_assert(sizeof(DanteWrapperConmonIfStatsNative) == 310, "if-stats layout");

typedef void (*dw_client_fn)(void *client);
typedef void (*dw_event_fn)(void *client, uint32_t flags);
typedef void (*dw_response_fn)(void *client, intptr_t request_id, int32_t result);
typedef void (*dw_message_fn)(void *client, const DanteWrapperConmonMessageNative *message);
typedef void (*dw_changes_fn)(void *client, uint32_t count, const DanteWrapperConmonSubscriptionChangeNative *changes);
typedef void (*dw_answer_fn)(void *client, const void *answer);

typedef struct dw_query {
    uint64_t due;
    dw_response_fn fn;
    intptr_t request_id;
    uint16_t type;
    char device[DW_NAME_LEN];
    struct dw_query *next;
} dw_query;

typedef struct dw_conmon {
    int state, remote_ready;
    uint16_t sequence;
    char local_name[DW_NAME_LEN], local_domain[DW_NAME_LEN];
    dw_client_fn state_changed;
    dw_event_fn event;
    dw_changes_fn subscriptions_changed;
    dw_answer_fn identity, interface_status, ifstats;
    dw_message_fn monitor[DW_CONMON_CHANNELS];
    uint16_t monitor_direction[DW_CONMON_CHANNELS];
    uint32_t global_channels; /* bit per channel type subscribed for every device */
    struct { uint16_t channel; char device[DW_NAME_LEN]; } subs[DW_CONMON_MAX_SUBSCRIPTIONS];
    int num_subs;
    dw_query *queries; /* in order of their due time */
    struct dw_conmon *next;
} dw_conmon;

typedef struct dw_response {
    dw_response_fn fn;
    intptr_t request_id;
    int32_t result;
} dw_response;

static dw_conmon *clients;
static intptr_t last_request_id;
static uint64_t next_meter_ms;

static dw_conmon *find(void *handle)
{
    for (dw_conmon *c = clients; c; c = c->next)
        if (c == handle) return c;
    return NULL;
}

static const dw_device *find_device(const char *name)
{
    for (const dw_device *d = dw_devices; d; d = d->next)
        if (name && strcasecmp(d->name, name) == 0) return d;
    return NULL;
}

/* Whether the client receives the device's messages on that channel. */
static int follows(const dw_conmon *c, uint16_t channel, const char *device)
{
    if (c->global_channels & (1u << channel)) return 1;
    for (int i = 0; i < c->num_subs; i++)
        if (c->subs[i].channel == channel && strcasecmp(c->subs[i].device, device) == 0) return 1;
    return 0;
}

static void fire_connected(void *target, const void *payload)
{
    dw_conmon *c = target;
    (void)payload;
    c->state = DW_CONMON_CONNECTED;
    c->remote_ready = 1;
    dw_copy(c->local_name, sizeof c->local_name, dw_device_prop(&dw_network, "local_name"));
    dw_copy(c->local_domain, sizeof c->local_domain, dw_device_prop(&dw_network, "local_domain"));
    if (c->state_changed) c->state_changed(c);
    if (c->event) c->event(c, DW_CONMON_EVENT_REMOTE_READY_CHANGED);
}

static void fire_response(void *target, const void *payload)
{
    const dw_response *r = payload;
    r->fn(target, r->request_id, r->result);
}

static void fire_message(void *target, const void *payload)
{
    dw_conmon *c = target;
    const DanteWrapperConmonMessageNative *m = payload;
    if (c->monitor[m->channel_type]) c->monitor[m->channel_type](c, m);
}

static void fire_change(void *target, const void *payload)
{
    dw_conmon *c = target;
    if (c->subscriptions_changed) c->subscriptions_changed(c, 1, payload);
}

static void fire_identity(void *target, const void *payload)
{
    dw_conmon *c = target;
    if (c->identity) c->identity(c, payload);
}

static void fire_interface_status(void *target, const void *payload)
{
    dw_conmon *c = target;
    if (c->interface_status) c->interface_status(c, payload);
}

static void fire_ifstats(void *target, const void *payload)
{
    dw_conmon *c = target;
    if (c->ifstats) c->ifstats(c, payload);
}

/* Hands out a request id and answers it on a later step; no result function, no answer. */
static int respond(dw_conmon *c, dw_response_fn fn, intptr_t *out_request_id, int32_t result)
{
    dw_response r = { fn, fn ? ++last_request_id : 0, result };
    if (out_request_id) *out_request_id = r.request_id;
    if (fn) dw_post(fire_response, c, &r, sizeof r);
    return DW_OK;
}

/* "M.m.r.build" as the packed version (major << 24 | minor << 16 | release) and its build. */
static void read_version(const dw_device *d, const char *key, uint32_t *version, uint32_t *build)
{
    unsigned major = 0, minor = 0, release = 0, b = 0;
    const char *text = dw_device_prop(d, key);
    if (!text || sscanf(text, "%u.%u.%u.%u", &major, &minor, &release, &b) < 1) return;
    *version = major << 24 | (minor & 0xFFu) << 16 | (release & 0xFFFFu);
    *build = b;
}

static void post_identity(dw_conmon *c, const dw_device *d)
{
    DanteWrapperConmonDeviceIdentityNative id;
    memset(&id, 0, sizeof id);
    dw_copy(id.device_name, sizeof id.device_name, d->name);
    dw_copy(id.manufacturer_id, sizeof id.manufacturer_id, dw_device_prop(d, "manufacturer_id"));
    dw_copy(id.manufacturer_name, sizeof id.manufacturer_name, dw_device_prop(d, "manufacturer_name"));
    dw_copy(id.model_id, sizeof id.model_id, dw_device_prop(d, "model_id"));
    dw_copy(id.model_name, sizeof id.model_name, dw_device_prop(d, "model_name"));
    dw_copy(id.model_version, sizeof id.model_version, dw_device_prop(d, "model_version"));
    dw_copy(id.device_type, sizeof id.device_type, dw_device_prop(d, "device_type"));
    dw_copy(id.device_type_string, sizeof id.device_type_string, dw_device_prop(d, "device_type_string"));
    read_version(d, "firmware_version", &id.firmware_version, &id.firmware_build);
    read_version(d, "software_version", &id.software_version, &id.software_build);
    id.preferred_link_speed = dw_device_prop_u32(d, "preferred_link_speed", 0);
    dw_post(fire_identity, c, &id, sizeof id);
}

static void post_interface_status(dw_conmon *c, const dw_device *d)
{
    DanteWrapperConmonInterfaceStatusNative s;
    memset(&s, 0, sizeof s);
    dw_copy(s.device_name, sizeof s.device_name, d->name);
    s.num_interfaces = (uint16_t)d->num_ifaces;
    for (int i = 0; i < d->num_ifaces; i++) {
        s.itf[i].ip_address = d->ifaces[i].address;
        s.itf[i].link_speed = d->ifaces[i].values[0];
        s.itf[i].flags = d->ifaces[i].values[0] ? 1u : 0u; /* bit 0: link up */
    }
    dw_post(fire_interface_status, c, &s, sizeof s);
}

static void post_ifstats(dw_conmon *c, const dw_device *d)
{
    DanteWrapperConmonIfStatsNative s;
    memset(&s, 0, sizeof s);
    dw_copy(s.device_name, sizeof s.device_name, d->name);
    s.num_interfaces = (uint16_t)d->num_ifaces;
    for (int i = 0; i < d->num_ifaces; i++) {
        const uint32_t *v = d->ifaces[i].values;
        s.itf[i].link_speed = v[0];
        s.itf[i].tx_util = v[1];
        s.itf[i].rx_util = v[2];
        s.itf[i].tx_errors = v[3];
        s.itf[i].rx_errors = v[4];
        s.itf[i].flags = v[0] ? 1u : 0u;
    }
    dw_post(fire_ifstats, c, &s, sizeof s);
}

static void post_meter(dw_conmon *c, const dw_device *d)
{
    DanteWrapperConmonMessageNative m;
    memset(&m, 0, sizeof m);
    m.channel_type = DW_CONMON_CHANNEL_MONITORING;
    m.channel_direction = c->monitor_direction[DW_CONMON_CHANNEL_MONITORING];
    m.audinate_type = DW_CONMON_TX_SIGNAL_TYPE;
    m.process_id = dw_device_prop_u32(d, "process_id", 0);
    dw_copy(m.instance_id, sizeof m.instance_id, dw_device_prop(d, "instance_id"));
    dw_copy(m.device_name, sizeof m.device_name, d->name);

    uint8_t *peaks = m.payload + 4;
    uint16_t count = 0, max = sizeof m.payload - 4;
    for (int i = 0; i < d->num_tx; i++)
        if (d->tx[i].id > count && d->tx[i].id <= max) count = d->tx[i].id;
    memset(peaks, 255, count);
    for (int i = 0; i < d->num_tx; i++)
        if (d->tx[i].id >= 1 && d->tx[i].id <= count && d->tx[i].num_extra > 0)
            peaks[d->tx[i].id - 1] = (uint8_t)strtoul(d->tx[i].extra[0], NULL, 0);
    uint16_t sequence = c->sequence++;
    m.payload[0] = (uint8_t)sequence;
    m.payload[1] = (uint8_t)(sequence >> 8);
    m.payload[2] = (uint8_t)count;
    m.payload[3] = (uint8_t)(count >> 8);
    m.body_size = (uint16_t)(4 + count);
    dw_post(fire_message, c, &m, sizeof m);
}

/* Answers the queries that are due: the response says whether the device was found, and the
 * answer then comes through its callback. */
static void answer_queries(dw_conmon *c, uint64_t now)
{
    while (c->queries && c->queries->due <= now) {
        dw_query *q = c->queries;
        c->queries = q->next;
        const dw_device *d = find_device(q->device);
        if (q->fn) {
            dw_response r = { q->fn, q->request_id, d ? DW_OK : DW_ERR_NOT_FOUND };
            dw_post(fire_response, c, &r, sizeof r);
        }
        if (d && q->type == DW_CONMON_QUERY_DEVICE_IDENTITY) post_identity(c, d);
        else if (d && q->type == DW_CONMON_QUERY_INTERFACE_STATUS) post_interface_status(c, d);
        else if (d) post_ifstats(c, d);
        free(q);
    }
}

static void drop_queries(dw_conmon *c)
{
    while (c->queries) {
        dw_query *q = c->queries;
        c->queries = q->next;
        free(q);
    }
}

/* Answers due queries; every 100 ms, the Tx peak levels of each followed device with Tx channels. */
void dw_conmon_step(void)
{
    uint64_t now = dw_now_ms();
    for (dw_conmon *c = clients; c; c = c->next) answer_queries(c, now);
    if (now < next_meter_ms) return;
    next_meter_ms = now + DW_CONMON_METER_MS;
    for (dw_conmon *c = clients; c; c = c->next) {
        if (c->state != DW_CONMON_CONNECTED || !c->monitor[DW_CONMON_CHANNEL_MONITORING]) continue;
        for (const dw_device *d = dw_devices; d; d = d->next)
            if (d->num_tx > 0 && follows(c, DW_CONMON_CHANNEL_MONITORING, d->name)) post_meter(c, d);
    }
}

/* A device added or changed on a reload reports its interface status and Rx connections on the
 * status channel. */
void dw_conmon_device_changed(const dw_device *d, int change)
{
    if (change == DW_REMOVED) return;
    for (dw_conmon *c = clients; c; c = c->next)
        if (c->state == DW_CONMON_CONNECTED && follows(c, DW_CONMON_CHANNEL_STATUS, d->name)) post_interface_status(c, d);
    dw_conmon_rx_changed(d);
}

void dw_conmon_rx_changed(const dw_device *d)
{
    DanteWrapperConmonSubscriptionChangeNative change;
    memset(&change, 0, sizeof change);
    change.channel_type = DW_CONMON_CHANNEL_STATUS;
    change.connections_available = (uint16_t)d->num_rx;
    for (int i = 0; i < d->num_rx; i++)
        if (d->rx[i].sub_device[0]) change.connections_active++;
    change.rx_status = change.connections_active ? DW_CONMON_RX_RESOLVED : DW_CONMON_RX_NONE;
    dw_copy(change.device_name, sizeof change.device_name, d->name);
    dw_copy(change.instance_id, sizeof change.instance_id, dw_device_prop(d, "instance_id"));
    for (dw_conmon *c = clients; c; c = c->next)
        if (c->state == DW_CONMON_CONNECTED && follows(c, DW_CONMON_CHANNEL_STATUS, d->name))
            dw_post(fire_change, c, &change, sizeof change);
}

void dw_conmon_free_all(void)
{
    while (clients) {
        dw_conmon *c = clients;
        clients = c->next;
        dw_drop_events(c);
        drop_queries(c);
        free(c);
    }
}

DW_API int dante_wrapper_conmon_client_new(const char *name, void **out_client)
{
    (void)name;
    if (!out_client) return DW_ERR_ARG;
    if (!dw_initialized) return DW_ERR_STATE;
    dw_conmon *c = calloc(1, sizeof *c);
    c->next = clients;
    clients = c;
    *out_client = c;
    return DW_OK;
}

DW_API int dante_wrapper_conmon_client_delete(void *client)
{
    for (dw_conmon **p = &clients; *p; p = &(*p)->next)
        if (*p == client) {
            *p = (*p)->next;
            dw_drop_events(client);
            drop_queries(client);
            free(client);
            return DW_OK;
        }
    return DW_ERR_ARG;
}

DW_API int dante_wrapper_conmon_client_get_state(void *client)
{
    dw_conmon *c = find(client);
    return c ? c->state : DW_CONMON_NO_CONNECTION;
}

DW_API int dante_wrapper_conmon_client_is_remote_ready(void *client)
{
    dw_conmon *c = find(client);
    return c && c->remote_ready;
}

DW_API const char *dante_wrapper_conmon_client_get_dante_device_name(void *client)
{
    dw_conmon *c = find(client);
    return c ? c->local_name : NULL;
}

DW_API const char *dante_wrapper_conmon_client_get_dns_domain_name(void *client)
{
    dw_conmon *c = find(client);
    return c ? c->local_domain : NULL;
}

DW_API int dante_wrapper_conmon_client_auto_connect(void *client)
{
    dw_conmon *c = find(client);
    if (!c) return DW_ERR_ARG;
    if (c->state != DW_CONMON_NO_CONNECTION) return DW_ERR_BUSY;
    const char *server = dw_device_prop(&dw_network, "conmon_server");
    if (server && strcmp(server, "off") == 0) return DW_ERR_REFUSED;
    c->state = DW_CONMON_CONNECTING;
    dw_post(fire_connected, c, c, 0);
    return DW_OK;
}

DW_API int dante_wrapper_conmon_client_disconnect(void *client)
{
    dw_conmon *c = find(client);
    if (!c) return DW_ERR_ARG;
    dw_drop_events(c);
    drop_queries(c);
    c->state = DW_CONMON_NO_CONNECTION;
    c->remote_ready = 0;
    memset(c->monitor, 0, sizeof c->monitor);
    c->global_channels = 0;
    c->num_subs = 0;
    return DW_OK;
}

DW_API void dante_wrapper_conmon_client_set_connection_state_changed_callback(void *client, dw_client_fn fn)
{
    dw_conmon *c = find(client);
    if (c) c->state_changed = fn;
}

DW_API void dante_wrapper_conmon_client_set_event_callback(void *client, dw_event_fn fn)
{
    dw_conmon *c = find(client);
    if (c) c->event = fn;
}

DW_API void dante_wrapper_conmon_client_set_subscriptions_changed_callback(void *client, dw_changes_fn fn)
{
    dw_conmon *c = find(client);
    if (c) c->subscriptions_changed = fn;
}

DW_API void dante_wrapper_conmon_client_set_device_identity_callback(void *client, dw_answer_fn fn)
{
    dw_conmon *c = find(client);
    if (c) c->identity = fn;
}

DW_API void dante_wrapper_conmon_client_set_interface_status_callback(void *client, dw_answer_fn fn)
{
    dw_conmon *c = find(client);
    if (c) c->interface_status = fn;
}

DW_API void dante_wrapper_conmon_client_set_ifstats_callback(void *client, dw_answer_fn fn)
{
    dw_conmon *c = find(client);
    if (c) c->ifstats = fn;
}

/* A null monitoring function unregisters the channel, with no response. */
DW_API int dante_wrapper_conmon_client_register_monitoring_messages(void *client, dw_response_fn result_fn,
    intptr_t *out_request_id, uint16_t channel_type, uint16_t channel_direction, dw_message_fn monitor_fn)
{
    dw_conmon *c = find(client);
    if (out_request_id) *out_request_id = 0;
    if (!c || channel_type >= DW_CONMON_CHANNELS) return DW_ERR_ARG;
    if (monitor_fn && c->state != DW_CONMON_CONNECTED) return DW_ERR_STATE;
    c->monitor[channel_type] = monitor_fn;
    c->monitor_direction[channel_type] = channel_direction;
    return monitor_fn ? respond(c, result_fn, out_request_id, DW_OK) : DW_OK;
}

DW_API int dante_wrapper_conmon_client_subscribe(void *client, dw_response_fn result_fn, intptr_t *out_request_id,
    uint16_t channel_type, const char *device_name)
{
    dw_conmon *c = find(client);
    if (out_request_id) *out_request_id = 0;
    if (!c || !device_name || !*device_name || channel_type >= DW_CONMON_CHANNELS) return DW_ERR_ARG;
    if (c->state != DW_CONMON_CONNECTED) return DW_ERR_STATE;
    if (!follows(c, channel_type, device_name)) {
        if (c->num_subs == DW_CONMON_MAX_SUBSCRIPTIONS) return DW_ERR_BUSY;
        c->subs[c->num_subs].channel = channel_type;
        dw_copy(c->subs[c->num_subs++].device, DW_NAME_LEN, device_name);
    }
    return respond(c, result_fn, out_request_id, DW_OK);
}

DW_API int dante_wrapper_conmon_client_subscribe_global(void *client, dw_response_fn result_fn,
    intptr_t *out_request_id, uint16_t channel_type)
{
    dw_conmon *c = find(client);
    if (out_request_id) *out_request_id = 0;
    if (!c || channel_type >= DW_CONMON_CHANNELS) return DW_ERR_ARG;
    if (c->state != DW_CONMON_CONNECTED) return DW_ERR_STATE;
    c->global_channels |= 1u << channel_type;
    return respond(c, result_fn, out_request_id, DW_OK);
}

/* Queued for one round trip; answered by dw_conmon_step. */
DW_API int dante_wrapper_conmon_client_send_audinate_query(void *client, dw_response_fn result_fn,
    intptr_t *out_request_id, const char *device_name, uint16_t message_type)
{
    dw_conmon *c = find(client);
    if (out_request_id) *out_request_id = 0;
    if (!c || !device_name) return DW_ERR_ARG;
    if (c->state == DW_CONMON_NO_CONNECTION) return DW_ERR_STATE;
    if (message_type != DW_CONMON_QUERY_DEVICE_IDENTITY && message_type != DW_CONMON_QUERY_INTERFACE_STATUS
        && message_type != DW_CONMON_QUERY_IFSTATS) return DW_ERR_ARG;
    dw_query *q = calloc(1, sizeof *q), **tail = &c->queries;
    q->due = dw_now_ms() + DW_CONMON_ROUND_TRIP_MS;
    q->fn = result_fn;
    q->request_id = result_fn ? ++last_request_id : 0;
    q->type = message_type;
    dw_copy(q->device, sizeof q->device, device_name);
    while (*tail) tail = &(*tail)->next;
    *tail = q;
    if (out_request_id) *out_request_id = q->request_id;
    return DW_OK;
}

/* Pure and re-entrant: the managed side calls it from the thread pool. */
DW_API int dante_wrapper_conmon_telemetry_get_signal_presence(const uint8_t *body, uint16_t body_length,
    uint16_t *out_sequence, uint16_t *num_tx, uint8_t *tx, uint16_t *num_rx, uint8_t *rx)
{
    (void)rx;
    if (!body || !out_sequence || !num_tx || !num_rx || body_length < 4) return DW_ERR_ARG;
    uint16_t count = (uint16_t)(body[2] | body[3] << 8);
    if (4u + count > body_length) return DW_ERR_ARG;
    *out_sequence = (uint16_t)(body[0] | body[1] << 8);
    if (tx) memcpy(tx, body + 4, count < *num_tx ? count : *num_tx);
    *num_tx = count;
    *num_rx = 0;
    return DW_OK;
}
