/* Stand-in for the GarveDex native driver (Obbetec.Data.GarveDexNative.*.dll)
   and its embedded engine (Obbetec.Data.ObbetecEmbeddedDBNative.*.dll), which
   can't be had here. Built by the library's build as one 64-bit shared library
   and embedded as both. Each function is exported under the name of the C#
   method that calls it, without _x64; Obbetec.Data.GarveDex.dll.config maps
   the decorated EntryPoints to these names. Strings arrive as UTF-16; a call
   that fails writes its message into the buffer given by SetExceptionHandler.
   A database is a folder holding a marker file; a table is <table>.tbl in it,
   one row a line, fields separated by tabs. */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MARKER "garvedex.db"

typedef uint16_t wchar16;

static __thread wchar16 *exception_buffer;

void SetExceptionHandler(wchar16 *buffer)
{
	exception_buffer = buffer;
}

/* Writes the message as UTF-16, at most 511 characters. */
static void fail(const char *format, ...)
{
	char text[2048];
	const unsigned char *s = (const unsigned char *)text;
	int n = 0;
	va_list args;
	va_start(args, format);
	vsnprintf(text, sizeof text, format, args);
	va_end(args);
	if (!exception_buffer)
		return;
	while (*s && n < 511) {
		unsigned c = *s++;
		if (c >= 0xE0 && s[0] && s[1]) {
			c = (c & 0x0F) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F);
			s += 2;
		} else if (c >= 0xC0 && s[0]) {
			c = (c & 0x1F) << 6 | (s[0] & 0x3F);
			s++;
		}
		exception_buffer[n++] = c;
	}
	exception_buffer[n] = 0;
}

static void to_utf8(const wchar16 *w, char *out, size_t size)
{
	size_t n = 0;
	for (; w && *w && n + 4 < size; w++) {
		unsigned c = *w;
		if (c < 0x80) {
			out[n++] = c;
		} else if (c < 0x800) {
			out[n++] = 0xC0 | c >> 6;
			out[n++] = 0x80 | (c & 0x3F);
		} else {
			out[n++] = 0xE0 | c >> 12;
			out[n++] = 0x80 | (c >> 6 & 0x3F);
			out[n++] = 0x80 | (c & 0x3F);
		}
	}
	out[n] = 0;
}

typedef struct {
	char path[PATH_MAX];
	void *engine;
	int lock; /* the locked marker, -1 when not open */
	int maxLocks, memPages, maxConn;
} CEmbeddedDB;

typedef struct {
	CEmbeddedDB *db;
} CConnection;

int CEmbeddedDB_GetSize(void)
{
	return sizeof(CEmbeddedDB);
}

void CEmbeddedDB_ctor(CEmbeddedDB *self)
{
	memset(self, 0, sizeof *self);
	self->lock = -1;
}

static int load_engine(CEmbeddedDB *self, const wchar16 *enginePath)
{
	char path[PATH_MAX];
	if (self->engine)
		return 1;
	to_utf8(enginePath, path, sizeof path);
	self->engine = dlopen(path, RTLD_NOW);
	if (!self->engine)
		fail("Cannot load embedded engine: %s", dlerror());
	return self->engine != NULL;
}

void CEmbeddedDB_Create(CEmbeddedDB *self, const wchar16 *path, const wchar16 *enginePath)
{
	char dir[PATH_MAX], marker[PATH_MAX + 16];
	int fd;
	if (!load_engine(self, enginePath))
		return;
	to_utf8(path, dir, sizeof dir);
	snprintf(marker, sizeof marker, "%s/" MARKER, dir);
	if (access(dir, F_OK) == 0) {
		fail("Database already exists: %s", dir);
	} else if (mkdir(dir, 0777) != 0 || (fd = open(marker, O_CREAT | O_WRONLY, 0666)) < 0) {
		fail("Cannot create database: %s: %s", dir, strerror(errno));
	} else {
		close(fd);
	}
}

static long elapsed_ms(const struct timespec *since)
{
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return (now.tv_sec - since->tv_sec) * 1000 + (now.tv_nsec - since->tv_nsec) / 1000000;
}

/* timeout < 0: an exclusive lock, tried once; else a shared one, retried for timeout ms. */
static void open_db(CEmbeddedDB *self, const wchar16 *path, const wchar16 *enginePath, int maxLocks, int memPages, int maxConn, int timeout)
{
	char dir[PATH_MAX], marker[PATH_MAX + 16];
	struct timespec start;
	int fd;
	if (!load_engine(self, enginePath))
		return;
	to_utf8(path, dir, sizeof dir);
	snprintf(marker, sizeof marker, "%s/" MARKER, dir);
	if (access(marker, F_OK) != 0) {
		fail("Not a database: %s", dir);
		return;
	}
	if (self->lock >= 0) {
		fail("Database is already open");
		return;
	}
	if ((fd = open(marker, O_RDONLY)) < 0) {
		fail("Not a database: %s", dir);
		return;
	}
	clock_gettime(CLOCK_MONOTONIC, &start);
	while (flock(fd, (timeout < 0 ? LOCK_EX : LOCK_SH) | LOCK_NB) != 0) {
		if (timeout < 0 || elapsed_ms(&start) >= timeout) {
			close(fd);
			fail("Database is in use: %s", dir);
			return;
		}
		usleep(10000);
	}
	strcpy(self->path, dir);
	self->lock = fd;
	self->maxLocks = maxLocks;
	self->memPages = memPages;
	self->maxConn = maxConn;
}

void CEmbeddedDB_OpenInProcess(CEmbeddedDB *self, const wchar16 *path, const wchar16 *enginePath, int maxLocks, int memPages, int maxConn)
{
	open_db(self, path, enginePath, maxLocks, memPages, maxConn, -1);
}

void CEmbeddedDB_OpenShared(CEmbeddedDB *self, const wchar16 *path, const wchar16 *enginePath, int maxLocks, int memPages, int maxConn, int timeout)
{
	open_db(self, path, enginePath, maxLocks, memPages, maxConn, timeout < 0 ? 0 : timeout);
}

void CEmbeddedDB_Close(CEmbeddedDB *self)
{
	if (self->lock >= 0) {
		close(self->lock);
		self->lock = -1;
	}
}

void CEmbeddedDB_Shutdown(CEmbeddedDB *self)
{
	CEmbeddedDB_Close(self);
	if (self->engine) {
		dlclose(self->engine);
		self->engine = NULL;
	}
}

void CEmbeddedDB_Connect(CEmbeddedDB *self, CConnection *conn)
{
	if (self->lock < 0)
		fail("Database is not open");
	else
		conn->db = self;
}

int CConnection_GetSize(void)
{
	return sizeof(CConnection);
}

void CConnection_ctor(CConnection *self)
{
	self->db = NULL;
}

void CConnection_dtor(CConnection *self)
{
	self->db = NULL;
}

typedef void (*BULK_TRANSFER_CALLBACK)(const int *rowsWritten, const int *totalRows);

typedef struct {
	int rowsWritten;
} CBulkExportFile;

int CBulkExportFile_GetSize(void)
{
	return sizeof(CBulkExportFile);
}

void CBulkExportFile_ctor(CBulkExportFile *self)
{
	self->rowsWritten = 0;
}

void CBulkExportFile_dtor(CBulkExportFile *self)
{
	(void)self;
}

static void write_csv(FILE *out, char *row)
{
	char *field, *next, *c;
	for (field = row; field; field = next) {
		next = strchr(field, '\t');
		if (next)
			*next++ = 0;
		if (strpbrk(field, ",\"")) {
			fputc('"', out);
			for (c = field; *c; c++) {
				if (*c == '"')
					fputc('"', out);
				fputc(*c, out);
			}
			fputc('"', out);
		} else {
			fputs(field, out);
		}
		if (next)
			fputc(',', out);
	}
}

void CBulkExportFile_Export(CBulkExportFile *self, CConnection *conn, const wchar16 *table, const wchar16 *file, const wchar16 *format, BULK_TRANSFER_CALLBACK callback)
{
	char name[PATH_MAX], tablePath[2 * PATH_MAX + 8], filePath[PATH_MAX], kind[256];
	char *row = NULL;
	size_t size = 0;
	ssize_t length;
	int totalRows = 0;
	FILE *in, *out;
	if (!conn->db || conn->db->lock < 0) {
		fail("Connection is not open");
		return;
	}
	to_utf8(format, kind, sizeof kind);
	if (strcmp(kind, "csv") != 0 && strcmp(kind, "tab") != 0) {
		fail("Unknown format: %s", kind);
		return;
	}
	to_utf8(table, name, sizeof name);
	snprintf(tablePath, sizeof tablePath, "%s/%s.tbl", conn->db->path, name);
	if (!(in = fopen(tablePath, "r"))) {
		fail("Table not found: %s", name);
		return;
	}
	to_utf8(file, filePath, sizeof filePath);
	if (!(out = fopen(filePath, "w"))) {
		fclose(in);
		fail("Cannot write file: %s", filePath);
		return;
	}
	while (getline(&row, &size, in) >= 0)
		totalRows++;
	rewind(in);
	self->rowsWritten = 0;
	while ((length = getline(&row, &size, in)) >= 0) {
		if (length > 0 && row[length - 1] == '\n')
			row[length - 1] = 0;
		if (kind[0] == 'c')
			write_csv(out, row);
		else
			fputs(row, out);
		fputc('\n', out);
		self->rowsWritten++;
		if (callback)
			callback(&self->rowsWritten, &totalRows);
	}
	free(row);
	fclose(in);
	fclose(out);
}
