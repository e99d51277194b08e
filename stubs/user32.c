/*
 * stubs/user32.c: a stand-in for the main window of Winamp, the Windows program that
 * LANamp's server plays its songs on. Built by stubs/lan into libuser32.so, which Mono
 * loads for "user32.dll". Its window ("Winamp v1.x") is there while a process named
 * winamp (stubs/winamp) runs; it keeps the files appended to its playlist, plays the
 * first one silently for file size / 16000 s (128 kbit/s), and answers from the clock.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define WM_USER 0x400
#define WM_COPYDATA 0x4A
#define WM_COMMAND 0x111

typedef struct { intptr_t dwData; int32_t cbData; void *lpData; } COPYDATASTRUCT;

static char files[256][1024];
static int count;
static int playing;
static double started, length;

static double now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec + t.tv_nsec / 1e9;
}

static int winamp_runs(void)
{
	char path[300], comm[64];
	struct dirent *entry;
	int found = 0;
	DIR *proc = opendir("/proc");
	while (proc && !found && (entry = readdir(proc))) {
		snprintf(path, sizeof path, "/proc/%s/comm", entry->d_name);
		FILE *f = fopen(path, "r");
		if (f && fgets(comm, sizeof comm, f))
			found = strcmp(comm, "winamp\n") == 0;
		if (f)
			fclose(f);
	}
	if (proc)
		closedir(proc);
	return found;
}

static int is_playing(void)
{
	if (playing && now() - started >= length)
		playing = 0;
	return playing;
}

void *FindWindow(const char *class_name, const char *window_name)
{
	(void)window_name;
	if (class_name && strcmp(class_name, "Winamp v1.x") == 0 && winamp_runs())
		return (void *)1;
	count = playing = 0;
	return NULL;
}

intptr_t SendMessage(void *window, int32_t msg, intptr_t wparam, intptr_t lparam)
{
	struct stat st;
	(void)window;
	if (msg == WM_COPYDATA) {
		COPYDATASTRUCT *data = (COPYDATASTRUCT *)lparam;
		if (data->dwData == 100 && count < 256)
			snprintf(files[count++], sizeof files[0], "%s", (const char *)data->lpData);
		return 1;
	}
	if (msg == WM_COMMAND && wparam == 40147)
		playing = 0;
	if (msg != WM_USER)
		return 0;
	switch (lparam) {
	case 0:		/* IPC_GETVERSION: 5.66 */
		return 0x5066;
	case 101:	/* IPC_DELETE */
		count = playing = 0;
		return 0;
	case 102:	/* IPC_STARTPLAY */
		if (count > 0 && stat(files[0], &st) == 0) {
			length = st.st_size / 16000.0;
			started = now();
			playing = 1;
		}
		return 0;
	case 104:	/* IPC_ISPLAYING */
		return is_playing();
	case 105:	/* IPC_GETOUTPUTTIME */
		if (wparam == 1)
			return count > 0 ? (intptr_t)length : -1;
		return is_playing() ? (intptr_t)((now() - started) * 1000) : 0;
	}
	return 0;
}

int32_t GetWindowText(void *window, char *text, int32_t size)
{
	char name[1024];
	(void)window;
	if (count == 0)
		return snprintf(text, size, "Winamp 5.66");
	const char *base = strrchr(files[0], '/');
	snprintf(name, sizeof name, "%s", base ? base + 1 : files[0]);
	char *dot = strrchr(name, '.');
	if (dot)
		*dot = '\0';
	return snprintf(text, size, "1. %s - Winamp", name);
}
