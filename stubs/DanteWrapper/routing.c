/*
 * Stand-in for the native DanteWrapper library: the Tx and Rx channels of a routing device and
 * the batch requests that subscribe Rx channels and rename channels. A subscription is
 * stored as asked; its status text says whether the Tx device and channel (by current name and
 * media type) are in the network. A batch with one bad entry changes nothing and answers an error.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "wrapper.h"

static dw_channel *find_channel(dw_channel *list, int count, uint32_t media, uint16_t id)
{
    for (int i = 0; i < count; i++)
        if (list[i].media == media && list[i].id == id) return &list[i];
    return NULL;
}

static dw_channel *find_channel_by_name(dw_device *d, uint32_t media, const char *name)
{
    for (int i = 0; i < d->num_tx; i++)
        if (d->tx[i].media == media && strcmp(d->tx[i].name, name) == 0) return &d->tx[i];
    return NULL;
}

DW_API uint16_t dante_wrapper_dr_device_num_tx_channels(void *device)
{
    dw_device *d = dw_dr_device_model(device);
    return d ? (uint16_t)d->num_tx : 0;
}

DW_API uint16_t dante_wrapper_dr_device_num_rx_channels(void *device)
{
    dw_device *d = dw_dr_device_model(device);
    return d ? (uint16_t)d->num_rx : 0;
}

DW_API dw_channel *dante_wrapper_dr_device_tx_channel_at_index(void *device, uint16_t index)
{
    dw_device *d = dw_dr_device_model(device);
    return d && index < d->num_tx ? &d->tx[index] : NULL;
}

DW_API dw_channel *dante_wrapper_dr_device_rx_channel_at_index(void *device, uint16_t index)
{
    dw_device *d = dw_dr_device_model(device);
    return d && index < d->num_rx ? &d->rx[index] : NULL;
}

/* Tx and Rx channels share the model type, so each getter serves both. */
#define DW_CHANNEL_GETTERS(kind) \
    DW_API uint16_t dante_wrapper_dr_##kind##_channel_get_id(const dw_channel *c) { return c ? c->id : 0; } \
    DW_API uint32_t dante_wrapper_dr_##kind##_channel_get_media_type(const dw_channel *c) { return c ? c->media : 0; } \
    DW_API const char *dante_wrapper_dr_##kind##_channel_get_name(const dw_channel *c) { return c ? c->name : NULL; } \
    DW_API const char *dante_wrapper_dr_##kind##_channel_get_default_name(const dw_channel *c) { return c ? c->default_name : NULL; }
DW_CHANNEL_GETTERS(tx)
DW_CHANNEL_GETTERS(rx)

/* The 5th field of a "tx" line, after the peak: the channel's ext status code (0 when absent). */
DW_API uint16_t dante_wrapper_dr_tx_channel_get_ext_status(const dw_channel *c)
{
    return c && c->num_extra >= 2 ? (uint16_t)strtoul(c->extra[1], NULL, 0) : 0;
}

DW_API const char *dante_wrapper_dr_rx_channel_get_subscription_device(const dw_channel *c)
{
    return c ? c->sub_device : NULL;
}

DW_API const char *dante_wrapper_dr_rx_channel_get_subscription_channel(const dw_channel *c)
{
    return c ? c->sub_channel : NULL;
}

/* Empty without a subscription, "Connected" when it resolves, else "Unresolved: ..." with why. */
DW_API const char *dante_wrapper_dr_rx_channel_get_status_string(dw_channel *c)
{
    if (!c) return NULL;
    dw_device *tx = c->sub_device[0] ? dw_find_device(c->sub_device) : NULL;
    if (!c->sub_device[0])
        c->status[0] = '\0';
    else if (!tx)
        snprintf(c->status, sizeof c->status, "Unresolved: Tx device %s not found", c->sub_device);
    else if (!find_channel_by_name(tx, c->media, c->sub_channel))
        snprintf(c->status, sizeof c->status, "Unresolved: Tx channel %s not found on %s", c->sub_channel, tx->name);
    else
        snprintf(c->status, sizeof c->status, "Connected");
    return c->status;
}

/* A resolved subscription has one connection, and it is active. */
DW_API uint8_t dante_wrapper_dr_rx_channel_get_connections_available(dw_channel *c)
{
    return c && strcmp(dante_wrapper_dr_rx_channel_get_status_string(c), "Connected") == 0;
}

DW_API uint8_t dante_wrapper_dr_rx_channel_get_connections_active(dw_channel *c)
{
    return dante_wrapper_dr_rx_channel_get_connections_available(c);
}

DW_API int dante_wrapper_dr_device_batch_config_subscribe(void *device, void *response_fn, uint16_t count,
    const DanteWrapperBatchSubscriptionEntry *entries, intptr_t *out_request)
{
    dw_device *d = dw_dr_device_model(device);
    if (!d || !out_request || (count && !entries)) return DW_ERR_STATE;
    int result = DW_OK;
    for (uint16_t i = 0; i < count; i++)
        if (!find_channel(d->rx, d->num_rx, entries[i].media_type, entries[i].rx_channel_id) ||
            !entries[i].tx_device[0] != !entries[i].tx_channel[0]) result = DW_ERR_ARG;
    for (uint16_t i = 0; i < count && result == DW_OK; i++) {
        dw_channel *c = find_channel(d->rx, d->num_rx, entries[i].media_type, entries[i].rx_channel_id);
        dw_copy(c->sub_device, sizeof c->sub_device, entries[i].tx_device);
        dw_copy(c->sub_channel, sizeof c->sub_channel, entries[i].tx_channel);
    }
    if (result == DW_OK) dw_conmon_rx_changed(d);
    return dw_dr_respond(device, response_fn, result, out_request);
}

/* 1 to 31 printable characters, none of '=', '.', '@'. */
static int valid_channel_name(const char *name)
{
    size_t len = strlen(name);
    if (len == 0 || len > 31) return 0;
    for (const char *c = name; *c; c++)
        if ((unsigned char)*c < 0x20 || strchr("=.@", *c)) return 0;
    return 1;
}

static int rename_channels(void *device, void *response_fn, uint16_t count,
    const DanteWrapperBatchRenameEntry *entries, intptr_t *out_request, int tx)
{
    dw_device *d = dw_dr_device_model(device);
    if (!d || !out_request || (count && !entries)) return DW_ERR_STATE;
    dw_channel *list = tx ? d->tx : d->rx;
    int num = tx ? d->num_tx : d->num_rx, result = DW_OK;
    for (uint16_t i = 0; i < count; i++)
        if (!find_channel(list, num, entries[i].media_type, entries[i].channel_id) || !valid_channel_name(entries[i].name))
            result = DW_ERR_ARG;
    for (uint16_t i = 0; i < count && result == DW_OK; i++) {
        dw_channel *c = find_channel(list, num, entries[i].media_type, entries[i].channel_id);
        dw_copy(c->name, sizeof c->name, entries[i].name);
    }
    return dw_dr_respond(device, response_fn, result, out_request);
}

DW_API int dante_wrapper_dr_device_batch_config_txchannel_rename(void *device, void *response_fn, uint16_t count,
    const DanteWrapperBatchRenameEntry *entries, intptr_t *out_request)
{
    return rename_channels(device, response_fn, count, entries, out_request, 1);
}

DW_API int dante_wrapper_dr_device_batch_config_rxchannel_rename(void *device, void *response_fn, uint16_t count,
    const DanteWrapperBatchRenameEntry *entries, intptr_t *out_request)
{
    return rename_channels(device, response_fn, count, entries, out_request, 0);
}
