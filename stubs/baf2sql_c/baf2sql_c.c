/*
 * Stand-in for the native vendor library baf2sql_c (a device library that can't be had here).
 * It holds only the functions that PluginRawBruker2 calls, and reads a plain text format of its
 * own instead of the vendor's binary analysis.baf: a data folder "<name>.d" that holds a text file
 * "analysis.baf":
 *
 *   lines starting with '#' and blank lines are ignored;
 *   "spectrum <id> key=value ..." starts a spectrum (ids are positive and unique); keys:
 *       rt         retention time in seconds (required)
 *       ms         1 for MS, 2 for MS/MS (default 1)
 *       polarity   + or - (default +)
 *       precursor  precursor m/z (MS/MS; without it the spectrum has no precursor)
 *       isolation  centre of the isolation window in m/z (default: precursor)
 *       width      width of the isolation window in m/z (default 2)
 *       energy     collision energy in eV (default 0)
 *       summation  number of digitizer summations (optional)
 *   "<m/z> <intensity>" adds a line (centroid) peak to the current spectrum;
 *   "profile <m/z> <intensity>" adds a point to the current spectrum's profile. The reader uses
 *       the m/z axis of the first profile for all profiles, so profiles should share one axis.
 *
 * Every array (profile m/z, profile intensities, line m/z, line intensities, in this order per
 * spectrum, each only when the spectrum has points of that kind) gets an id 1, 2, 3, ... in file
 * order; baf2sql_array_* serve them by id.
 *
 * baf2sql_get_sqlite_cache_filename writes the SQLite cache "analysis.sqlite" beside analysis.baf
 * (again whenever analysis.baf is newer) with the tables the reader queries:
 *   Spectra(Id, Rt [s], AcquisitionKey, SumIntensity, MaxIntensity, ProfileMzId,
 *           ProfileIntensityId, LineMzId, LineIntensityId)   -- array ids NULL where absent; sum and
 *           maximum are taken over the profile, else over the lines
 *   AcquisitionKeys(Id, Polarity [0 = +, 1 = -], ScanMode [0 MS, 2 MS/MS], AcquisitionMode [0],
 *           MsLevel [0 = MS, 1 = MS/MS])                    -- one row per polarity and level
 *   Steps(TargetSpectrum, Mass)                              -- one row per precursor
 *   Variables(Spectrum, Variable, Value)                     -- 2 summation, 5 collision energy,
 *           7 isolation m/z, 8 isolation width (5, 7, 8 for each spectrum with a precursor)
 *
 * Functions that fail return 0; baf2sql_get_last_error_string then gives the reason (per thread).
 * Build: make (needs gcc and libsqlite3-dev), giving libbaf2sql_c.so.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <locale.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <sqlite3.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct {
	double *v;
	size_t n, cap;
} dvec;

typedef struct {
	long long id;
	double rt, precursor, isolation, width, energy, summation;
	int ms, negative, hasPrecursor, hasIsolation, hasSummation;
	dvec profileMz, profileInt, lineMz, lineInt;
	uint64_t profileMzId, profileIntId, lineMzId, lineIntId;
} spectrum;

typedef struct {
	spectrum *s;
	size_t n, cap;
	dvec **arrays; /* arrays[id - 1] */
	size_t narrays;
} baf;

static __thread char lastError[1024] = "";

static void set_error(const char *fmt, ...)
{
	va_list ap;
	va_start(ap, fmt);
	vsnprintf(lastError, sizeof lastError, fmt, ap);
	va_end(ap);
}

static int push(dvec *d, double x)
{
	if (d->n == d->cap) {
		size_t cap = d->cap ? 2 * d->cap : 16;
		double *v = realloc(d->v, cap * sizeof(double));
		if (!v) return 0;
		d->v = v;
		d->cap = cap;
	}
	d->v[d->n++] = x;
	return 1;
}

static void baf_free(baf *b)
{
	if (!b) return;
	for (size_t i = 0; i < b->n; i++) {
		free(b->s[i].profileMz.v);
		free(b->s[i].profileInt.v);
		free(b->s[i].lineMz.v);
		free(b->s[i].lineInt.v);
	}
	free(b->s);
	free(b->arrays);
	free(b);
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

static int set_field(spectrum *s, const char *field)
{
	const char *eq = strchr(field, '=');
	if (!eq) return 0;
	size_t klen = (size_t) (eq - field);
	const char *value = eq + 1;
	double x;
	if (klen == 8 && !strncmp(field, "polarity", klen)) {
		if (!strcmp(value, "+")) s->negative = 0;
		else if (!strcmp(value, "-")) s->negative = 1;
		else return 0;
		return 1;
	}
	if (!parse_num(value, &x)) return 0;
	if (klen == 2 && !strncmp(field, "rt", klen)) s->rt = x;
	else if (klen == 2 && !strncmp(field, "ms", klen)) {
		if (x != 1 && x != 2) return 0;
		s->ms = (int) x;
	} else if (klen == 9 && !strncmp(field, "precursor", klen)) {
		s->precursor = x;
		s->hasPrecursor = 1;
	} else if (klen == 9 && !strncmp(field, "isolation", klen)) {
		s->isolation = x;
		s->hasIsolation = 1;
	} else if (klen == 5 && !strncmp(field, "width", klen)) s->width = x;
	else if (klen == 6 && !strncmp(field, "energy", klen)) s->energy = x;
	else if (klen == 9 && !strncmp(field, "summation", klen)) {
		s->summation = x;
		s->hasSummation = 1;
	} else return 0;
	return 1;
}

static int add_array(baf *b, dvec *d, uint64_t *id)
{
	if (d->n == 0) {
		*id = 0;
		return 1;
	}
	dvec **a = realloc(b->arrays, (b->narrays + 1) * sizeof(dvec *));
	if (!a) return 0;
	b->arrays = a;
	b->arrays[b->narrays++] = d;
	*id = b->narrays;
	return 1;
}

/* Reads the text file; on failure sets the error and returns NULL. */
static baf *baf_read(const char *filename)
{
	FILE *f = fopen(filename, "r");
	if (!f) {
		set_error("Cannot open %s: %s", filename, strerror(errno));
		return NULL;
	}
	baf *b = calloc(1, sizeof(baf));
	char *line = NULL;
	size_t len = 0;
	long lineNo = 0;
	int ok = b != NULL;
	while (ok && getline(&line, &len, f) >= 0) {
		lineNo++;
		char *save, *w[64];
		int nw = 0;
		for (char *t = strtok_r(line, " \t\r\n", &save); t && nw < 64; t = strtok_r(NULL, " \t\r\n", &save))
			w[nw++] = t;
		if (nw == 0 || w[0][0] == '#') continue;
		spectrum *cur = b->n ? &b->s[b->n - 1] : NULL;
		if (!strcmp(w[0], "spectrum")) {
			if (b->n == b->cap) {
				size_t cap = b->cap ? 2 * b->cap : 16;
				spectrum *s = realloc(b->s, cap * sizeof(spectrum));
				if (!s) {
					set_error("Out of memory");
					ok = 0;
					break;
				}
				b->s = s;
				b->cap = cap;
			}
			cur = &b->s[b->n++];
			memset(cur, 0, sizeof *cur);
			cur->ms = 1;
			cur->width = 2;
			cur->rt = -1;
			char *end;
			cur->id = nw > 1 ? strtoll(w[1], &end, 10) : 0;
			if (nw < 2 || *end || cur->id <= 0) {
				set_error("%s line %ld: spectrum needs a positive id", filename, lineNo);
				ok = 0;
				break;
			}
			for (size_t i = 0; i + 1 < b->n; i++)
				if (b->s[i].id == cur->id) {
					set_error("%s line %ld: spectrum id %lld repeated", filename, lineNo, cur->id);
					ok = 0;
				}
			for (int i = 2; ok && i < nw; i++)
				if (!set_field(cur, w[i])) {
					set_error("%s line %ld: bad spectrum field '%s'", filename, lineNo, w[i]);
					ok = 0;
				}
			if (ok && cur->rt < 0) {
				set_error("%s line %ld: spectrum %lld has no rt", filename, lineNo, cur->id);
				ok = 0;
			}
			continue;
		}
		int isProfile = !strcmp(w[0], "profile");
		double mz, intensity;
		if (!cur || nw != 2 + isProfile || !parse_num(w[isProfile], &mz) || !parse_num(w[isProfile + 1], &intensity)) {
			set_error("%s line %ld: expected 'spectrum ...', '<m/z> <intensity>' or 'profile <m/z> <intensity>'",
				filename, lineNo);
			ok = 0;
			break;
		}
		if (isProfile) ok = push(&cur->profileMz, mz) && push(&cur->profileInt, intensity);
		else ok = push(&cur->lineMz, mz) && push(&cur->lineInt, intensity);
		if (!ok) set_error("Out of memory");
	}
	free(line);
	fclose(f);
	for (size_t i = 0; ok && i < b->n; i++) {
		spectrum *s = &b->s[i];
		ok = add_array(b, &s->profileMz, &s->profileMzId) && add_array(b, &s->profileInt, &s->profileIntId) &&
			add_array(b, &s->lineMz, &s->lineMzId) && add_array(b, &s->lineInt, &s->lineIntId);
		if (!ok) set_error("Out of memory");
	}
	if (!ok) {
		baf_free(b);
		return NULL;
	}
	return b;
}

static int exec(sqlite3 *db, const char *sql)
{
	char *msg = NULL;
	if (sqlite3_exec(db, sql, NULL, NULL, &msg) != SQLITE_OK) {
		set_error("SQLite: %s", msg ? msg : "error");
		sqlite3_free(msg);
		return 0;
	}
	return 1;
}

static int step(sqlite3 *db, sqlite3_stmt *st)
{
	int rc = sqlite3_step(st);
	sqlite3_reset(st);
	sqlite3_clear_bindings(st);
	if (rc != SQLITE_DONE) {
		set_error("SQLite: %s", sqlite3_errmsg(db));
		return 0;
	}
	return 1;
}

static void bind_id(sqlite3_stmt *st, int col, uint64_t id)
{
	if (id) sqlite3_bind_int64(st, col, (sqlite3_int64) id);
	else sqlite3_bind_null(st, col);
}

static int add_variable(sqlite3 *db, sqlite3_stmt *st, long long spectrum, int variable, double value)
{
	sqlite3_bind_int64(st, 1, spectrum);
	sqlite3_bind_int(st, 2, variable);
	sqlite3_bind_double(st, 3, value);
	return step(db, st);
}

static int write_cache(const baf *b, const char *path)
{
	sqlite3 *db;
	unlink(path);
	if (sqlite3_open(path, &db) != SQLITE_OK) {
		set_error("Cannot create %s: %s", path, sqlite3_errmsg(db));
		sqlite3_close(db);
		return 0;
	}
	sqlite3_stmt *spec = NULL, *key = NULL, *stp = NULL, *var = NULL;
	int ok = exec(db, "BEGIN;"
		"CREATE TABLE Spectra (Id INTEGER PRIMARY KEY, Rt REAL, AcquisitionKey INTEGER, SumIntensity REAL, "
		"MaxIntensity REAL, ProfileMzId INTEGER, ProfileIntensityId INTEGER, LineMzId INTEGER, LineIntensityId INTEGER);"
		"CREATE TABLE AcquisitionKeys (Id INTEGER PRIMARY KEY, Polarity INTEGER, ScanMode INTEGER, "
		"AcquisitionMode INTEGER, MsLevel INTEGER);"
		"CREATE TABLE Steps (TargetSpectrum INTEGER, Mass REAL);"
		"CREATE TABLE Variables (Spectrum INTEGER, Variable INTEGER, Value REAL);");
	ok = ok && sqlite3_prepare_v2(db, "INSERT INTO Spectra VALUES (?,?,?,?,?,?,?,?,?)", -1, &spec, NULL) == SQLITE_OK &&
		sqlite3_prepare_v2(db, "INSERT INTO AcquisitionKeys VALUES (?,?,?,0,?)", -1, &key, NULL) == SQLITE_OK &&
		sqlite3_prepare_v2(db, "INSERT INTO Steps VALUES (?,?)", -1, &stp, NULL) == SQLITE_OK &&
		sqlite3_prepare_v2(db, "INSERT INTO Variables VALUES (?,?,?)", -1, &var, NULL) == SQLITE_OK;
	if (!ok && !lastError[0]) set_error("SQLite: %s", sqlite3_errmsg(db));
	/* Acquisition keys: 1 + polarity * 2 + (level - 1), written for the combinations in use. */
	int used[4] = {0, 0, 0, 0};
	for (size_t i = 0; ok && i < b->n; i++) {
		const spectrum *s = &b->s[i];
		int k = s->negative * 2 + (s->ms - 1);
		used[k] = 1;
		const dvec *ints = s->profileInt.n ? &s->profileInt : &s->lineInt;
		double sum = 0, max = 0;
		for (size_t j = 0; j < ints->n; j++) {
			sum += ints->v[j];
			if (ints->v[j] > max) max = ints->v[j];
		}
		sqlite3_bind_int64(spec, 1, s->id);
		sqlite3_bind_double(spec, 2, s->rt);
		sqlite3_bind_int(spec, 3, k + 1);
		sqlite3_bind_double(spec, 4, sum);
		sqlite3_bind_double(spec, 5, max);
		bind_id(spec, 6, s->profileMzId);
		bind_id(spec, 7, s->profileIntId);
		bind_id(spec, 8, s->lineMzId);
		bind_id(spec, 9, s->lineIntId);
		ok = step(db, spec);
		if (ok && s->hasPrecursor) {
			sqlite3_bind_int64(stp, 1, s->id);
			sqlite3_bind_double(stp, 2, s->precursor);
			ok = step(db, stp) && add_variable(db, var, s->id, 5, s->energy) &&
				add_variable(db, var, s->id, 7, s->hasIsolation ? s->isolation : s->precursor) &&
				add_variable(db, var, s->id, 8, s->width);
		}
		if (ok && s->hasSummation) ok = add_variable(db, var, s->id, 2, s->summation);
	}
	for (int k = 0; ok && k < 4; k++) {
		if (!used[k]) continue;
		sqlite3_bind_int(key, 1, k + 1);
		sqlite3_bind_int(key, 2, k / 2);
		sqlite3_bind_int(key, 3, k % 2 == 0 ? 0 : 2);
		sqlite3_bind_int(key, 4, k % 2);
		ok = step(db, key);
	}
	sqlite3_finalize(spec);
	sqlite3_finalize(key);
	sqlite3_finalize(stp);
	sqlite3_finalize(var);
	ok = ok && exec(db, "COMMIT;");
	sqlite3_close(db);
	if (!ok) unlink(path);
	return ok;
}

EXPORT uint32_t baf2sql_get_sqlite_cache_filename(char *buf, uint32_t buflen, const char *bafFilename)
{
	if (!bafFilename) {
		set_error("No file name given");
		return 0;
	}
	const char *slash = strrchr(bafFilename, '/');
	size_t dirLen = slash ? (size_t) (slash - bafFilename + 1) : 0;
	char *cache = malloc(dirLen + sizeof "analysis.sqlite");
	if (!cache) {
		set_error("Out of memory");
		return 0;
	}
	memcpy(cache, bafFilename, dirLen);
	strcpy(cache + dirLen, "analysis.sqlite");
	struct stat bs, cs;
	if (stat(bafFilename, &bs) != 0) {
		set_error("Cannot open %s: %s", bafFilename, strerror(errno));
		free(cache);
		return 0;
	}
	if (stat(cache, &cs) != 0 || cs.st_mtim.tv_sec < bs.st_mtim.tv_sec ||
		(cs.st_mtim.tv_sec == bs.st_mtim.tv_sec && cs.st_mtim.tv_nsec <= bs.st_mtim.tv_nsec)) {
		/* Written under a temporary name and renamed, so a reader never sees a half-written cache. */
		char *tmp = malloc(strlen(cache) + 32);
		baf *b = baf_read(bafFilename);
		int ok = tmp && b;
		if (ok) {
			sprintf(tmp, "%s.%ld.tmp", cache, (long) getpid());
			ok = write_cache(b, tmp);
			if (ok && rename(tmp, cache) != 0) {
				set_error("Cannot write %s: %s", cache, strerror(errno));
				unlink(tmp);
				ok = 0;
			}
		} else if (!tmp) set_error("Out of memory");
		baf_free(b);
		free(tmp);
		if (!ok) {
			free(cache);
			return 0;
		}
	}
	uint32_t needed = (uint32_t) strlen(cache) + 1;
	if (buf && buflen > 0) {
		size_t n = needed < buflen ? needed : buflen;
		memcpy(buf, cache, n - 1);
		buf[n - 1] = '\0';
	}
	free(cache);
	return needed;
}

EXPORT uint64_t baf2sql_array_open_storage(int ignoreCalibratorAmi, const char *filename)
{
	(void) ignoreCalibratorAmi; /* the text format has no calibration to ignore */
	if (!filename) {
		set_error("No file name given");
		return 0;
	}
	return (uint64_t) (uintptr_t) baf_read(filename);
}

EXPORT void baf2sql_array_close_storage(uint64_t handle)
{
	baf_free((baf *) (uintptr_t) handle);
}

static dvec *get_array(uint64_t handle, uint64_t id)
{
	baf *b = (baf *) (uintptr_t) handle;
	if (!b) {
		set_error("Invalid storage handle");
		return NULL;
	}
	if (id == 0 || id > b->narrays) {
		set_error("No array with id %llu", (unsigned long long) id);
		return NULL;
	}
	return b->arrays[id - 1];
}

EXPORT int baf2sql_array_get_num_elements(uint64_t handle, uint64_t id, uint64_t *numElements)
{
	dvec *d = get_array(handle, id);
	*numElements = d ? d->n : 0;
	return d != NULL;
}

EXPORT int baf2sql_array_read_double(uint64_t handle, uint64_t id, double *buf)
{
	dvec *d = get_array(handle, id);
	if (!d) return 0;
	memcpy(buf, d->v, d->n * sizeof(double));
	return 1;
}

EXPORT int baf2sql_array_read_float(uint64_t handle, uint64_t id, float *buf)
{
	dvec *d = get_array(handle, id);
	if (!d) return 0;
	for (size_t i = 0; i < d->n; i++) buf[i] = (float) d->v[i];
	return 1;
}

EXPORT int baf2sql_array_read_uint32(uint64_t handle, uint64_t id, uint32_t *buf)
{
	dvec *d = get_array(handle, id);
	if (!d) return 0;
	for (size_t i = 0; i < d->n; i++) buf[i] = d->v[i] <= 0 ? 0 : (uint32_t) (d->v[i] + 0.5);
	return 1;
}

EXPORT uint32_t baf2sql_get_last_error_string(char *buf, uint32_t len)
{
	uint32_t needed = (uint32_t) strlen(lastError) + 1;
	if (buf && len > 0) {
		size_t n = needed < len ? needed : len;
		memcpy(buf, lastError, n - 1);
		buf[n - 1] = '\0';
	}
	return needed;
}

/* The stand-in reads every array in the calling thread, so the thread count has no effect. */
EXPORT void baf2sql_set_num_threads(uint32_t n)
{
	(void) n;
}
