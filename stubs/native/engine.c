/* Stands in for SolraZo.Engine.dll, the native massing engine, on Linux: an ELF library under the
   engine's file name with its three exports, solrazo_build, solrazo_license and solrazo_free, over
   the MassingWire version-15 bytes (src/SolraZo.Core/MassingWire.cs).
   Build reads the request and answers from it: one tile holding the captured triangles scaled to
   print millimetres, with its check figures computed from those triangles. It FILLS, SEALS AND
   THICKENS NOTHING, clips nothing and splits nothing: an open source mesh comes back open, with a
   blocking note that gives its counts. The detail it weighs against maxDetail is the cells of the
   print bounds at the detail resolution.
   Licence: every answer is unpaid (signed out, Free plan). Activate refuses every key; nothing
   here ever answers licensed. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { RequestMagic = 0x51504D4D, ResultMagic = 0x52504D4D, Version = 15 };
enum { Ok = 0, Cancelled = 1, TooLarge = 2, BadInput = 3, Failed = 4 };
enum { SignedOut = 6 }; /* LicenseState.SignedOut */
enum { Blocking = 0 }; /* MassingNoteKind.Blocking */

/* ---- reading the request, as BinaryReader does ---- */

typedef struct { const unsigned char *p, *end; int bad; } Reader;

static void take(Reader *r, void *to, int64_t n)
{
    if (r->bad || n < 0 || r->end - r->p < n) { r->bad = 1; if (to) memset(to, 0, n > 0 ? n : 0); return; }
    if (to) memcpy(to, r->p, n);
    r->p += n;
}
static int32_t i32(Reader *r) { int32_t v; take(r, &v, 4); return v; }
static int64_t i64(Reader *r) { int64_t v; take(r, &v, 8); return v; }
static double f64(Reader *r) { double v; take(r, &v, 8); return v; }
static int flag(Reader *r) { unsigned char v; take(r, &v, 1); return v; }
/* A string is its UTF-8 byte length as a 7-bit encoded int, then the bytes. */
static void text(Reader *r)
{
    int64_t n = 0;
    for (int shift = 0; shift < 35; shift += 7) {
        int b = flag(r);
        n |= (int64_t)(b & 0x7F) << shift;
        if (!(b & 0x80)) break;
        if (shift == 28) r->bad = 1;
    }
    take(r, NULL, n);
}

/* Walks the source meshes; with `out` set it writes their whole triangles scaled by `inverse`, with
   `raw` set it widens it (min x, y, z, max x, y, z) with the unscaled coordinates. Returns the triangles. */
static int64_t meshes(Reader *r, int32_t count, float *out, double inverse, double *raw)
{
    int64_t triangles = 0;
    for (int32_t m = 0; m < count && !r->bad; m++) {
        text(r); i64(r); text(r); text(r);
        int32_t floats = i32(r);
        const unsigned char *xyz = r->p;
        take(r, NULL, (int64_t)floats * 4);
        if (r->bad) break;
        int64_t whole = floats / 9 * 9;
        for (int64_t i = 0; (out || raw) && i < whole; i++) {
            float v;
            memcpy(&v, xyz + i * 4, 4);
            if (out) out[triangles * 9 + i] = (float)(v * inverse);
            if (raw && v < raw[i % 3]) raw[i % 3] = v;
            if (raw && v > raw[3 + i % 3]) raw[3 + i % 3] = v;
        }
        triangles += whole / 9;
        flag(r); i32(r); flag(r);
        if (flag(r)) take(r, NULL, (int64_t)i32(r) * 4); /* the rail path */
    }
    return triangles;
}

/* ---- writing the answer, as BinaryWriter does ---- */

typedef struct { unsigned char *data; int64_t size, room; int bad; } Writer;

static void put(Writer *w, const void *from, int64_t n)
{
    if (w->bad) return;
    if (w->size + n > w->room) {
        int64_t room = (w->size + n) * 2 + 256;
        unsigned char *grown = realloc(w->data, room);
        if (!grown) { w->bad = 1; return; }
        w->data = grown; w->room = room;
    }
    memcpy(w->data + w->size, from, n);
    w->size += n;
}
static void put32(Writer *w, int32_t v) { put(w, &v, 4); }
static void put64(Writer *w, int64_t v) { put(w, &v, 8); }
static void putf(Writer *w, double v) { put(w, &v, 8); }
static void putb(Writer *w, int v) { unsigned char b = v != 0; put(w, &b, 1); }
static void puts7(Writer *w, const char *s)
{
    uint32_t n = (uint32_t)strlen(s);
    for (; n >= 0x80; n >>= 7) { unsigned char b = (unsigned char)(n | 0x80); put(w, &b, 1); }
    unsigned char b = (unsigned char)n;
    put(w, &b, 1);
    put(w, s, strlen(s));
}
static void box(Writer *w, const double *b) { for (int i = 0; i < 6; i++) putf(w, b[i]); }

/* An unindexed mesh: the vertices, then indices 0, 1, 2, ... one per vertex. */
static void mesh(Writer *w, const float *vertices, int32_t triangles)
{
    put32(w, triangles * 9);
    put(w, vertices, (int64_t)triangles * 36);
    put32(w, triangles * 3);
    for (int32_t i = 0; i < triangles * 3; i++) put32(w, i);
}

/* The error record: a message and a suggested pitch (0 when there is none). */
static int error(Writer *w, int status, const char *message, double suggested)
{
    puts7(w, message);
    putf(w, suggested);
    return status;
}

static int hand(Writer *w, int status, unsigned char **output, int64_t *length)
{
    if (w->bad) { free(w->data); *output = NULL; *length = 0; return Failed; }
    *output = w->data;
    *length = w->size;
    return status;
}

/* ---- the check figures of an unindexed triangle soup, as MeshCheck.Run reads them ---- */

typedef struct { int32_t triangles, vertices, shells, open, degenerate, finite; double volume; int32_t inverted; double bounds[6]; } Check;

static int order(float a, float b) { return a < b ? -1 : a > b ? 1 : a == b ? 0 : isnan(a) - isnan(b); }
static const float *sorting;
static int byPosition(const void *x, const void *y)
{
    int32_t i = *(const int32_t *)x, j = *(const int32_t *)y;
    int c = order(sorting[i * 3], sorting[j * 3]);
    if (!c) c = order(sorting[i * 3 + 1], sorting[j * 3 + 1]);
    if (!c) c = order(sorting[i * 3 + 2], sorting[j * 3 + 2]);
    return c ? c : (i > j) - (i < j);
}
static int byEdge(const void *x, const void *y)
{
    int64_t a = *(const int64_t *)x, b = *(const int64_t *)y;
    return (a > b) - (a < b);
}
static int32_t root(int32_t *parent, int32_t x)
{
    while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
    return x;
}

static int check(const float *p, int32_t triangles, Check *c)
{
    int32_t n = triangles * 3;
    int32_t *rep = malloc(n * sizeof *rep), *sorted = malloc(n * sizeof *sorted), *parent = malloc(n * sizeof *parent);
    int64_t *edges = malloc(n * sizeof *edges);
    double *volume = calloc(n, sizeof *volume);
    char *used = calloc(n, 1);
    int okay = rep && sorted && parent && edges && volume && used;
    if (okay) {
        memset(c, 0, sizeof *c);
        c->triangles = triangles;
        c->finite = 1;
        double b[6] = { INFINITY, INFINITY, INFINITY, -INFINITY, -INFINITY, -INFINITY };
        for (int32_t v = 0; v < n; v++) {
            if (!isfinite(p[v * 3]) || !isfinite(p[v * 3 + 1]) || !isfinite(p[v * 3 + 2])) { c->finite = 0; continue; }
            for (int k = 0; k < 3; k++) {
                if (p[v * 3 + k] < b[k]) b[k] = p[v * 3 + k];
                if (p[v * 3 + k] > b[3 + k]) b[3 + k] = p[v * 3 + k];
            }
        }
        for (int k = 0; k < 6; k++) c->bounds[k] = triangles ? b[k] : 0;
        /* Equal positions weld into the lowest index holding them. */
        for (int32_t v = 0; v < n; v++) sorted[v] = v;
        sorting = p;
        qsort(sorted, n, sizeof *sorted, byPosition);
        for (int32_t k = 0; k < n; k++) {
            int32_t v = sorted[k], u = k ? sorted[k - 1] : v;
            if (k == 0 || order(p[v * 3], p[u * 3]) || order(p[v * 3 + 1], p[u * 3 + 1]) || order(p[v * 3 + 2], p[u * 3 + 2]))
            { rep[v] = v; c->vertices++; }
            else rep[v] = rep[u];
        }
        for (int32_t t = 0; t < triangles; t++) {
            int32_t a = rep[t * 3], b2 = rep[t * 3 + 1], d = rep[t * 3 + 2];
            double e1x = p[b2 * 3] - p[a * 3], e1y = p[b2 * 3 + 1] - p[a * 3 + 1], e1z = p[b2 * 3 + 2] - p[a * 3 + 2];
            double e2x = p[d * 3] - p[a * 3], e2y = p[d * 3 + 1] - p[a * 3 + 1], e2z = p[d * 3 + 2] - p[a * 3 + 2];
            double px = e1y * e2z - e1z * e2y, py = e1z * e2x - e1x * e2z, pz = e1x * e2y - e1y * e2x;
            if (a == b2 || b2 == d || a == d || px * px + py * py + pz * pz == 0) c->degenerate++;
            edges[t * 3] = (int64_t)a << 32 | (uint32_t)b2;
            edges[t * 3 + 1] = (int64_t)b2 << 32 | (uint32_t)d;
            edges[t * 3 + 2] = (int64_t)d << 32 | (uint32_t)a;
        }
        /* Every directed edge needs exactly one copy of itself and one of its reverse. */
        qsort(edges, n, sizeof *edges, byEdge);
        for (int32_t e = 0; e < n; e++) {
            if (e + 1 < n && edges[e + 1] == edges[e]) { c->open++; continue; }
            int64_t opposite = (edges[e] & 0xFFFFFFFF) << 32 | (uint32_t)(edges[e] >> 32);
            int32_t lo = 0, hi = n;
            while (lo < hi) { int32_t mid = lo + (hi - lo) / 2; if (edges[mid] < opposite) lo = mid + 1; else hi = mid; }
            if (lo == n || edges[lo] != opposite || (lo + 1 < n && edges[lo + 1] == opposite)) c->open++;
        }
        /* Shells join by shared welded vertex; each sums its signed tetrahedra about the origin. */
        for (int32_t v = 0; v < n; v++) parent[v] = v;
        for (int32_t t = 0; t < triangles; t++) {
            int32_t r = root(parent, rep[t * 3]);
            parent[root(parent, rep[t * 3 + 1])] = r;
            parent[root(parent, rep[t * 3 + 2])] = r;
        }
        for (int32_t t = 0; t < triangles; t++) {
            const float *a = p + rep[t * 3] * 3, *b2 = p + rep[t * 3 + 1] * 3, *d = p + rep[t * 3 + 2] * 3;
            double v = ((double)a[0] * ((double)b2[1] * d[2] - (double)b2[2] * d[1])
                      + (double)a[1] * ((double)b2[2] * d[0] - (double)b2[0] * d[2])
                      + (double)a[2] * ((double)b2[0] * d[1] - (double)b2[1] * d[0])) / 6;
            int32_t shell = root(parent, rep[t * 3]);
            volume[shell] += v;
            used[shell] = 1;
        }
        for (int32_t v = 0; v < n; v++)
            if (used[v]) { c->shells++; c->volume += volume[v]; if (!(volume[v] > 0)) c->inverted++; }
    }
    free(rep); free(sorted); free(parent); free(edges); free(volume); free(used);
    return okay;
}

/* The cells of the print bounds at a detail resolution, as doubles so the product cannot overflow. */
static double cells(const double *print, double pitch)
{
    return ceil((print[3] - print[0]) / pitch) * ceil((print[4] - print[1]) / pitch) * ceil((print[5] - print[2]) / pitch);
}

/* ---- the exports ---- */

static void say(void (*progress)(const char *, int), const char *message)
{
    if (progress) progress(message, (int)strlen(message));
}

int solrazo_build(const unsigned char *request, int64_t length, void (*progress)(const char *, int),
                  const volatile int *cancel, unsigned char **output, int64_t *outputLength)
{
    Writer w = { 0 };
    Reader r = { request, request + length, 0 };
    *output = NULL; *outputLength = 0;
    say(progress, "Reading the captured model");

    int magic = i32(&r), version = i32(&r);
    double scale = f64(&r);
    take(&r, NULL, 24); /* the bed */
    double minWall = f64(&r), nozzle = f64(&r);
    text(&r); /* the printer */
    int hasPitch = flag(&r); double pitch = f64(&r);
    int hasGaps = flag(&r); double gaps = f64(&r);
    int32_t thinParts = i32(&r);
    /* SplitToFit .. Railings, which a stand-in that splits nothing has no use for. */
    take(&r, NULL, 1 + 1 + 8 + 1 + 1 + 1 + 8 + 1 + 1 + 1 + 1 + 1 + 8 + 1 + 4);
    int64_t maxDetail = i64(&r);
    take(&r, NULL, 24 + 4 + 1 + 48 + 1); /* origin, source elements, clip flag and box, section view */
    int32_t meshCount = i32(&r);
    Reader first = r;
    double raw[6] = { INFINITY, INFINITY, INFINITY, -INFINITY, -INFINITY, -INFINITY }, print[6];
    int64_t triangles = meshes(&r, meshCount, NULL, 0, raw);
    int32_t problems = i32(&r);
    for (int32_t i = 0; i < problems && !r.bad; i++) { text(&r); i64(&r); text(&r); text(&r); text(&r); flag(&r); }
    int32_t openings = i32(&r);
    take(&r, NULL, (int64_t)openings * 25);
    if (magic != RequestMagic || version != Version || r.bad || r.p != r.end || meshCount < 0 || problems < 0)
        return hand(&w, error(&w, BadInput, "The engine request is malformed or of another version.", 0), output, outputLength);
    if (*cancel) return Cancelled;
    if (triangles == 0)
        return hand(&w, error(&w, BadInput, "No source geometry was captured.", 0), output, outputLength);

    if (!hasPitch) pitch = fmin(fmax(fmin(nozzle / 2, minWall / 4), 0.05), 1);
    if (!hasGaps) gaps = nearbyint(2 * nozzle * 1000) / 1000;
    for (int k = 0; k < 6; k++) print[k] = raw[k] * (1.0 / scale);
    /* The detail is the cells of the print bounds at the detail resolution; the suggestion is the
       coarser resolution, in hundredths of a millimetre, at which they fit. */
    double detail = cells(print, pitch), limit = maxDetail > 0 ? (double)maxDetail : 1;
    if (detail > limit) {
        double suggested = ceil(pitch * cbrt(detail / limit) * 100) / 100;
        while (cells(print, suggested) > limit) suggested = nearbyint(suggested * 100 + 1) / 100;
        char message[240];
        snprintf(message, sizeof message, "At a detail resolution of %.2f mm the model takes %.0f cells, more than the %lld this build allows. Try %.2f mm.",
                 pitch, detail, (long long)maxDetail, suggested);
        return hand(&w, error(&w, TooLarge, message, suggested), output, outputLength);
    }
    if (triangles > INT32_MAX / 9)
        return hand(&w, error(&w, Failed, "The model has more triangles than one build can hold.", 0), output, outputLength);

    float *scaled = malloc(triangles * 36);
    if (!scaled) return Failed;
    meshes(&first, meshCount, scaled, 1.0 / scale, NULL);
    say(progress, "Checking the print model");
    Check c;
    if (!check(scaled, (int32_t)triangles, &c)) { free(scaled); return Failed; }
    if (*cancel) { free(scaled); return Cancelled; }

    put32(&w, ResultMagic); put32(&w, Version);
    put32(&w, 1); /* one tile: number, column, row, layer */
    put32(&w, 1); put32(&w, 1); put32(&w, 1); put32(&w, 1);
    mesh(&w, scaled, (int32_t)triangles);
    put32(&w, c.triangles); put32(&w, c.vertices); put32(&w, c.shells); put32(&w, c.open);
    put32(&w, c.degenerate); putb(&w, c.finite); putf(&w, c.volume); put32(&w, c.inverted);
    box(&w, c.bounds);
    box(&w, print);
    puts7(&w, "");
    putf(&w, pitch); putf(&w, gaps); put32(&w, thinParts);
    put32(&w, 1); put32(&w, 1); put32(&w, 1); /* spans */
    for (int i = 0; i < 6; i++) put64(&w, 0); /* surface, filled, sealed, thickened, repaired, solid: none done */
    box(&w, print);
    /* A tile that is not watertight, as MeshCheck.Watertight judges it, gets one blocking note. */
    int watertight = c.open == 0 && c.degenerate == 0 && c.finite && c.inverted == 0 && c.triangles > 0;
    put32(&w, !watertight);
    if (!watertight) {
        char detail[300];
        snprintf(detail, sizeof detail, "It has %d open or non-manifold edges, %d degenerate triangles and %d inverted shells. "
                 "This engine fuses and seals nothing: solids that touch and meshes open in the model stay as they are.",
                 c.open, c.degenerate, c.inverted);
        puts7(&w, "NotWatertight"); put32(&w, Blocking);
        puts7(&w, "The print model is not watertight"); puts7(&w, detail);
        put32(&w, 0); /* element ids */
    }
    put32(&w, 0); put64(&w, 0); put32(&w, 0); /* stages, peak bytes, sealed regions */
    mesh(&w, scaled, (int32_t)triangles); /* the preview's model */
    mesh(&w, NULL, 0); mesh(&w, NULL, 0); /* thickened, sealed */
    put32(&w, 1); /* factor */
    mesh(&w, NULL, 0); put64(&w, 0); mesh(&w, NULL, 0); /* overhang and its amount, furniture */
    put32(&w, 0); /* kit pieces */
    free(scaled);
    return hand(&w, Ok, output, outputLength);
}

/* The Free plan's one export is taken once this file exists. */
static void usedPath(char *path, size_t size)
{
    const char *home = getenv("HOME");
    snprintf(path, size, "%s/.solrazo-free-export-used", home ? home : ".");
}

static int status(Writer *w, int freeLeft)
{
    put32(w, SignedOut);
    puts7(w, "Free plan");
    puts7(w, freeLeft ? "Not signed in. The Free plan includes one export."
                      : "Not signed in. The Free plan's one export has been used.");
    puts7(w, ""); /* licensee */
    puts7(w, "Free");
    put64(w, 0); /* expires */
    putb(w, 0); /* from the server */
    put32(w, freeLeft); put32(w, 1);
    put64(w, 0); /* renews */
    return Ok;
}

int solrazo_license(int op, const unsigned char *argument, int length, unsigned char **output, int64_t *outputLength)
{
    Writer w = { 0 };
    char path[4096], id[256] = "";
    usedPath(path, sizeof path);
    int freeLeft = access(path, F_OK) != 0;
    *output = NULL; *outputLength = 0;
    switch (op) {
    case 0: return hand(&w, status(&w, freeLeft), output, outputLength);
    case 1: return hand(&w, error(&w, Failed, "This key cannot be activated.", 0), output, outputLength);
    case 2: return Ok; /* nothing was ever activated, so nothing is dropped */
    case 3: {
        /* The machine id systemd keeps, else the host name. */
        FILE *f = fopen("/etc/machine-id", "r");
        if (!f || !fgets(id, sizeof id, f)) gethostname(id, sizeof id - 1);
        if (f) fclose(f);
        id[strcspn(id, "\r\n")] = 0;
        put(&w, id, strlen(id));
        return hand(&w, Ok, output, outputLength);
    }
    case 4: {
        FILE *f = freeLeft ? fopen(path, "w") : NULL;
        if (!f) return hand(&w, error(&w, Failed, "The Free plan's one export has been used.", 0), output, outputLength);
        fclose(f);
        return hand(&w, status(&w, 0), output, outputLength);
    }
    default: return hand(&w, error(&w, Failed, "Unknown licence operation.", 0), output, outputLength);
    }
}

void solrazo_free(unsigned char *output) { free(output); }
