/*
 * Stand-in for the Windows host under Mono: the kernel32, user32, advapi32 and msi.dll calls that
 * setup.exe and MelraVia.exe make, mapped to this library by the dllmap in each exe's .config.
 * There is no desktop shell, no process token and no Windows Installer here. The installer part
 * does plain work from its input: it opens the package, reports CommonData, ActionStart and
 * Progress records to the handler that MsiSetExternalUIRecord keeps, stops with 1602 when the
 * handler answers 2, and records the package's ProductCode as installed. The service manager
 * reports the state held in WINAPI_STUB_SERVICE ("state pid"); unset means no service.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int (*Handler)(void *context, unsigned int message, unsigned int record);

/* kernel32, user32, advapi32 */

int SetDefaultDllDirectories(unsigned int flags) { return 1; }
void *GetShellWindow(void) { return NULL; }
unsigned int GetWindowThreadProcessId(void *window, unsigned int *pid) { return 0; }
void *OpenProcess(unsigned int access, int inherit, int pid) { return NULL; }
int CloseHandle(void *handle) { return 1; }
int OpenProcessToken(void *process, unsigned int access, void **token) { return 0; }

int GetNamedPipeServerProcessId(intptr_t pipe, int *pid)
{
	struct ucred peer;
	socklen_t size = sizeof peer;
	if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return 0;
	*pid = peer.pid;
	return 1;
}

void *OpenSCManager(const wchar16 *host, const wchar16 *db, int access) { return (void *)1; }
void *OpenService(void *manager, const wchar16 *name, int access) { return getenv("WINAPI_STUB_SERVICE") ? (void *)2 : NULL; }
int CloseServiceHandle(void *handle) { return 1; }

int QueryServiceStatusEx(void *service, int level, int *info, int size, int *needed)
{
	const char *held = getenv("WINAPI_STUB_SERVICE");
	*needed = 36;
	if (!held || size < 36) return 0;
	memset(info, 0, 36);
	info[0] = 16;
	sscanf(held, "%d %d", &info[1], &info[7]);
	return 1;
}

/* msi: records are small handles into one table */

enum { Records = 16, Fields = 4 };
static struct { int used; int number[Fields + 1]; char text[Fields + 1][128]; } records[Records];
static Handler handler;
static unsigned int filter;
static void *context;
static int ui = 1;
static char installed[8][64];
/* The properties of the last install, for the tests. */
static char last[1024];
const char *LastInstallProperties(void) { return last; }

static void narrow(const wchar16 *wide, char *out, size_t size)
{
	size_t n = 0;
	for (; wide && *wide && n + 1 < size; wide++) out[n++] = *wide < 128 ? (char)*wide : '?';
	out[n] = 0;
}

int MsiSetInternalUI(int level, void *parent) { int previous = ui; ui = level; return previous; }

int MsiSetExternalUIRecord(Handler next, unsigned int mask, void *data, Handler *previous)
{
	if (previous) *previous = handler;
	handler = next;
	filter = mask;
	context = data;
	return 0;
}

int MsiRecordGetInteger(unsigned int record, unsigned int field)
{
	return record < Records && records[record].used && field <= Fields ? records[record].number[field] : -0x80000000;
}

int MsiRecordGetString(unsigned int record, unsigned int field, wchar16 *value, unsigned int *length)
{
	if (record >= Records || !records[record].used || field > Fields) return 6;
	const char *text = records[record].text[field];
	unsigned int n = strlen(text), i;
	if (*length <= n) { *length = n; return 234; }
	for (i = 0; i <= n; i++) value[i] = (unsigned char)text[i];
	*length = n;
	return 0;
}

/* Sends one record of the given type when the filter selects it; returns the handler's answer. */
static int report(unsigned int type, const char *text, int first, int second)
{
	if (!handler || !(filter & (1u << type))) return 0;
	unsigned int record = 1;
	while (record < Records && records[record].used) record++;
	if (record == Records) return 0;
	memset(&records[record], 0, sizeof records[record]);
	records[record].used = 1;
	if (text) snprintf(records[record].text[1], 128, "%s", text);
	else records[record].number[1] = first;
	records[record].number[2] = second;
	int answer = handler(context, type << 24, record);
	records[record].used = 0;
	return answer;
}

int MsiQueryProductState(const wchar16 *product)
{
	char code[64];
	narrow(product, code, sizeof code);
	for (int i = 0; i < 8; i++)
		if (installed[i][0] && strcmp(installed[i], code) == 0) return 5;
	return -1;
}

static const char *actions[] = { "FindRelatedProducts", "AppSearch", "LaunchConditions", "InstallInitialize",
	"InstallFiles", "InstallServices", "StartServices", "InstallFinalize" };

int MsiInstallProduct(const wchar16 *package, const wchar16 *properties)
{
	char path[4096], line[256], code[64] = "";
	narrow(package, path, sizeof path);
	FILE *file = fopen(path, "rb");
	if (!file) return 1619;
	while (fgets(line, sizeof line, file))
		if (sscanf(line, "ProductCode=%63s", code) == 1) break;
	fclose(file);
	if (!code[0]) return 1620;
	report(0x0B, NULL, 2, 1);
	/* Each action takes a moment, as a real install does, so a cancel can arrive during it. The
	 * pause resumes after the signals that Mono's runtime sends to its threads. */
	for (int i = 0; i < 8; i++)
	{
		struct timespec pause = { 0, 200000000 };
		while (nanosleep(&pause, &pause) == -1 && errno == EINTR);
		if (report(0x08, actions[i], 0, 0) == 2 || report(0x0A, NULL, 2, i + 1) == 2) return 1602;
	}
	for (int i = 0; i < 8; i++)
		if (!installed[i][0] || strcmp(installed[i], code) == 0) { strcpy(installed[i], code); break; }
	narrow(properties, last, sizeof last);
	return 0;
}
