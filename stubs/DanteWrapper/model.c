/*
 * Stand-in for the native DanteWrapper library: the simulated network (read from the file named
 * by DANTE_WRAPPER_NETWORK and re-read when it changes), the pending-event queue that
 * dante_wrapper_dapi_utils_step drains, and small helpers shared by the other files.
 *
 * Network file: one "[device NAME]" section per device, then "key = value" lines; values are
 * split on '|' and trimmed; '#' starts a comment. Keys: default_name, domain, instance_id,
 * process_id, iface_index, interface (repeatable, max 2), tx, rx (repeatable); others are kept
 * as properties for later use. See stubs/DanteWrapper/network.txt.
 * Routing (devices.c, routing.c) reads latency_us, port, lock and a Tx ext status as the 5th tx
 * field.
 * ConMon (conmon.c) reads the identity keys (manufacturer_id, manufacturer_name, model_id,
 * model_name, model_version, device_type, device_type_string, firmware_version, software_version
 * as M.m.r.build, preferred_link_speed), a Tx peak as the 4th tx field and, above the first
 * section, conmon_server (off: auto_connect refused), local_name and local_domain.
 * Flows (flows.c) read audio_flows and video_flows (max Tx flows | max slots | max Rx flows).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "wrapper.h"

int dw_initialized;
dw_device *dw_devices;
dw_device dw_network;
static char *network_path;
static char *network_text;
static uint64_t next_poll_ms;

typedef struct dw_event {
    dw_fire_fn fire;
    void *target;
    struct dw_event *next;
    unsigned char payload[];
} dw_event;
static dw_event *queue_head, *queue_tail;

void dw_copy(char *dst, size_t size, const char *src)
{
    snprintf(dst, size, "%s", src ? src : "");
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *end = s + strlen(s);
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) end--;
    *end = '\0';
    return s;
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t len = 0, cap = 4096;
    char *buf = malloc(cap);
    size_t n;
    while (buf && (n = fread(buf + len, 1, cap - len - 1, f)) > 0) {
        len += n;
        if (cap - len < 2) buf = realloc(buf, cap *= 2);
    }
    fclose(f);
    if (buf) buf[len] = '\0';
    return buf;
}

const char *dw_device_prop(const dw_device *d, const char *key)
{
    for (int i = 0; i < d->num_props; i++)
        if (strcmp(d->props[i].key, key) == 0) return d->props[i].value;
    return NULL;
}

uint32_t dw_device_prop_u32(const dw_device *d, const char *key, uint32_t fallback)
{
    const char *v = dw_device_prop(d, key);
    return v && *v ? (uint32_t)strtoul(v, NULL, 0) : fallback;
}

static void free_device(dw_device *d)
{
    free(d->text);
    free(d->props);
    free(d->tx);
    free(d->rx);
    free(d->flows); /* flows */
    free(d);
}

static void add_line(dw_device *d, const char *key, char *value)
{
    dw_prop p = {0};
    dw_copy(p.key, sizeof p.key, key);
    dw_copy(p.value, sizeof p.value, value);
    for (char *f = value, *bar; f && p.num_fields < DW_MAX_FIELDS; f = bar) {
        if ((bar = strchr(f, '|'))) *bar++ = '\0';
        dw_copy(p.fields[p.num_fields++], DW_NAME_LEN, trim(f));
    }

    if (strcmp(key, "tx") == 0 || strcmp(key, "rx") == 0) {
        int is_tx = key[0] == 't';
        dw_channel **list = is_tx ? &d->tx : &d->rx;
        int *count = is_tx ? &d->num_tx : &d->num_rx;
        *list = realloc(*list, (size_t)(*count + 1) * sizeof **list);
        dw_channel *c = &(*list)[(*count)++];
        memset(c, 0, sizeof *c);
        c->id = (uint16_t)atoi(p.fields[0]);
        c->media = strcmp(p.fields[1], "video") == 0 ? DW_MEDIA_VIDEO : DW_MEDIA_AUDIO;
        dw_copy(c->name, sizeof c->name, p.fields[2]);
        for (int i = 3; i < p.num_fields; i++) dw_copy(c->extra[c->num_extra++], DW_NAME_LEN, p.fields[i]);
        /* routing: "rx = id | media | name | TxDevice | TxChannel" is the initial subscription */
        dw_copy(c->default_name, sizeof c->default_name, c->name);
        if (!is_tx && c->num_extra >= 2) {
            dw_copy(c->sub_device, sizeof c->sub_device, c->extra[0]);
            dw_copy(c->sub_channel, sizeof c->sub_channel, c->extra[1]);
        }
    } else if (strcmp(key, "interface") == 0) {
        if (d->num_ifaces == DW_MAX_IFACES) return;
        dw_interface *itf = &d->ifaces[d->num_ifaces++];
        unsigned a = 0, b = 0, c = 0, e = 0;
        dw_copy(itf->ip, sizeof itf->ip, p.fields[0]);
        sscanf(itf->ip, "%u.%u.%u.%u", &a, &b, &c, &e);
        unsigned char *bytes = (unsigned char *)&itf->address;
        bytes[0] = (unsigned char)a; bytes[1] = (unsigned char)b; bytes[2] = (unsigned char)c; bytes[3] = (unsigned char)e;
        for (int i = 1; i < p.num_fields && i <= 5; i++) itf->values[i - 1] = (uint32_t)strtoul(p.fields[i], NULL, 0);
    } else {
        d->props = realloc(d->props, (size_t)(d->num_props + 1) * sizeof *d->props);
        d->props[d->num_props++] = p;
    }
}

static void append_text(dw_device *d, const char *key, const char *value)
{
    size_t old = d->text ? strlen(d->text) : 0;
    d->text = realloc(d->text, old + strlen(key) + strlen(value) + 3);
    sprintf(d->text + old, "%s=%s\n", key, value);
}

/* Parses the whole file into a new device list, in file order. */
static dw_device *parse(char *text)
{
    dw_device *head = NULL, **tail = &head, *d = NULL;
    free(dw_network.props); /* ConMon: keys outside a [device] section */
    dw_network.props = NULL;
    dw_network.num_props = 0;
    for (char *line = text, *next; line; line = next) {
        if ((next = strchr(line, '\n'))) *next++ = '\0';
        for (char *h = strchr(line, '#'); h; h = strchr(h + 1, '#'))
            if (h == line || h[-1] == ' ' || h[-1] == '\t') { *h = '\0'; break; }
        line = trim(line);
        size_t len = strlen(line);
        if (line[0] == '[' && len > 1 && line[len - 1] == ']') {
            line[len - 1] = '\0';
            char *name = trim(line + 1);
            if (strncmp(name, "device", 6) != 0) { d = NULL; continue; }
            d = calloc(1, sizeof *d);
            dw_copy(d->name, sizeof d->name, trim(name + 6));
            *tail = d;
            tail = &d->next;
            continue;
        }
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = '\0';
        char *key = trim(line), *value = trim(eq + 1);
        if (!d) { add_line(&dw_network, key, value); continue; }
        append_text(d, key, value);
        add_line(d, key, value);
    }
    return head;
}

static dw_device *take(dw_device **list, const char *name)
{
    for (dw_device **p = list; *p; p = &(*p)->next)
        if (strcmp((*p)->name, name) == 0) {
            dw_device *d = *p;
            *p = d->next;
            d->next = NULL;
            return d;
        }
    return NULL;
}

static void notify(const dw_device *d, int change)
{
    /* Later concerns (ConMon, routing) add their hooks here. */
    dw_browse_device_changed(d, change);
    dw_routing_device_changed(d, change);
    dw_conmon_device_changed(d, change);
}

/*
 * Reconciles a re-read file with the model: names no longer present are removed first, then in
 * file order new names are added and changed sections replaced; unchanged entries keep their
 * in-memory state. A rename (new section name, same instance_id) is thus Removed + Added.
 */
static void reload(char *text)
{
    char *copy = strdup(text);
    dw_device *fresh = parse(copy), *result = NULL, **tail = &result;
    free(copy);

    for (dw_device **p = &dw_devices; *p;) {
        dw_device *old = *p, *f;
        for (f = fresh; f && strcmp(f->name, old->name) != 0; f = f->next) {}
        if (f) { p = &old->next; continue; }
        *p = old->next;
        notify(old, DW_REMOVED);
        free_device(old);
    }

    while (fresh) {
        dw_device *f = fresh, *old = take(&dw_devices, f->name);
        fresh = f->next;
        f->next = NULL;
        if (old && strcmp(old->text ? old->text : "", f->text ? f->text : "") == 0) {
            free_device(f);
            f = old;
        } else {
            if (old) free_device(old);
            notify(f, old ? DW_CHANGED : DW_ADDED);
        }
        *tail = f;
        tail = &f->next;
    }
    dw_devices = result;
    free(network_text);
    network_text = text;
}

int dw_model_load(const char *path)
{
    char *text = path && *path ? read_file(path) : NULL;
    if (!text) return DW_ERR_NO_NETWORK;
    network_path = strdup(path);
    network_text = text;
    char *copy = strdup(text);
    dw_devices = parse(copy);
    free(copy);
    return DW_OK;
}

static uint64_t now_ms(void)
{
    struct timespec ts;
    timespec_get(&ts, TIME_UTC);
    return (uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u;
}

/* ConMon: the clock of the telemetry timer. */
uint64_t dw_now_ms(void)
{
    return now_ms();
}

/* Re-reads the network file at most every 100 ms and applies a changed text. */
void dw_model_poll(void)
{
    uint64_t now = now_ms();
    if (now < next_poll_ms || !network_path) return;
    next_poll_ms = now + 100;
    char *text = read_file(network_path);
    if (text && strcmp(text, network_text) != 0) reload(text);
    else free(text);
}

void dw_model_free(void)
{
    while (queue_head) {
        dw_event *e = queue_head;
        queue_head = e->next;
        free(e);
    }
    queue_tail = NULL;
    while (dw_devices) {
        dw_device *d = dw_devices;
        dw_devices = d->next;
        free_device(d);
    }
    free(network_path);
    free(network_text);
    network_path = network_text = NULL;
    next_poll_ms = 0;
    free(dw_network.props); /* ConMon */
    dw_network.props = NULL;
    dw_network.num_props = 0;
}

void dw_post(dw_fire_fn fire, void *target, const void *payload, size_t size)
{
    dw_event *e = malloc(sizeof *e + size);
    e->fire = fire;
    e->target = target;
    e->next = NULL;
    memcpy(e->payload, payload, size);
    if (queue_tail) queue_tail->next = e; else queue_head = e;
    queue_tail = e;
}

void dw_drop_events(void *target)
{
    dw_event **p = &queue_head;
    queue_tail = NULL;
    while (*p) {
        if ((*p)->target == target) {
            dw_event *e = *p;
            *p = e->next;
            free(e);
        } else {
            queue_tail = *p;
            p = &(*p)->next;
        }
    }
}

/* Fires the events queued before this call, in order; those they post wait for the next step. */
void dw_run_events(void)
{
    int n = 0;
    for (dw_event *e = queue_head; e; e = e->next) n++;
    while (n-- > 0 && queue_head) {
        dw_event *e = queue_head;
        queue_head = e->next;
        if (!queue_head) queue_tail = NULL;
        e->fire(e->target, e->payload);
        free(e);
    }
}
