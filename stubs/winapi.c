/* Stand-in for the Windows DLLs that the library imports (kernel32, msvcrt, hid, setupapi), built
 * by src/Occ.csproj into one ELF file under each DLL's name. Only the functions the library calls
 * are here; what msvcrt shares with the C library (fopen, fread, open, remove, strlen ...) resolves
 * through this file's own link to libc. The device is not rebuilt: a device is two files.
 * <prefix>.in holds what the device sends, as hex bytes, one line per HID input report (a serial
 * port reads straight through the lines); each .in is read once through, across reopenings.
 * <prefix>.out gets what the library sends, one line per write. Settings: OCC_HID (prefix of the
 * USB device), OCC_HID_ID (vvvv:pppp, its ids in hex), OCC_COM<n> (prefix of the device on COM
 * port n), OCC_DRIVE (folder reported as the one logical drive). */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { FILE *in, *out; int hid, ready; unsigned char kept[48]; } device;
#define VALID(h) ((h) != NULL && (h) != (void *)-1)

/* Memory below 2 GiB, as the 32-bit build had: the library keeps addresses in ints. */
static uintptr_t next_at = 0x10000000;

void *new(unsigned size) {
	size_t len = (size + 16 + 4095) & ~(size_t)4095;
	for (;;) {
		uintptr_t at = __atomic_fetch_add(&next_at, len, __ATOMIC_SEQ_CST);
		if (at + len > 0x7fff0000) {
			next_at = 0x10000000;
			continue;
		}
		char *p = mmap((void *)at, len, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
		if (p != MAP_FAILED) {
			*(size_t *)p = len;
			return p + 16;
		}
	}
}

void delete(void *p) {
	if (p) munmap((char *)p - 16, *(size_t *)((char *)p - 16));
}

int _filelength(int fd) {
	struct stat st;
	return fstat(fd, &st) ? -1 : (int)st.st_size;
}

void Sleep(unsigned ms) { usleep(ms * 1000u); }
char *lstrcpyA(char *to, const char *from) { return strcpy(to, from); }

/* The .in files stay open so that a reopened device goes on where it stopped. */
static FILE *in_file(const char *prefix) {
	static struct { char name[512]; FILE *f; } open_ins[64];
	static int count;
	char name[512];
	snprintf(name, sizeof name, "%s.in", prefix);
	for (int i = 0; i < count; i++)
		if (!strcmp(open_ins[i].name, name)) return open_ins[i].f;
	if (count == 64) return NULL;
	strcpy(open_ins[count].name, name);
	return open_ins[count++].f = fopen(name, "r");
}

void *CreateFileA(const char *name, unsigned access, unsigned share, void *security, unsigned disposition, unsigned flags, void *template) {
	char var[32], out[512];
	const char *prefix = getenv("OCC_HID");
	int hid = strncmp(name, "\\\\.\\COM", 7) != 0;
	if (!hid) {
		snprintf(var, sizeof var, "OCC_COM%s", name + 7);
		prefix = getenv(var);
	} else if (prefix && strcmp(prefix, name)) prefix = NULL;
	if (!prefix) return (void *)-1;
	device *d = calloc(1, sizeof *d);
	snprintf(out, sizeof out, "%s.out", prefix);
	d->in = in_file(prefix);
	d->out = fopen(out, "a");
	d->hid = hid;
	return d;
}

int CloseHandle(device *d) {
	if (!VALID(d)) return 0;
	if (d->out) fclose(d->out);
	free(d);
	return 1;
}

/* HID: one line into a 9-byte report (id 0, count, up to 7 bytes), signalled at once; nothing
 * left stays pending. Serial: the bytes there are, up to n. */
int ReadFile(device *d, unsigned char *buf, unsigned n, unsigned *got, void *overlapped) {
	char line[256], *p = line;
	int b, used;
	*got = 0;
	if (!VALID(d) || !d->in) return 0;
	if (!d->hid) {
		while (*got < n && fscanf(d->in, "%x", &b) == 1) buf[(*got)++] = (unsigned char)b;
		return 1;
	}
	if (!fgets(line, sizeof line, d->in)) return 0;
	memset(buf, 0, n);
	for (; buf[1] < 7 && sscanf(p, "%x%n", &b, &used) == 1; p += used) buf[2 + buf[1]++] = (unsigned char)b;
	*got = n;
	d->ready = 1;
	return 1;
}

int WriteFile(device *d, const unsigned char *buf, unsigned n, unsigned *written, void *overlapped) {
	if (!VALID(d) || !d->out) return 0;
	if (d->hid) {
		n = buf[1];
		buf += 2;
	}
	for (unsigned i = 0; i < n; i++) fprintf(d->out, i ? " %02x" : "%02x", buf[i]);
	fputc('\n', d->out);
	fflush(d->out);
	if (written) *written = n;
	return 1;
}

unsigned WaitForSingleObject(device *d, unsigned ms) {
	if (!VALID(d)) return 0xFFFFFFFFu;
	if (d->ready) {
		d->ready = 0;
		return 0;
	}
	Sleep(ms);
	return 258;
}

int CancelIo(device *d) { return VALID(d); }
int PurgeComm(device *d, unsigned flags) { return VALID(d); }

int GetCommState(device *d, void *dcb) {
	if (!VALID(d)) return 0;
	memcpy(dcb, d->kept, 28);
	return 1;
}

int SetCommState(device *d, const void *dcb) {
	if (!VALID(d)) return 0;
	memcpy(d->kept, dcb, 28);
	return 1;
}

int SetCommTimeouts(device *d, const void *timeouts) {
	if (!VALID(d)) return 0;
	memcpy(d->kept + 28, timeouts, 20);
	return 1;
}

unsigned char HidD_SetFeature(device *d, const void *report, unsigned len) {
	if (!VALID(d)) return 0;
	memcpy(d->kept, report, len < 48 ? len : 48);
	return 1;
}

unsigned GetLogicalDriveStringsA(unsigned len, char *buf) {
	const char *drive = getenv("OCC_DRIVE");
	if (!drive || strlen(drive) + 3 > len) return 0;
	int n = snprintf(buf, len, "%s/", drive);
	buf[n + 1] = 0;
	return (unsigned)n + 1;
}

void HidD_GetHidGuid(unsigned char *guid) {
	static const unsigned char hid_guid[16] = { 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
	memcpy(guid, hid_guid, 16);
}

/* The one HID interface there is, when OCC_HID is set; its path is that prefix. */
void *SetupDiGetClassDevsA(const void *guid, const char *enumerator, void *window, unsigned flags) {
	static int devices;
	return &devices;
}

int SetupDiDestroyDeviceInfoList(void *devices) { return 1; }

int SetupDiEnumDeviceInterfaces(void *devices, void *info, const void *guid, unsigned index, void *data) {
	return index == 0 && getenv("OCC_HID") != NULL;
}

int SetupDiGetDeviceInterfaceDetailA(void *devices, void *data, char *detail, unsigned size, unsigned *required, void *info) {
	const char *path = getenv("OCC_HID");
	unsigned need = path ? 4 + (unsigned)strlen(path) + 1 : 0;
	if (required) *required = need;
	if (!path || !detail || size < need) return 0;
	strcpy(detail + 4, path);
	return 1;
}

unsigned char HidD_GetAttributes(device *d, unsigned short *attributes) {
	const char *ids = getenv("OCC_HID_ID");
	if (!VALID(d) || !ids) return 0;
	attributes[4] = 0;
	return sscanf(ids, "%hx:%hx:%hx", &attributes[2], &attributes[3], &attributes[4]) >= 2;
}
