/*
 * Stand-in for the native oscar library (liboscar.so), the recorder maker's device client and
 * renderer, which can't be had here. It plays one recorder described by the text file named in
 * the environment variable OSCAR_STUB_DVR (format in README.md, sample in sample-dvr.txt). It
 * contacts no server and decodes or draws no video. Asynchronous operations complete through
 * oscarRun's loop a few milliseconds after they start, as over a network.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define API __attribute__((visibility("default")))
#define DELAY_MS 10
#define CHUNK 65536

/* Result codes. */
enum { OK, E_HANDLE, E_ARG, E_HOST, E_LOGIN, E_CANCELLED, E_STATE, E_CAMERA, E_UNSUPPORTED };
enum { K_CTX = 1, K_CLOUD, K_DVR, K_OP, K_STREAM, K_PLAYER, K_SURFACE, K_PANE, K_STREAMER };
/* OscarMediaStatus, OscarStreamError */
enum { ST_STOPPED, ST_PLAYING, ST_PAUSED };
enum { SE_NONE, SE_UNKNOWN, SE_NO_AUDIO };

typedef void (*log_cb)(void *, int, const char *);
typedef void (*result_cb)(void *, int);
typedef void (*connect_cb)(void *, int, uint32_t);
typedef void (*time_cb)(void *, int, uint64_t);
typedef void (*data_cb)(void *, int, int, const void *, int);
typedef void (*status_cb)(void *, int);
typedef void (*audio_cb)(void *, uint64_t, const void *, int);

/* Layouts shared with the C# side (ApiDefs). */
typedef struct { int type; char *name, *rtspUrl; } StreamInfo;
typedef struct {
    char *id, *name, *ipAddress; int integrationId; char *manufacturer, *model; int audio; char *accessUrl;
    int ptzEnabled, afzEnabled, focusEnabled, hiddenEnabled, motionDetection; char *protocol, *status;
    int numStreams; StreamInfo *streamInfo;
} CameraInfo;
typedef struct { int type, width, height; double frameRate; } OscarStreamInfo;
typedef struct { uint64_t timestamp; int width, height; } FrameInfo;
typedef struct { int includeAudio, limitResolution, quality; } ExportOptions;
typedef struct { int left, top, right, bottom; } Rect;

/* The recorder file, split in place: every string points into text. */
typedef struct { char *camera, *name, *url; int type, width, height; double fps; } StreamLine;
typedef struct {
    char *raw, *text, *host, *user, *password, *company, *device; int64_t offset_ms;
    int ncams, nstreams; CameraInfo *cams; StreamLine *streams;
} Recorder;

typedef struct { int kind; uint32_t id; log_cb log; void *logctx; int stop; } Ctx;
typedef struct { int kind; uint32_t id; uint32_t ctx; } Cloud;
typedef struct { int kind; uint32_t id; uint32_t ctx; Recorder *rec; } Dvr;
typedef struct Op {
    int kind; uint32_t id; uint32_t ctx, dvr; double due; int result, dropped;
    int (*fire)(struct Op *);   /* returns nonzero to be fired again */
    void *cb, *user; Recorder *rec; char msg[200];
    char *camera; int type, i, n; uint64_t start; int64_t duration; ExportOptions opt;
    unsigned char *data; long size, sent;
    struct Op *next;
} Op;
typedef struct {
    int kind; uint32_t id; uint32_t dvr, player; char *camera; int type, width, height, audio; double fps;
    int error, user_render; status_cb status; void *status_ctx; audio_cb on_audio; void *audio_ctx;
} Stream;
typedef struct { int kind; uint32_t id; int state, started; double speed, t0; uint64_t base; } Player;
typedef struct { int kind; uint32_t id; void *wnd; int width, height, locked; uint32_t *pixels; } Surface;
typedef struct { int kind; uint32_t id; uint32_t surface, stream; Rect rect; int fill; } Pane;
typedef struct { int kind; uint32_t id; uint32_t dvr; int ncams; char **cams; } Streamer;

static pthread_mutex_t mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static void **objs;
static uint32_t nobjs = 1, capobjs; /* handle 0 is none */
static Op *ops;
static log_cb g_log;
static void *g_logctx;
static int g_level = 3;

#define BEGIN(T, v, h, k) pthread_mutex_lock(&mu); T *v = get(h, k); int r = v ? OK : E_HANDLE; if (v)
#define END pthread_mutex_unlock(&mu); return r;

static double now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1e3 + t.tv_nsec / 1e6; }
static uint64_t utc_ms(void) { struct timespec t; clock_gettime(CLOCK_REALTIME, &t); return t.tv_sec * 1000ull + t.tv_nsec / 1000000; }
static int same(const char *a, const char *b) { return a && b && !strcmp(a, b); }

static void *get(uint32_t h, int kind)
{
    return h && h < nobjs && objs[h] && *(int *)objs[h] == kind ? objs[h] : NULL;
}

static void *add(int kind, size_t size)
{
    if (nobjs >= capobjs) objs = realloc(objs, (capobjs = capobjs ? capobjs * 2 : 64) * sizeof *objs);
    int *o = calloc(1, size);
    o[0] = kind;
    o[1] = nobjs;
    objs[nobjs++] = o;
    return o;
}

static void drop(void *o) { objs[((uint32_t *)o)[1]] = NULL; free(o); }

static void logmsg(uint32_t ctx, const char *fmt, ...)
{
    Ctx *c = get(ctx, K_CTX);
    if (!c || !c->log || g_level < 3) return;
    char buf[512];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    c->log(c->logctx, 3, buf);
}

/* ---- the recorder file ---- */

static int split(char *line, char **f, int max)
{
    int n = 0;
    for (char *bar;; line = bar + 1) {
        if (n < max) f[n] = line;
        n++;
        if (!(bar = strchr(line, '|'))) return n;
        *bar = 0;
    }
}

static CameraInfo *alloc_cams(Recorder *r, int n)
{
    Recorder **block = calloc(1, 16 + n * sizeof(CameraInfo)); /* the header finds r again on free */
    *block = r;
    return (CameraInfo *)((char *)block + 16);
}

static void free_recorder(Recorder *r)
{
    if (!r) return;
    for (int i = 0; i < r->ncams; i++) free(r->cams[i].streamInfo);
    free((char *)r->cams - 16);
    free(r->streams);
    free(r->raw);
    free(r->text);
    free(r);
}

/* Parses the file's text, which the recorder then owns. */
static Recorder *parse(char *raw)
{
    Recorder *r = calloc(1, sizeof *r);
    long lines = 1;
    r->raw = raw;
    r->text = strdup(raw);
    for (char *p = r->text; *p; p++) lines += *p == '\n';
    r->cams = alloc_cams(r, lines);
    r->streams = calloc(lines, sizeof *r->streams);
    char *save, *f[17];
    for (char *line = strtok_r(r->text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        int n = split(line, f, 17);
        if (n == 2 && !strcmp(f[0], "host")) r->host = f[1];
        else if (n == 2 && !strcmp(f[0], "user")) r->user = f[1];
        else if (n == 2 && !strcmp(f[0], "password")) r->password = f[1];
        else if (n == 2 && !strcmp(f[0], "company")) r->company = f[1];
        else if (n == 2 && !strcmp(f[0], "device")) r->device = f[1];
        else if (n == 2 && !strcmp(f[0], "offset")) r->offset_ms = atoll(f[1]) * 1000;
        else if (n == 16 && !strcmp(f[0], "camera"))
            r->cams[r->ncams++] = (CameraInfo){ f[1], f[2], f[3], atoi(f[4]), f[5], f[6], atoi(f[7]), f[8],
                atoi(f[9]), atoi(f[10]), atoi(f[11]), atoi(f[12]), atoi(f[13]), f[14], f[15], 0, NULL };
        else if (n == 8 && !strcmp(f[0], "stream"))
            r->streams[r->nstreams++] = (StreamLine){ f[1], f[3], f[4], atoi(f[2]), atoi(f[5]), atoi(f[6]), atof(f[7]) };
    }
    for (int i = 0; i < r->ncams; i++) {
        CameraInfo *c = &r->cams[i];
        c->streamInfo = calloc(r->nstreams + 1, sizeof(StreamInfo));
        for (int j = 0; j < r->nstreams; j++)
            if (same(r->streams[j].camera, c->id))
                c->streamInfo[c->numStreams++] = (StreamInfo){ r->streams[j].type, r->streams[j].name, r->streams[j].url };
    }
    return r;
}

static Recorder *load(void)
{
    const char *path = getenv("OSCAR_STUB_DVR");
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (!file) return NULL;
    fseek(file, 0, SEEK_END);
    long len = ftell(file);
    rewind(file);
    char *raw = calloc(1, len + 1);
    len = fread(raw, 1, len, file);
    fclose(file);
    return parse(raw);
}

static CameraInfo *find_camera(Recorder *r, const char *id)
{
    for (int i = 0; r && i < r->ncams; i++)
        if (same(r->cams[i].id, id)) return &r->cams[i];
    return NULL;
}

static StreamLine *find_stream(Recorder *r, const char *camera, int type)
{
    for (int i = 0; r && i < r->nstreams; i++)
        if (same(r->streams[i].camera, camera) && r->streams[i].type == type) return &r->streams[i];
    return NULL;
}

/* ---- context and its loop ---- */

API int oscarSetLogCallback(log_cb cb, void *ctx)
{
    pthread_mutex_lock(&mu);
    g_log = cb;
    g_logctx = ctx;
    pthread_mutex_unlock(&mu);
    return OK;
}

API int oscarSetLogLevel(const char *category, int level) { g_level = level; return OK; }

API int oscarInitContext(uint32_t *out)
{
    pthread_mutex_lock(&mu);
    Ctx *c = add(K_CTX, sizeof *c);
    c->log = g_log;
    c->logctx = g_logctx;
    *out = c->id;
    pthread_mutex_unlock(&mu);
    return OK;
}

static void free_op(Op *op)
{
    free_recorder(op->rec);
    free(op->camera);
    free(op->data);
    drop(op);
}

static Op *start_op(uint32_t ctx, uint32_t dvr, int (*fire)(Op *), void *cb, void *user, uint32_t *out)
{
    Op *op = add(K_OP, sizeof *op);
    op->ctx = ctx;
    op->dvr = dvr;
    op->fire = fire;
    op->cb = cb;
    op->user = user;
    op->due = now_ms() + DELAY_MS;
    op->next = ops;
    ops = op;
    *out = op->id;
    pthread_cond_broadcast(&wake);
    return op;
}

API int oscarRun(uint32_t h)
{
    BEGIN(Ctx, c, h, K_CTX) {
        while ((c = get(h, K_CTX)) && !c->stop) {
            Op **next = NULL;
            for (Op **p = &ops; *p; p = &(*p)->next)
                if ((*p)->ctx == h && (!next || (*p)->due < (*next)->due)) next = p;
            double now = now_ms(), until = next ? (*next)->due : now + 100;
            if (until > now) {
                struct timespec t;
                clock_gettime(CLOCK_REALTIME, &t);
                long ns = t.tv_nsec + (long)((until - now) * 1e6);
                t.tv_sec += ns / 1000000000;
                t.tv_nsec = ns % 1000000000;
                pthread_cond_timedwait(&wake, &mu, &t);
                continue;
            }
            Op *op = *next;
            *next = op->next;
            int again = 0;
            if (!op->dropped) {
                pthread_mutex_unlock(&mu);
                again = op->fire(op);
                pthread_mutex_lock(&mu);
            }
            if (again && !op->dropped && get(h, K_CTX)) {
                op->due = now_ms() + DELAY_MS;
                op->next = ops;
                ops = op;
            } else free_op(op);
        }
    }
    END
}

API int oscarStop(uint32_t h)
{
    BEGIN(Ctx, c, h, K_CTX) {
        c->stop = 1;
        pthread_cond_broadcast(&wake);
    }
    END
}

API int oscarDestroyContext(uint32_t h)
{
    BEGIN(Ctx, c, h, K_CTX) {
        for (Op **p = &ops; *p;) {
            Op *op = *p;
            if (op->ctx == h) { *p = op->next; free_op(op); } else p = &op->next;
        }
        drop(c);
        pthread_cond_broadcast(&wake);
    }
    END
}

/* Completes a pending operation with a cancelled code. */
API int oscarCancelOp(uint32_t h)
{
    BEGIN(Op, op, h, K_OP) {
        op->result = E_CANCELLED;
        op->due = now_ms();
        pthread_cond_broadcast(&wake);
    }
    END
}

/* ---- connections ---- */

static int fire_connect(Op *op)
{
    uint32_t dvr = 0;
    pthread_mutex_lock(&mu);
    if (op->result == OK) {
        Dvr *d = add(K_DVR, sizeof *d);
        d->ctx = op->ctx;
        d->rec = op->rec;
        op->rec = NULL;
        dvr = d->id;
    }
    logmsg(op->ctx, "connect: result %d, recorder %u", op->result, dvr);
    pthread_mutex_unlock(&mu);
    ((connect_cb)op->cb)(op->user, op->result, dvr);
    return 0;
}

static int start_connect(uint32_t ctx, int result, Recorder *rec, void *cb, void *user, uint32_t *out)
{
    Op *op = start_op(ctx, 0, fire_connect, cb, user, out);
    op->result = result;
    if (result == OK) op->rec = rec; else free_recorder(rec);
    return OK;
}

API int oscarStartConnectDvr(uint32_t h, const char *host, const char *user, const char *password,
                             int httpPort, int httpsPort, connect_cb cb, void *userctx, uint32_t *out)
{
    BEGIN(Ctx, c, h, K_CTX) {
        Recorder *rec = load();
        int result = !rec || !same(host, rec->host) ? E_HOST
                   : !same(user, rec->user) || !same(password, rec->password) ? E_LOGIN : OK;
        r = start_connect(h, result, rec, cb, userctx, out);
    }
    END
}

/* The cloud URL and STUN server are taken as given: no server is contacted. */
API int oscarCreateCloudSession(uint32_t h, const char *cloudUrl, const char *stunServer, const char *companyId,
                                const char *user, const char *password, uint32_t *out)
{
    BEGIN(Ctx, c, h, K_CTX) {
        Recorder *rec = load();
        r = !rec ? E_HOST : !same(user, rec->user) || !same(password, rec->password) ? E_LOGIN : OK;
        if (r == OK) {
            Cloud *s = add(K_CLOUD, sizeof *s);
            s->ctx = h;
            *out = s->id;
        }
        free_recorder(rec);
    }
    END
}

API int oscarDestroyCloudSession(uint32_t h)
{
    BEGIN(Cloud, s, h, K_CLOUD) drop(s);
    END
}

API int oscarStartConnectCloudDvr(uint32_t h, const char *companyId, const char *deviceId, connect_cb cb,
                                  void *userctx, uint32_t *out)
{
    BEGIN(Cloud, s, h, K_CLOUD) {
        Recorder *rec = load();
        int result = rec && same(companyId, rec->company) && same(deviceId, rec->device) ? OK : E_HOST;
        r = start_connect(s->ctx, result, rec, cb, userctx, out);
    }
    END
}

API int oscarDestroyDvrConnection(uint32_t h)
{
    BEGIN(Dvr, d, h, K_DVR) {
        free_recorder(d->rec);
        drop(d);
    }
    END
}

/* ---- cameras ---- */

API int oscarGetCameraInfo(uint32_t h, CameraInfo **out, int *count)
{
    BEGIN(Dvr, d, h, K_DVR) {
        Recorder *copy = parse(strdup(d->rec->raw)); /* the file as last read */
        *out = copy->cams;
        *count = copy->ncams;
    }
    END
}

API int oscarFreeCameraInfo(CameraInfo *cams)
{
    pthread_mutex_lock(&mu);
    free_recorder(*(Recorder **)((char *)cams - 16));
    pthread_mutex_unlock(&mu);
    return OK;
}

static int fire_result(Op *op)
{
    pthread_mutex_lock(&mu);
    Dvr *d = get(op->dvr, K_DVR);
    if (op->rec && op->result == OK && d) { /* a refresh: the file read at its start */
        free_recorder(d->rec);
        d->rec = op->rec;
        op->rec = NULL;
    }
    logmsg(op->ctx, "%s: result %d", op->msg, op->result);
    pthread_mutex_unlock(&mu);
    ((result_cb)op->cb)(op->user, op->result);
    return 0;
}

API int oscarRefreshDvrInfo(uint32_t h, result_cb cb, void *user, uint32_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) {
        Op *op = start_op(d->ctx, h, fire_result, cb, user, out);
        op->rec = load();
        op->result = op->rec ? OK : E_HOST;
        strcpy(op->msg, "refresh");
    }
    END
}

/* ---- PTZ ---- */

static Op *start_ptz(Dvr *d, const char *camera, result_cb cb, void *user, uint32_t *out, int *r)
{
    CameraInfo *c = find_camera(d->rec, camera);
    *r = !c ? E_CAMERA : !c->ptzEnabled ? E_UNSUPPORTED : OK;
    return *r ? NULL : start_op(d->ctx, d->id, fire_result, cb, user, out);
}

API int oscarPanTilt(uint32_t h, const char *camera, double pan, double tilt, result_cb cb, void *user, uint32_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) {
        Op *op = start_ptz(d, camera, cb, user, out, &r);
        if (op) snprintf(op->msg, sizeof op->msg, "camera %s pan %g tilt %g", camera, pan, tilt);
    }
    END
}

API int oscarZoom(uint32_t h, const char *camera, double zoom, result_cb cb, void *user, uint32_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) {
        Op *op = start_ptz(d, camera, cb, user, out, &r);
        if (op) snprintf(op->msg, sizeof op->msg, "camera %s zoom %g", camera, zoom);
    }
    END
}

/* ---- the recorder's clock ---- */

static int fire_time(Op *op)
{
    pthread_mutex_lock(&mu);
    Dvr *d = get(op->dvr, K_DVR);
    int result = op->result ? op->result : d ? OK : E_HANDLE;
    uint64_t t = d ? utc_ms() + d->rec->offset_ms : 0;
    pthread_mutex_unlock(&mu);
    ((time_cb)op->cb)(op->user, result, t);
    return 0;
}

API int oscarGetSystemTime(uint32_t h, time_cb cb, void *user, uint32_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) start_op(d->ctx, h, fire_time, cb, user, out);
    END
}

API int oscarConvertToDvrTime(uint32_t h, uint64_t utc, uint64_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) *out = utc + d->rec->offset_ms;
    END
}

API int oscarConvertToUtcTime(uint32_t h, uint64_t dvrTime, uint64_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) *out = dvrTime - d->rec->offset_ms;
    END
}

/* ---- clip and image export ---- */

/* One chunk per second of clip: the header with the first record, then one record each. */
static int fire_export(Op *op)
{
    char buf[400];
    int len = 0;
    if (op->i == 0)
        len = snprintf(buf, sizeof buf, "OSCARCLIP camera=%s type=%d start=%llu duration=%lld includeAudio=%d limitResolution=%d quality=%d\n",
                       op->camera, op->type, (unsigned long long)op->start, (long long)op->duration,
                       op->opt.includeAudio, op->opt.limitResolution, op->opt.quality);
    len += snprintf(buf + len, sizeof buf - len, "record %llu\n", (unsigned long long)(op->start + op->i * 1000ull));
    op->i++;
    ((data_cb)op->cb)(op->user, OK, op->i == op->n, buf, len);
    return op->i < op->n;
}

static int fire_image(Op *op)
{
    long chunk = op->size - op->sent < CHUNK ? op->size - op->sent : CHUNK;
    op->sent += chunk;
    ((data_cb)op->cb)(op->user, OK, op->sent == op->size, op->data + op->sent - chunk, (int)chunk);
    return op->sent < op->size;
}

API int oscarStartExport(uint32_t h, const char *camera, int type, uint64_t start, int64_t duration,
                         const ExportOptions *options, data_cb cb, void *user, uint32_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) {
        r = !find_stream(d->rec, camera, type) ? E_CAMERA : duration <= 0 || !options ? E_ARG : OK;
        if (r == OK) {
            Op *op = start_op(d->ctx, h, fire_export, cb, user, out);
            op->camera = strdup(camera);
            op->type = type;
            op->start = start;
            op->duration = duration;
            op->opt = *options;
            op->n = (int)((duration + 999) / 1000);
            logmsg(d->ctx, "export of camera %s: %d chunks", camera, op->n);
        }
    }
    END
}

/* No more callbacks come for the export. */
API int oscarCancelExport(uint32_t h)
{
    BEGIN(Op, op, h, K_OP) {
        if (op->fire == fire_export) op->dropped = 1; else r = E_HANDLE;
    }
    END
}

/* A PPM (P6) image of the size asked for, in one plain colour. */
API int oscarExportImage(uint32_t h, const char *camera, int type, uint64_t start, int width, int height,
                         data_cb cb, void *user, uint32_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) {
        r = !find_stream(d->rec, camera, type) ? E_CAMERA : width <= 0 || height <= 0 ? E_ARG : OK;
        if (r == OK) {
            Op *op = start_op(d->ctx, h, fire_image, cb, user, out);
            char header[40];
            int len = snprintf(header, sizeof header, "P6\n%d %d\n255\n", width, height);
            op->size = len + 3L * width * height;
            op->data = malloc(op->size);
            memcpy(op->data, header, len);
            for (long i = len; i < op->size; i += 3) memcpy(op->data + i, "\x30\x80\xc0", 3);
            logmsg(d->ctx, "image of camera %s: %dx%d", camera, width, height);
        }
    }
    END
}

/* ---- video streams ---- */

static void notify(Stream *s, int status)
{
    if (s->status) s->status(s->status_ctx, status);
}

static void notify_player(uint32_t player, int status)
{
    for (uint32_t i = 1; i < nobjs; i++) {
        Stream *s = get(i, K_STREAM);
        if (s && s->player == player) notify(s, status);
    }
}

API int oscarCreateStream(uint32_t h, const char *camera, int type, uint32_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) {
        StreamLine *line = find_stream(d->rec, camera, type);
        if (!line) r = E_CAMERA;
        else {
            Stream *s = add(K_STREAM, sizeof *s);
            *s = (Stream){ K_STREAM, s->id, h, 0, strdup(camera), type, line->width, line->height,
                           find_camera(d->rec, camera)->audio, line->fps };
            *out = s->id;
        }
    }
    END
}

API int oscarDestroyStream(uint32_t h)
{
    BEGIN(Stream, s, h, K_STREAM) {
        for (uint32_t i = 1; i < nobjs; i++) {
            Pane *p = get(i, K_PANE);
            if (p && p->stream == h) p->stream = 0;
        }
        free(s->camera);
        drop(s);
    }
    END
}

API int oscarSetVideoStatusCallback(uint32_t h, status_cb cb, void *ctx)
{
    BEGIN(Stream, s, h, K_STREAM) {
        s->status = cb;
        s->status_ctx = ctx;
    }
    END
}

API int oscarGetStreamInfo(uint32_t h, OscarStreamInfo *out)
{
    BEGIN(Stream, s, h, K_STREAM) *out = (OscarStreamInfo){ s->type, s->width, s->height, s->fps };
    END
}

static uint64_t position(Player *p)
{
    return p->state == ST_PLAYING ? (uint64_t)((int64_t)p->base + (int64_t)((now_ms() - p->t0) * p->speed)) : p->base;
}

API int oscarGetCurrentFrameInfo(uint32_t h, FrameInfo *out)
{
    BEGIN(Stream, s, h, K_STREAM) {
        Player *p = get(s->player, K_PLAYER);
        if (p && p->started) *out = (FrameInfo){ position(p), s->width, s->height };
        else s->error = SE_UNKNOWN, r = E_STATE;
    }
    END
}

API int oscarGetStreamError(uint32_t h, int *out)
{
    BEGIN(Stream, s, h, K_STREAM) *out = s->error;
    END
}

API int oscarEnableAudio(uint32_t h, int enable)
{
    BEGIN(Stream, s, h, K_STREAM) {
        if (enable && !s->audio) s->error = SE_NO_AUDIO, r = E_UNSUPPORTED;
    }
    END
}

API int oscarEnableUserAudio(uint32_t h, audio_cb cb, void *ctx)
{
    BEGIN(Stream, s, h, K_STREAM) {
        s->on_audio = cb;
        s->audio_ctx = ctx;
    }
    END
}

API int oscarEnableUserRendering(uint32_t h)
{
    BEGIN(Stream, s, h, K_STREAM) s->user_render = 1;
    END
}

API int oscarDisableUserRendering(uint32_t h)
{
    BEGIN(Stream, s, h, K_STREAM) s->user_render = 0;
    END
}

/* ---- players ---- */

API int oscarCreatePlayer(uint32_t h, uint32_t *out)
{
    BEGIN(Ctx, c, h, K_CTX) {
        Player *p = add(K_PLAYER, sizeof *p);
        p->speed = 1;
        *out = p->id;
    }
    END
}

API int oscarDestroyPlayer(uint32_t h)
{
    BEGIN(Player, p, h, K_PLAYER) {
        for (uint32_t i = 1; i < nobjs; i++) {
            Stream *s = get(i, K_STREAM);
            if (s && s->player == h) {
                s->player = 0;
                notify(s, ST_STOPPED);
            }
        }
        drop(p);
    }
    END
}

API int oscarAddStream(uint32_t h, uint32_t stream)
{
    BEGIN(Player, p, h, K_PLAYER) {
        Stream *s = get(stream, K_STREAM);
        if (!s) r = E_HANDLE;
        else if (s->player) r = E_STATE;
        else s->player = h;
    }
    END
}

API int oscarRemoveStream(uint32_t h, uint32_t stream)
{
    BEGIN(Player, p, h, K_PLAYER) {
        Stream *s = get(stream, K_STREAM);
        if (!s || s->player != h) r = E_STATE;
        else {
            s->player = 0;
            notify(s, ST_STOPPED);
        }
    }
    END
}

static void play(Player *p, uint64_t at)
{
    p->base = at;
    p->t0 = now_ms();
    p->state = ST_PLAYING;
    p->started = 1;
    notify_player(p->id, ST_PLAYING);
}

API int oscarStartLive(uint32_t h)
{
    BEGIN(Player, p, h, K_PLAYER) {
        int streams = 0;
        for (uint32_t i = 1; i < nobjs; i++) {
            Stream *s = get(i, K_STREAM);
            streams += s && s->player == h;
        }
        if (streams) play(p, utc_ms()); else r = E_STATE;
    }
    END
}

API int oscarStartRecorded(uint32_t h, uint64_t start)
{
    BEGIN(Player, p, h, K_PLAYER) play(p, start);
    END
}

API int oscarGetPlaybackTime(uint32_t h, uint64_t *out)
{
    BEGIN(Player, p, h, K_PLAYER) *out = position(p);
    END
}

API int oscarSetSpeed(uint32_t h, double speed)
{
    BEGIN(Player, p, h, K_PLAYER) {
        if (speed < -32 || speed > 32) r = E_ARG;
        else {
            p->base = position(p);
            p->t0 = now_ms();
            p->speed = speed;
        }
    }
    END
}

API int oscarGetSpeed(uint32_t h, double *out)
{
    BEGIN(Player, p, h, K_PLAYER) *out = p->speed;
    END
}

API int oscarPause(uint32_t h)
{
    BEGIN(Player, p, h, K_PLAYER) {
        if (p->state != ST_PLAYING) r = E_STATE;
        else {
            p->base = position(p);
            p->state = ST_PAUSED;
            notify_player(h, ST_PAUSED);
        }
    }
    END
}

API int oscarResume(uint32_t h)
{
    BEGIN(Player, p, h, K_PLAYER) {
        if (p->state != ST_PAUSED) r = E_STATE; else play(p, p->base);
    }
    END
}

/* ---- render surfaces and panes ---- */

static Surface *new_surface(void *wnd, int width, int height)
{
    Surface *s = add(K_SURFACE, sizeof *s);
    s->wnd = wnd;
    s->width = width;
    s->height = height;
    if (!wnd) s->pixels = calloc((size_t)width * height, 4);
    return s;
}

API int oscarCreateRenderSurface(uint32_t h, void *wnd, int width, int height, uint32_t *out)
{
    BEGIN(Ctx, c, h, K_CTX) {
        if (!wnd) r = E_ARG; else *out = new_surface(wnd, width, height)->id;
    }
    END
}

API int oscarCreateIndirectRenderSurface(uint32_t h, int width, int height, uint32_t *out)
{
    BEGIN(Ctx, c, h, K_CTX) {
        if (width <= 0 || height <= 0) r = E_ARG; else *out = new_surface(NULL, width, height)->id;
    }
    END
}

API int oscarDestroyRenderSurface(uint32_t h)
{
    BEGIN(Surface, s, h, K_SURFACE) {
        free(s->pixels);
        drop(s);
    }
    END
}

API int oscarGetRenderTarget(uint32_t h, void **out)
{
    BEGIN(Surface, s, h, K_SURFACE) *out = s->wnd ? s->wnd : s->pixels;
    END
}

API int oscarResizeRenderSurface(uint32_t h, int width, int height)
{
    BEGIN(Surface, s, h, K_SURFACE) {
        if (width <= 0 || height <= 0) r = E_ARG;
        else {
            s->width = width;
            s->height = height;
            if (!s->wnd) {
                free(s->pixels);
                s->pixels = calloc((size_t)width * height, 4);
            }
        }
    }
    END
}

API int oscarLockRenderSurface(uint32_t h)
{
    BEGIN(Surface, s, h, K_SURFACE) {
        if (s->locked) r = E_STATE; else s->locked = 1;
    }
    END
}

API int oscarUnlockRenderSurface(uint32_t h)
{
    BEGIN(Surface, s, h, K_SURFACE) {
        if (!s->locked) r = E_STATE; else s->locked = 0;
    }
    END
}

/* Clears an indirect surface, then fills each pane showing a stream (not user-rendered). */
API int oscarDrawRenderSurface(uint32_t h)
{
    BEGIN(Surface, s, h, K_SURFACE) {
        if (s->pixels) memset(s->pixels, 0, (size_t)s->width * s->height * 4);
        for (uint32_t i = 1; s->pixels && i < nobjs; i++) {
            Pane *p = get(i, K_PANE);
            Stream *v = p && p->surface == h ? get(p->stream, K_STREAM) : NULL;
            if (!v || v->user_render) continue;
            for (int y = p->rect.top < 0 ? 0 : p->rect.top; y < p->rect.bottom && y < s->height; y++)
                for (int x = p->rect.left < 0 ? 0 : p->rect.left; x < p->rect.right && x < s->width; x++)
                    s->pixels[(size_t)y * s->width + x] = 0xff3080c0;
        }
    }
    END
}

API int oscarCreateRenderPane(uint32_t h, const Rect *rect, uint32_t *out)
{
    BEGIN(Surface, s, h, K_SURFACE) {
        Pane *p = add(K_PANE, sizeof *p);
        p->surface = h;
        p->rect = *rect;
        *out = p->id;
    }
    END
}

API int oscarDestroyRenderPane(uint32_t h)
{
    BEGIN(Pane, p, h, K_PANE) drop(p);
    END
}

API int oscarMoveRenderPane(uint32_t h, const Rect *rect)
{
    BEGIN(Pane, p, h, K_PANE) {
        if (rect->right < rect->left || rect->bottom < rect->top) r = E_ARG; else p->rect = *rect;
    }
    END
}

API int oscarAttachStreamToPane(uint32_t h, uint32_t stream)
{
    BEGIN(Pane, p, h, K_PANE) {
        if (!get(stream, K_STREAM)) r = E_HANDLE; else p->stream = stream;
    }
    END
}

API int oscarDetachPane(uint32_t h)
{
    BEGIN(Pane, p, h, K_PANE) p->stream = 0;
    END
}

API int oscarGetPaneStream(uint32_t h, uint32_t *out)
{
    BEGIN(Pane, p, h, K_PANE) *out = p->stream;
    END
}

API int oscarGetPaneFillMode(uint32_t h, int *out)
{
    BEGIN(Pane, p, h, K_PANE) *out = p->fill;
    END
}

API int oscarSetPaneFillMode(uint32_t h, int mode)
{
    BEGIN(Pane, p, h, K_PANE) {
        if (mode < 0 || mode > 1) r = E_ARG; else p->fill = mode;  /* Original, Stretch */
    }
    END
}

/* ---- audio to cameras: the stand-in's cameras echo what they are sent ---- */

API int oscarCreateAudioStreamer(uint32_t h, const char **cameras, uint32_t count, int codec, uint32_t rate,
                                 result_cb onError, void *ctx, uint32_t *out)
{
    BEGIN(Dvr, d, h, K_DVR) {
        r = count == 0 || codec != 0 || rate == 0 ? E_ARG : OK;  /* codec 0: PCM_S16LE */
        for (uint32_t i = 0; r == OK && i < count; i++) {
            CameraInfo *c = find_camera(d->rec, cameras[i]);
            r = !c ? E_CAMERA : !c->audio ? E_UNSUPPORTED : OK;
        }
        if (r == OK) {
            Streamer *st = add(K_STREAMER, sizeof *st);
            st->dvr = h;
            st->ncams = count;
            st->cams = calloc(count, sizeof *st->cams);
            for (uint32_t i = 0; i < count; i++) st->cams[i] = strdup(cameras[i]);
            *out = st->id;
        }
    }
    END
}

API int oscarSendAudioSample(uint32_t h, uint64_t timestamp, const void *data, uint32_t size)
{
    BEGIN(Streamer, st, h, K_STREAMER) {
        Dvr *d = get(st->dvr, K_DVR);
        for (int c = 0; c < st->ncams; c++) {
            logmsg(d ? d->ctx : 0, "audio to camera %s: %u bytes at %llu", st->cams[c], size, (unsigned long long)timestamp);
            for (uint32_t i = 1; i < nobjs; i++) {
                Stream *s = get(i, K_STREAM);
                if (s && s->dvr == st->dvr && s->on_audio && same(s->camera, st->cams[c]))
                    s->on_audio(s->audio_ctx, timestamp, data, (int)size);
            }
        }
    }
    END
}

API int oscarDestroyAudioStreamer(uint32_t h)
{
    BEGIN(Streamer, st, h, K_STREAMER) {
        for (int i = 0; i < st->ncams; i++) free(st->cams[i]);
        free(st->cams);
        drop(st);
    }
    END
}
