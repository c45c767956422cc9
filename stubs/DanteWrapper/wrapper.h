/*
 * Stand-in for the native DanteWrapper library that Dante.Core P/Invokes (NativeDanteApi.cs).
 * It simulates a Dante network read from the file named by DANTE_WRAPPER_NETWORK and keeps all
 * state in memory. Every managed call arrives on the one dispatcher thread; callbacks fire only
 * from dante_wrapper_dapi_utils_step, never inside another call.
 *
 * This header holds what the source files share: the device model, the event queue and the
 * constants and struct layouts shared with the C# side.
 */
#ifndef DANTE_WRAPPER_STANDIN_H
#define DANTE_WRAPPER_STANDIN_H

#include <stddef.h>
#include <stdint.h>

#if defined(_WIN32)
#define DW_API __declspec(dllexport)
#else
#define DW_API __attribute__((visibility("default")))
#endif

/* Codes shared with C#: Dante.Core.Routing.MediaType and Dante.Core.Browsing.DanteBrowseType. */
enum { DW_MEDIA_AUDIO = 1, DW_MEDIA_VIDEO = 2 };
enum { DW_BROWSE_MEDIA_DEVICE = 0x01, DW_BROWSE_CONMON_DEVICE = 0x04 };

/* Result codes (0 = success). */
enum { DW_OK = 0, DW_ERR_NO_NETWORK = 2, DW_ERR_BUSY = 16, DW_ERR_ARG = 22, DW_ERR_STATE = 38 };

/* How a device changed; the values are those of DanteDeviceInfoNative.isAdded. */
enum { DW_REMOVED = 0, DW_ADDED = 1, DW_CHANGED = 2 };

#define DW_NAME_LEN 64
#define DW_VALUE_LEN 256
#define DW_MAX_FIELDS 6
#define DW_MAX_IFACES 2

/* One "key = value" line of a device section; the value is also split on '|'. */
typedef struct dw_prop {
    char key[DW_NAME_LEN];
    char value[DW_VALUE_LEN];
    char fields[DW_MAX_FIELDS][DW_NAME_LEN];
    int num_fields;
} dw_prop;

/* "tx"/"rx" line: id | audio|video | name [| more fields kept as written]. */
typedef struct dw_channel {
    uint16_t id;
    uint32_t media;
    char name[DW_NAME_LEN];
    char extra[DW_MAX_FIELDS - 3][DW_NAME_LEN];
    int num_extra;
    /* routing: the name from the file, the Rx subscription as set, its status text */
    char default_name[DW_NAME_LEN];
    char sub_device[DW_NAME_LEN], sub_channel[DW_NAME_LEN];
    char status[DW_VALUE_LEN];
} dw_channel;

/* "interface" line: ip | link speed Mbps [| tx_util | rx_util | tx_errors | rx_errors]. */
typedef struct dw_interface {
    char ip[DW_NAME_LEN];
    uint32_t address; /* network byte order */
    uint32_t values[5];
} dw_interface;

typedef struct dw_device {
    char name[DW_NAME_LEN];
    char *text; /* the section as read, to tell an unchanged entry on reload */
    dw_prop *props;
    int num_props;
    dw_channel *tx, *rx;
    int num_tx, num_rx;
    dw_interface ifaces[DW_MAX_IFACES];
    int num_ifaces;
    struct dw_flow *flows; /* flows: the multicast Tx flows created on the device */
    int num_flows;
    struct dw_device *next;
} dw_device;

/* model.c: the network and the pending-event queue. */
extern int dw_initialized;
extern dw_device *dw_devices;
int dw_model_load(const char *path);
void dw_model_poll(void);
void dw_model_free(void);
const char *dw_device_prop(const dw_device *d, const char *key);
uint32_t dw_device_prop_u32(const dw_device *d, const char *key, uint32_t fallback);
void dw_copy(char *dst, size_t size, const char *src);

typedef void (*dw_fire_fn)(void *target, const void *payload);
void dw_post(dw_fire_fn fire, void *target, const void *payload, size_t size);
void dw_drop_events(void *target);
void dw_run_events(void);

/* Change hooks the model calls on a reload (browse.c). */
void dw_browse_device_changed(const dw_device *d, int change);
void dw_browse_free_all(void);
void dw_devices_free_all(void);

/* ---- Routing (routing.c): dr_device handles, channels, batches, device rename ---- */
/* dr_device states: DW_DR_ACTIVE is Dante.Core.Routing.DanteRoutingDevice.ActiveState. */
enum { DW_DR_RESOLVING = 1, DW_DR_ACTIVE = 2 };
/* Status flag bits: Dante.Core.Services.DeviceStatusFlags. */
enum { DW_STATUS_LOCKED = 0x1 };
enum { DW_ERR_EXISTS = 17 };
void dw_routing_device_changed(const dw_device *d, int change);
void dw_routing_free_all(void);
/* devices.c: the device a dr_device handle is open on (NULL while no device has its name), and
 * the answer to a request: on the next step, and a success notifies every open handle. */
dw_device *dw_dr_device_model(void *handle);
int dw_dr_respond(void *handle, void *response_fn, int result, intptr_t *out_request);
dw_device *dw_find_device(const char *name);

#pragma pack(push, 1)
/* Layouts of Dante.Core.Interop.Models DanteWrapperBatchSubscriptionEntryNative and
 * DanteWrapperBatchRenameEntryNative. Empty Tx names unsubscribe. */
typedef struct DanteWrapperBatchSubscriptionEntry {
    uint16_t rx_channel_id;
    uint32_t media_type;
    char tx_device[DW_NAME_LEN];
    char tx_channel[DW_NAME_LEN];
} DanteWrapperBatchSubscriptionEntry;

typedef struct DanteWrapperBatchRenameEntry {
    uint16_t channel_id;
    uint32_t media_type;
    char name[DW_NAME_LEN];
} DanteWrapperBatchRenameEntry;
#pragma pack(pop)
/* ---- end of routing ---- */

/* ---- ConMon (conmon.c): clients, monitoring, queries, Tx signal telemetry ---- */
/* Codes shared with C#: Dante.Core.Conmon.Models ConmonChannelType, ConmonClientEventFlags and
 * ConmonQueryMessageType. */
enum { DW_CONMON_CHANNEL_STATUS = 2, DW_CONMON_CHANNEL_MONITORING = 8 };
enum { DW_CONMON_EVENT_REMOTE_READY_CHANGED = 0x20 };
enum { DW_CONMON_QUERY_INTERFACE_STATUS = 0x13, DW_CONMON_QUERY_DEVICE_IDENTITY = 0x20, DW_CONMON_QUERY_IFSTATS = 0x40 };
enum { DW_CONMON_NO_CONNECTION = 0, DW_CONMON_CONNECTING = 1, DW_CONMON_CONNECTED = 2 };
enum { DW_CONMON_RX_NONE = 0, DW_CONMON_RX_RESOLVED = 2 };
enum { DW_ERR_NOT_FOUND = 3, DW_ERR_REFUSED = 111 };
/* model.c: the keys above the first section (conmon_server, local_name, local_domain), and a clock. */
extern dw_device dw_network;
uint64_t dw_now_ms(void);
void dw_conmon_step(void);
void dw_conmon_free_all(void);
void dw_conmon_device_changed(const dw_device *d, int change);
/* Reports a device's Rx connections (channels with a subscription) to the ConMon clients that
 * follow its status channel; call it when a subscription of the device changes. */
void dw_conmon_rx_changed(const dw_device *d);
/* ---- end of ConMon ---- */

/* ---- Flows (flows.c): Tx flows made through a config, implied unicast flows, capacity ---- */
#define DW_MAX_SLOTS 64
enum { DW_ERR_NO_SPACE = 28 };
/* A Tx flow: stored for a multicast flow (manual), built on demand for a unicast one; a handle
 * given out is a copy that names its transmitter and is freed by dr_tx_flow_release. */
typedef struct dw_flow {
    uint16_t id;
    uint32_t media;
    char name[DW_NAME_LEN];
    int manual;
    uint16_t num_slots;
    uint16_t slots[DW_MAX_SLOTS]; /* Tx channel id per slot, 0 = empty */
    uint32_t addresses[DW_MAX_IFACES]; /* network byte order */
    int num_addresses;
    dw_device *device;
} dw_flow;
/* ---- end of flows ---- */

#pragma pack(push, 1)
/* Layouts of Dante.Core.Interop DanteWrapperBrowseConfig and DanteDeviceInfoNative. */
typedef struct DanteWrapperBrowseConfig {
    uint32_t num_interface_indexes;
    uint32_t interface_index[2];
    uint32_t interface_bitmask;
    int32_t localhost;
    uint32_t resolve_timeout;
} DanteWrapperBrowseConfig;

typedef struct DanteDeviceInfoNative {
    char name[64];
    char default_name[64];
    char domain_name[64];
    uint32_t browse_type;
    uint32_t router_version;
    uint32_t arcp_version;
    char instance_device_id[17];
    uint16_t instance_process_id;
    int32_t is_added;
} DanteDeviceInfoNative;
#pragma pack(pop)

#endif
