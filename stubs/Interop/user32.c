/* Stand-in for the four user32.dll calls the add-in makes, for Mono on Linux, where it is found
 * as libuser32.so next to OneNoteSearch.dll. Hot keys are kept in a table; FindHotKey is this
 * stand-in's own export, through which the stand-in host learns which window holds a pressed
 * combination, so it can post WM_HOTKEY there as Windows would. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <sys/types.h>
#include <unistd.h>

#define MAX_HOTKEYS 64

typedef struct { void *hwnd; int id; int modifiers; int vk; } hotkey;

static hotkey table[MAX_HOTKEYS];
static int count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int find(int modifiers, int vk)
{
    for (int i = 0; i < count; i++)
        if (table[i].modifiers == modifiers && table[i].vk == vk) return i;
    return -1;
}

/* Refuses a combination that another window or id already holds, as Windows does. */
int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    int held = find((int)modifiers, (int)vk);
    if (hwnd != NULL && (held < 0 || (table[held].hwnd == hwnd && table[held].id == id)))
    {
        int slot = held;
        for (int i = 0; slot < 0 && i < count; i++)
            if (table[i].hwnd == hwnd && table[i].id == id) slot = i;
        if (slot < 0 && count < MAX_HOTKEYS) slot = count++;
        if (slot >= 0)
        {
            table[slot] = (hotkey){ hwnd, id, (int)modifiers, (int)vk };
            ok = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count; i++)
    {
        if (table[i].hwnd == hwnd && table[i].id == id)
        {
            table[i] = table[--count];
            ok = 1;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Window handles are Mono's own; any non-null handle counts as a live window. */
int IsWindow(void *hwnd)
{
    return hwnd != NULL;
}

/* Every window here belongs to this process. */
unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *processId)
{
    if (hwnd == NULL) return 0;
    if (processId != NULL) *processId = (unsigned int)getpid();
    return (unsigned int)gettid();
}

int FindHotKey(int modifiers, int vk, void **hwnd, int *id)
{
    pthread_mutex_lock(&lock);
    int held = find(modifiers, vk);
    if (held >= 0)
    {
        *hwnd = table[held].hwnd;
        *id = table[held].id;
    }
    pthread_mutex_unlock(&lock);
    return held >= 0;
}
