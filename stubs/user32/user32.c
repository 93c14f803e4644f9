/* Stand-in for Windows' user32.dll, built into libuser32.so beside the programs so that Mono resolves
   DllImport("user32.dll") to it. It holds only the functions QianniuProductProbe and QianniuOrderReader call.
   The windows are those that running stand-in Qianniu clients (stubs/AliWorkbench) publish, one line each, in
   $QIANNIU_STANDIN_DIR (default /tmp/qianniu-standin)/<pid>.windows; a window goes when its process ends.
   Restored windows, the foreground window, the cursor and the wheel turned over each window are this
   process's own state. Text is UTF-16, as CharSet.Unicode marshals it. */
#define _POSIX_C_SOURCE 200809L
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_WINDOWS 64

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t dx, dy; uint32_t mouseData, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint32_t type; MOUSEINPUT mouse; } INPUT;
typedef struct { intptr_t handle; int pid, visible, minimised, x, y, width, height; char classification[256], title[256]; } Window;
typedef int (*EnumWindowProc)(intptr_t handle, intptr_t parameter);

static Window windows[MAX_WINDOWS];
static intptr_t restored[MAX_WINDOWS], wheelWindows[MAX_WINDOWS];
static int restoredCount, wheelCount, wheels[MAX_WINDOWS];
static intptr_t foreground;
static POINT cursor;

static int Load(void) {
  const char *setting = getenv("QIANNIU_STANDIN_DIR"), *directory = setting && *setting ? setting : "/tmp/qianniu-standin";
  char path[4096], line[8192];
  struct dirent *entry;
  int count = 0;
  DIR *folder = opendir(directory);
  if (!folder) return 0;
  while ((entry = readdir(folder)) && count < MAX_WINDOWS) {
    size_t length = strlen(entry->d_name);
    if (length < 9 || strcmp(entry->d_name + length - 8, ".windows")) continue;
    snprintf(path, sizeof path, "%s/%s", directory, entry->d_name);
    FILE *file = fopen(path, "r");
    if (!file) continue;
    while (count < MAX_WINDOWS && fgets(line, sizeof line, file)) {
      Window *window = &windows[count];
      long long handle;
      if (sscanf(line, "%lld\t%d\t%d\t%d\t%d\t%d\t%d\t%d\t%255[^\t]\t%255[^\t\n]", &handle, &window->pid, &window->visible, &window->minimised,
          &window->x, &window->y, &window->width, &window->height, window->classification, window->title) != 10) continue;
      if (kill(window->pid, 0) != 0 && errno != EPERM) continue;
      window->handle = (intptr_t)handle;
      for (int index = 0; index < restoredCount; index++) if (restored[index] == window->handle) window->minimised = 0;
      count++;
    }
    fclose(file);
  }
  closedir(folder);
  return count;
}

static Window *Find(intptr_t handle) {
  int count = Load();
  for (int index = 0; index < count; index++) if (windows[index].handle == handle) return &windows[index];
  return NULL;
}

static int Copy(const char *text, uint16_t *buffer, int maximum) {
  const unsigned char *next = (const unsigned char *)text;
  int length = 0;
  if (!buffer || maximum <= 0) return 0;
  while (*next && length < maximum - 1) {
    uint32_t code = *next++;
    int more = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
    code &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
    while (more-- > 0 && (*next & 0xC0) == 0x80) code = (code << 6) | (*next++ & 0x3F);
    if (code >= 0x10000) {
      if (length + 2 > maximum - 1) break;
      code -= 0x10000;
      buffer[length++] = (uint16_t)(0xD800 | (code >> 10));
      buffer[length++] = (uint16_t)(0xDC00 | (code & 0x3FF));
    } else {
      buffer[length++] = (uint16_t)code;
    }
  }
  buffer[length] = 0;
  return length;
}

static int Contains(const Window *window, POINT point) {
  return window->visible && !window->minimised && point.x >= window->x && point.y >= window->y && point.x < window->x + window->width && point.y < window->y + window->height;
}

int EnumWindows(EnumWindowProc callback, intptr_t parameter) {
  int count = Load();
  intptr_t handles[MAX_WINDOWS];
  for (int index = 0; index < count; index++) handles[index] = windows[index].handle;
  for (int index = 0; index < count; index++) if (!callback(handles[index], parameter)) break;
  return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t handle, uint32_t *processId) {
  Window *window = Find(handle);
  if (processId) *processId = window ? (uint32_t)window->pid : 0;
  return window ? (uint32_t)window->pid : 0;
}

int IsWindowVisible(intptr_t handle) { Window *window = Find(handle); return window && window->visible; }
int IsIconic(intptr_t handle) { Window *window = Find(handle); return window && window->minimised; }

int GetClassName(intptr_t handle, uint16_t *text, int maximum) {
  Window *window = Find(handle);
  return window ? Copy(window->classification, text, maximum) : 0;
}

int GetWindowText(intptr_t handle, uint16_t *text, int maximum) {
  Window *window = Find(handle);
  return window ? Copy(window->title, text, maximum) : 0;
}

int ShowWindow(intptr_t handle, int command) {
  Window *window = Find(handle);
  if (!window) return 0;
  if (command == 9 && restoredCount < MAX_WINDOWS) restored[restoredCount++] = handle;
  return window->visible;
}

int ShowWindowAsync(intptr_t handle, int command) { return Find(handle) ? (ShowWindow(handle, command), 1) : 0; }

int SetForegroundWindow(intptr_t handle) {
  Window *window = Find(handle);
  if (!window || !window->visible) return 0;
  foreground = handle;
  return 1;
}

intptr_t GetForegroundWindow(void) { return foreground && Find(foreground) ? foreground : 0; }
int SetCursorPos(int x, int y) { cursor.x = x; cursor.y = y; return 1; }

int GetCursorPos(POINT *point) {
  if (!point) return 0;
  *point = cursor;
  return 1;
}

/* Clicks land nowhere: the stand-in's controls are reached through their Invoke pattern. */
void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t data, uintptr_t extra) { (void)flags; (void)dx; (void)dy; (void)data; (void)extra; }

intptr_t WindowFromPoint(POINT point) {
  int count = Load();
  for (int index = 0; index < count; index++) if (windows[index].handle == foreground && Contains(&windows[index], point)) return foreground;
  for (int index = 0; index < count; index++) if (Contains(&windows[index], point)) return windows[index].handle;
  return 0;
}

intptr_t GetAncestor(intptr_t handle, uint32_t flags) { (void)flags; return Find(handle) ? handle : 0; }

uint32_t SendInput(uint32_t count, INPUT *inputs, int size) {
  if (size != (int)sizeof(INPUT)) return 0;
  for (uint32_t index = 0; index < count; index++) {
    if (inputs[index].type != 0 || !(inputs[index].mouse.flags & 0x0800)) continue;
    intptr_t handle = WindowFromPoint(cursor);
    int slot = 0;
    if (!handle) continue;
    while (slot < wheelCount && wheelWindows[slot] != handle) slot++;
    if (slot == wheelCount && wheelCount < MAX_WINDOWS) { wheelWindows[wheelCount] = handle; wheels[wheelCount++] = 0; }
    if (slot < wheelCount) wheels[slot] += (int32_t)inputs[index].mouse.mouseData;
  }
  return count;
}

int SetProcessDPIAware(void) { return 1; }

/* Tells the UI Automation stand-in how far the wheel has turned over a window in this process. */
int QianniuStandInWheel(intptr_t handle) {
  for (int index = 0; index < wheelCount; index++) if (wheelWindows[index] == handle) return wheels[index];
  return 0;
}
