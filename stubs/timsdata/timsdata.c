/*
 * Stand-in for the native vendor library timsdata (a device library that can't be had here).
 * It holds only the functions that PluginRawBrukerTdf calls, and reads a plain text format of its
 * own instead of the vendor's binary analysis.tdf_bin. The frame metadata (times, polarity, MS/MS
 * type, number of scans, PASEF tables) stays in analysis.tdf (SQLite), which the plugin reads
 * itself; this library serves only the peaks and the m/z calibration.
 *
 * A data folder "<name>.d" holds a text file "analysis.tdf_bin":
 *
 *   lines starting with '#' and blank lines are ignored;
 *   "calibration <c0> <c1>" sets the TOF calibration sqrt(m/z) = c0 + c1 * index for the frames
 *       that follow (required before the first frame; may change between frames);
 *   "frame <id> [scans=<n>]" starts a frame (ids are positive and unique); n is the number of
 *       mobility scans of the frame (default: the highest scan number among its peaks + 1) and
 *       should equal NumScans of the frame in analysis.tdf; every frame of analysis.tdf that
 *       is read needs a frame line (a frame without peaks is just that line);
 *   "<scan> <index> <intensity>" adds a peak to the current frame: mobility scan number
 *       (0 .. n-1), TOF index and intensity, all unsigned 32-bit integers. Within a scan the
 *       peaks are served by ascending index; peaks with the same scan and index are summed.
 *
 * Functions (the subset of the vendor API that the plugin uses):
 *   tims_open(dir, useRecalibratedState)  reads <dir>/analysis.tdf_bin (dir: zero-terminated UTF-8
 *       path of the .d folder); returns a handle, 0 on failure. There is no recalibrated state,
 *       so the flag is ignored.
 *   tims_close(handle)                     frees the handle (0 is ignored).
 *   tims_read_scans_v2(handle, frame, scanBegin, scanEnd, buf, len)
 *       reads the scans scanBegin .. scanEnd-1 of a frame into buf (len bytes) as 32-bit unsigned
 *       integers: first one peak count per scan, then per scan its TOF indices followed by their
 *       intensities. Returns the number of bytes the whole result needs; buf is written only when
 *       len is at least that. 0 on failure (unknown frame, an empty range scanBegin >= scanEnd, scanEnd > n).
 *   tims_index_to_mz(handle, frame, index[], mz[], cnt)
 *       converts cnt (fractional) TOF indices to m/z with the calibration of the frame; returns 1,
 *       0 on failure (unknown frame).
 *   tims_get_last_error_string(buf, len)
 *       copies the last error of the calling thread (cut to len-1 characters, zero-terminated;
 *       nothing is written when len is 0) and returns its length including the terminating zero.
 *
 * Build: make (needs gcc), giving libtimsdata.so.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <locale.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
	uint32_t scan, index;
	uint64_t intensity;
} peak;

typedef struct {
	int64_t id;
	double c0, c1;
	uint32_t numScans;
	int hasNumScans;
	peak *p;
	size_t n, cap;
	size_t *scanStart; /* numScans + 1 offsets into p after finishing */
} frame;

typedef struct {
	frame *f;
	size_t n, cap;
} tdf;

static __thread char lastError[1024] = "";

static void set_error(const char *fmt, ...)
{
	va_list ap;
	va_start(ap, fmt);
	vsnprintf(lastError, sizeof lastError, fmt, ap);
	va_end(ap);
}

static void tdf_free(tdf *t)
{
	if (!t) return;
	for (size_t i = 0; i < t->n; i++) {
		free(t->f[i].p);
		free(t->f[i].scanStart);
	}
	free(t->f);
	free(t);
}

static locale_t c_locale(void)
{
	static locale_t loc;
	if (!loc) loc = newlocale(LC_NUMERIC_MASK, "C", (locale_t) 0);
	return loc;
}

static int parse_num(const char *s, double *x)
{
	char *end;
	errno = 0;
	*x = strtod_l(s, &end, c_locale());
	return end != s && *end == '\0' && errno == 0;
}

static int parse_u32(const char *s, uint32_t *x)
{
	char *end;
	if (*s < '0' || *s > '9') return 0;
	errno = 0;
	unsigned long long v = strtoull(s, &end, 10);
	if (end == s || *end != '\0' || errno != 0 || v > UINT32_MAX) return 0;
	*x = (uint32_t) v;
	return 1;
}

static int cmp_peak(const void *a, const void *b)
{
	const peak *x = a, *y = b;
	if (x->scan != y->scan) return x->scan < y->scan ? -1 : 1;
	if (x->index != y->index) return x->index < y->index ? -1 : 1;
	return 0;
}

static int cmp_frame(const void *a, const void *b)
{
	const frame *x = a, *y = b;
	return x->id < y->id ? -1 : x->id > y->id;
}

/* Sorts the peaks, sums duplicates and builds the scan offsets. */
static int frame_finish(frame *f)
{
	qsort(f->p, f->n, sizeof(peak), cmp_peak);
	size_t m = 0;
	for (size_t i = 0; i < f->n; i++) {
		if (m > 0 && f->p[m - 1].scan == f->p[i].scan && f->p[m - 1].index == f->p[i].index)
			f->p[m - 1].intensity += f->p[i].intensity;
		else
			f->p[m++] = f->p[i];
	}
	f->n = m;
	for (size_t i = 0; i < m; i++) {
		if (f->p[i].intensity > UINT32_MAX) {
			set_error("Frame %lld: summed intensity at scan %u, index %u exceeds 32 bits",
				(long long) f->id, f->p[i].scan, f->p[i].index);
			return 0;
		}
	}
	uint32_t highest = m > 0 ? f->p[m - 1].scan + 1 : 0;
	if (!f->hasNumScans) f->numScans = highest;
	else if (highest > f->numScans) {
		set_error("Frame %lld: scan %u is not below scans=%u", (long long) f->id, highest - 1, f->numScans);
		return 0;
	}
	f->scanStart = malloc(((size_t) f->numScans + 1) * sizeof(size_t));
	if (!f->scanStart) {
		set_error("Out of memory");
		return 0;
	}
	size_t k = 0;
	for (uint32_t s = 0; s <= f->numScans; s++) {
		while (k < m && f->p[k].scan < s) k++;
		f->scanStart[s] = k;
	}
	return 1;
}

/* Reads the text file; on failure sets the error and returns NULL. */
static tdf *tdf_read(const char *filename)
{
	FILE *in = fopen(filename, "r");
	if (!in) {
		set_error("Cannot open %s: %s", filename, strerror(errno));
		return NULL;
	}
	tdf *t = calloc(1, sizeof(tdf));
	char *line = NULL;
	size_t len = 0;
	long lineNo = 0;
	int ok = t != NULL, hasCalibration = 0;
	double c0 = 0, c1 = 0;
	if (!ok) set_error("Out of memory");
	while (ok && getline(&line, &len, in) >= 0) {
		lineNo++;
		char *save, *w[8];
		int nw = 0;
		for (char *tok = strtok_r(line, " \t\r\n", &save); tok; tok = strtok_r(NULL, " \t\r\n", &save)) {
			if (nw == 8) {
				nw = 9;
				break;
			}
			w[nw++] = tok;
		}
		if (nw == 0 || w[0][0] == '#') continue;
		frame *cur = t->n ? &t->f[t->n - 1] : NULL;
		if (!strcmp(w[0], "calibration")) {
			if (nw != 3 || !parse_num(w[1], &c0) || !parse_num(w[2], &c1)) {
				set_error("%s:%ld: expected \"calibration <c0> <c1>\"", filename, lineNo);
				ok = 0;
				break;
			}
			hasCalibration = 1;
		} else if (!strcmp(w[0], "frame")) {
			if (!hasCalibration) {
				set_error("%s:%ld: frame before the first calibration line", filename, lineNo);
				ok = 0;
				break;
			}
			char *end;
			errno = 0;
			long long id = nw >= 2 ? strtoll(w[1], &end, 10) : 0;
			if (nw < 2 || nw > 3 || *end != '\0' || errno != 0 || id <= 0) {
				set_error("%s:%ld: expected \"frame <id> [scans=<n>]\" with a positive id", filename, lineNo);
				ok = 0;
				break;
			}
			if (t->n == t->cap) {
				size_t cap = t->cap ? 2 * t->cap : 16;
				frame *f = realloc(t->f, cap * sizeof(frame));
				if (!f) {
					set_error("Out of memory");
					ok = 0;
					break;
				}
				t->f = f;
				t->cap = cap;
			}
			cur = &t->f[t->n++];
			memset(cur, 0, sizeof(frame));
			cur->id = id;
			cur->c0 = c0;
			cur->c1 = c1;
			if (nw == 3) {
				if (strncmp(w[2], "scans=", 6) || !parse_u32(w[2] + 6, &cur->numScans)) {
					set_error("%s:%ld: bad field %s", filename, lineNo, w[2]);
					ok = 0;
					break;
				}
				cur->hasNumScans = 1;
			}
		} else {
			peak p;
			uint32_t intensity;
			if (nw != 3 || !parse_u32(w[0], &p.scan) || !parse_u32(w[1], &p.index) || !parse_u32(w[2], &intensity)) {
				set_error("%s:%ld: expected \"<scan> <index> <intensity>\" (unsigned integers)", filename, lineNo);
				ok = 0;
				break;
			}
			if (!cur) {
				set_error("%s:%ld: peak before the first frame line", filename, lineNo);
				ok = 0;
				break;
			}
			p.intensity = intensity;
			if (cur->n == cur->cap) {
				size_t cap = cur->cap ? 2 * cur->cap : 64;
				peak *q = realloc(cur->p, cap * sizeof(peak));
				if (!q) {
					set_error("Out of memory");
					ok = 0;
					break;
				}
				cur->p = q;
				cur->cap = cap;
			}
			cur->p[cur->n++] = p;
		}
	}
	free(line);
	if (ok && ferror(in)) {
		set_error("Cannot read %s", filename);
		ok = 0;
	}
	fclose(in);
	for (size_t i = 0; ok && i < t->n; i++) ok = frame_finish(&t->f[i]);
	if (ok) {
		qsort(t->f, t->n, sizeof(frame), cmp_frame);
		for (size_t i = 1; i < t->n; i++) {
			if (t->f[i].id == t->f[i - 1].id) {
				set_error("%s: frame %lld occurs twice", filename, (long long) t->f[i].id);
				ok = 0;
				break;
			}
		}
	}
	if (!ok) {
		tdf_free(t);
		return NULL;
	}
	return t;
}

static frame *find_frame(tdf *t, int64_t id)
{
	size_t lo = 0, hi = t->n;
	while (lo < hi) {
		size_t mid = lo + (hi - lo) / 2;
		if (t->f[mid].id < id) lo = mid + 1;
		else hi = mid;
	}
	if (lo < t->n && t->f[lo].id == id) return &t->f[lo];
	set_error("Frame %lld not found", (long long) id);
	return NULL;
}

static tdf *from_handle(uint64_t handle)
{
	if (!handle) set_error("Invalid handle");
	return (tdf *) (uintptr_t) handle;
}

EXPORT uint64_t tims_open(const char *analysis_directory_name, uint32_t use_recalibrated_state)
{
	(void) use_recalibrated_state;
	if (!analysis_directory_name) {
		set_error("No analysis directory given");
		return 0;
	}
	size_t n = strlen(analysis_directory_name);
	while (n > 1 && analysis_directory_name[n - 1] == '/') n--;
	char *filename = malloc(n + sizeof "/analysis.tdf_bin");
	if (!filename) {
		set_error("Out of memory");
		return 0;
	}
	memcpy(filename, analysis_directory_name, n);
	strcpy(filename + n, "/analysis.tdf_bin");
	tdf *t = tdf_read(filename);
	free(filename);
	return (uint64_t) (uintptr_t) t;
}

EXPORT void tims_close(uint64_t handle)
{
	tdf_free((tdf *) (uintptr_t) handle);
}

EXPORT uint32_t tims_get_last_error_string(char *buf, uint32_t len)
{
	size_t n = strlen(lastError);
	if (buf && len > 0) {
		size_t k = n < len - 1 ? n : len - 1;
		memcpy(buf, lastError, k);
		buf[k] = '\0';
	}
	return (uint32_t) (n + 1);
}

EXPORT uint32_t tims_read_scans_v2(uint64_t handle, int64_t frame_id, uint32_t scan_begin, uint32_t scan_end,
	void *buffer, uint32_t length)
{
	tdf *t = from_handle(handle);
	if (!t) return 0;
	frame *f = find_frame(t, frame_id);
	if (!f) return 0;
	if (scan_begin >= scan_end || scan_end > f->numScans) {
		set_error("Frame %lld: scan range [%u, %u) is empty or not within [0, %u)", (long long) frame_id,
			scan_begin, scan_end, f->numScans);
		return 0;
	}
	size_t nScans = scan_end - scan_begin;
	size_t nPeaks = f->scanStart[scan_end] - f->scanStart[scan_begin];
	uint64_t required = 4 * ((uint64_t) nScans + 2 * (uint64_t) nPeaks);
	if (required > UINT32_MAX) {
		set_error("Frame %lld: result of %llu bytes is too large", (long long) frame_id,
			(unsigned long long) required);
		return 0;
	}
	if (length >= required && buffer) {
		uint32_t *out = buffer;
		size_t pos = nScans;
		for (size_t s = 0; s < nScans; s++) {
			size_t a = f->scanStart[scan_begin + s], b = f->scanStart[scan_begin + s + 1];
			out[s] = (uint32_t) (b - a);
			for (size_t k = a; k < b; k++) {
				out[pos + (k - a)] = f->p[k].index;
				out[pos + (b - a) + (k - a)] = (uint32_t) f->p[k].intensity;
			}
			pos += 2 * (b - a);
		}
	}
	return (uint32_t) required;
}

EXPORT uint32_t tims_index_to_mz(uint64_t handle, int64_t frame_id, const double *index, double *mz, uint32_t cnt)
{
	tdf *t = from_handle(handle);
	if (!t) return 0;
	frame *f = find_frame(t, frame_id);
	if (!f) return 0;
	for (uint32_t i = 0; i < cnt; i++) {
		double r = f->c0 + f->c1 * index[i];
		mz[i] = r * r;
	}
	return 1;
}
