/* Stand-in for the GarveDex native driver (Obbetec.Data.GarveDexNative.*.dll)
   and its embedded engine (Obbetec.Data.ObbetecEmbeddedDBNative.*.dll), which
   can't be had here. Built by the library's build as one 64-bit shared library
   and embedded as both. Each function is exported under the name of the C#
   method that calls it, without _x64; Obbetec.Data.GarveDex.dll.config maps
   the decorated EntryPoints to these names. Strings arrive as UTF-16; a call
   that fails writes its message into the buffer given by SetExceptionHandler.
   A database is a folder holding a marker file; a table is <table>.tbl in it,
   one row a line, fields separated by tabs. The stress client sends its
   command to a server (garvedex-server.c) as a line and counts OK replies. */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <netdb.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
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

typedef void (*STRESS_STATS_CALLBACK)(int exec_sec, int error_sec, void *userData);

typedef struct {
	int concurrentThreads, port, callbackFreq, totalQueries, totalSeconds;
	char server[256], *line;
	STRESS_STATS_CALLBACK callback;
	void *userData;
	pthread_mutex_t mutex;
	int issued, executions, errors, running, stop; /* under mutex */
	int reportedExecutions, reportedErrors; /* the thread that called Start only */
	struct timespec reported;
} CStressClient;

int StressClient_GetSize(void)
{
	return sizeof(CStressClient);
}

void StressClient_ctor(CStressClient *self)
{
	memset(self, 0, sizeof *self);
	pthread_mutex_init(&self->mutex, NULL);
}

void StressClient_dtor(CStressClient *self)
{
	free(self->line);
	pthread_mutex_destroy(&self->mutex);
}

void StressClient_SetAttributes(CStressClient *self, int concurrentThreads, const wchar16 *server, int port, int isProcedure, const wchar16 *cmd, int callbackFreq, int totalQueries, int totalSeconds, STRESS_STATS_CALLBACK callback, void *userData)
{
	char command[4096];
	self->concurrentThreads = concurrentThreads;
	to_utf8(server, self->server, sizeof self->server);
	self->port = port;
	to_utf8(cmd, command, sizeof command);
	free(self->line);
	self->line = malloc(strlen(command) + 7);
	sprintf(self->line, "%s%s\n", isProcedure ? "CALL " : "", command);
	self->callbackFreq = callbackFreq;
	self->totalQueries = totalQueries;
	self->totalSeconds = totalSeconds;
	self->callback = callback;
	self->userData = userData;
}

static int connect_to(CStressClient *self)
{
	struct addrinfo hints, *found;
	char port[16];
	int fd;
	memset(&hints, 0, sizeof hints);
	hints.ai_socktype = SOCK_STREAM;
	snprintf(port, sizeof port, "%d", self->port);
	if (getaddrinfo(self->server, port, &hints, &found) != 0)
		return -1;
	fd = socket(found->ai_family, SOCK_STREAM, 0);
	if (fd >= 0 && connect(fd, found->ai_addr, found->ai_addrlen) != 0) {
		close(fd);
		fd = -1;
	}
	freeaddrinfo(found);
	return fd;
}

/* 1 for an OK reply, 0 for another reply, -1 when the connection failed. */
static int query(CStressClient *self, int fd)
{
	char reply[256];
	size_t n = 0;
	char c;
	if (send(fd, self->line, strlen(self->line), MSG_NOSIGNAL) != (ssize_t)strlen(self->line))
		return -1;
	while (1) {
		if (recv(fd, &c, 1, 0) != 1)
			return -1;
		if (c == '\n')
			break;
		if (n < sizeof reply - 1)
			reply[n++] = c;
	}
	if (n > 0 && reply[n - 1] == '\r')
		n--;
	reply[n] = 0;
	return strcmp(reply, "OK") == 0;
}

static int take_query(CStressClient *self)
{
	int go;
	pthread_mutex_lock(&self->mutex);
	go = !self->stop && (self->totalQueries <= 0 || self->issued < self->totalQueries);
	if (go)
		self->issued++;
	pthread_mutex_unlock(&self->mutex);
	return go;
}

static void *worker(void *arg)
{
	CStressClient *self = arg;
	int fd = -1, result;
	while (take_query(self)) {
		if (fd < 0)
			fd = connect_to(self);
		result = fd < 0 ? -1 : query(self, fd);
		if (result < 0 && fd >= 0) {
			close(fd);
			fd = -1;
		}
		pthread_mutex_lock(&self->mutex);
		if (result > 0)
			self->executions++;
		else
			self->errors++;
		pthread_mutex_unlock(&self->mutex);
	}
	if (fd >= 0)
		close(fd);
	pthread_mutex_lock(&self->mutex);
	self->running--;
	pthread_mutex_unlock(&self->mutex);
	return NULL;
}

/* Calls back with executions and errors per second since the last report. */
static void report(CStressClient *self)
{
	long ms = elapsed_ms(&self->reported);
	int executions, errors;
	if (ms < 1)
		ms = 1;
	pthread_mutex_lock(&self->mutex);
	executions = self->executions - self->reportedExecutions;
	errors = self->errors - self->reportedErrors;
	self->reportedExecutions = self->executions;
	self->reportedErrors = self->errors;
	pthread_mutex_unlock(&self->mutex);
	clock_gettime(CLOCK_MONOTONIC, &self->reported);
	if (self->callback)
		self->callback((int)(executions * 1000L / ms), (int)(errors * 1000L / ms), self->userData);
}

void StressClient_Start(CStressClient *self)
{
	int count = self->concurrentThreads > 0 ? self->concurrentThreads : 0;
	pthread_t *threads = calloc(count + 1, sizeof *threads);
	struct timespec start;
	int i, running;
	self->issued = self->executions = self->errors = self->stop = 0;
	self->reportedExecutions = self->reportedErrors = 0;
	self->running = count;
	clock_gettime(CLOCK_MONOTONIC, &start);
	self->reported = start;
	for (i = 0; i < count; i++) {
		if (pthread_create(&threads[i], NULL, worker, self) != 0) {
			pthread_mutex_lock(&self->mutex);
			self->running -= count - i;
			pthread_mutex_unlock(&self->mutex);
			count = i;
		}
	}
	do {
		usleep(10000);
		pthread_mutex_lock(&self->mutex);
		if (self->totalSeconds > 0 && elapsed_ms(&start) >= self->totalSeconds * 1000L)
			self->stop = 1;
		running = self->running;
		pthread_mutex_unlock(&self->mutex);
		if (running && self->callbackFreq > 0 && elapsed_ms(&self->reported) >= self->callbackFreq * 1000L)
			report(self);
	} while (running);
	for (i = 0; i < count; i++)
		pthread_join(threads[i], NULL);
	free(threads);
	report(self);
}

void StressClient_Cancel(CStressClient *self)
{
	pthread_mutex_lock(&self->mutex);
	self->stop = 1;
	pthread_mutex_unlock(&self->mutex);
}
