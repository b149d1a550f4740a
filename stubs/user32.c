/*
 * Stand-in for the host of the hotkey helper: the parts of Windows that it calls (user32.dll's
 * raw input, PostMessage and key state, wtsapi32.dll's session notification) and the keyboard.
 * Mono loads it as libuser32.so, and libwtsapi32.so is a link to it, so both share one state.
 * Messages reach the window through Mono's X11 driver, as the ClientMessage that its own
 * PostMessage sends. The keyboard and the session are the FIFO that STUB_KEYBOARD names, read
 * once a keyboard target is registered, a line each:
 *   down <scan>, up <scan>   a set-1 scan code in hex (1d, e01d, 32), posted as WM_INPUT
 *   lock, unlock             WM_WTSSESSION_CHANGE 7 or 8 to the session window
 *   device                   WM_INPUT_DEVICE_CHANGE to a target that asked for it
 */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    uint16_t page;
    uint16_t usage;
    uint32_t flags;
    uintptr_t target;
} Device;

typedef struct
{
    uint32_t type;
    uint32_t size;
    uintptr_t device;
    uintptr_t wparam;
} Header;

typedef struct
{
    uint16_t make;
    uint16_t flags;
    uint16_t reserved;
    uint16_t vkey;
    uint32_t message;
    uint32_t extra;
} Keyboard;

// Inputs wait in a ring until the window reads them; an input's handle is its number from 1.
#define RING 256

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static Atom postAtom;
static uintptr_t target;
static int notify;
static int feeding;
static uintptr_t sessionWindow;
static Keyboard inputs[RING];
static uintptr_t posted;
// Keys held now, by prefix (none, E0, E1) and make code.
static unsigned char held[3][256];
// MapVirtualKeyEx type 3: the left and right virtual keys of the modifiers, by scan code.
static const uint32_t modifiers[8][2] =
{
    { 0x1d, 0xa2 }, { 0xe01d, 0xa3 }, { 0x38, 0xa4 }, { 0xe038, 0xa5 },
    { 0x2a, 0xa0 }, { 0x36, 0xa1 }, { 0xe05b, 0x5b }, { 0xe05c, 0x5c }
};

static uint32_t VirtualKey(uint32_t scan)
{
    int index;
    for (index = 0; index < 8; index++)
    {
        if (modifiers[index][0] == scan)
        {
            return modifiers[index][1];
        }
    }
    return 0;
}

static int Prefix(uint32_t scan)
{
    return (scan >> 8) == 0xe0 ? 1 : (scan >> 8) == 0xe1 ? 2 : 0;
}

int PostMessage(uintptr_t window, uint32_t message, uintptr_t wparam, uintptr_t lparam)
{
    XEvent event;
    int sent = 0;
    pthread_mutex_lock(&mutex);
    if (display == NULL)
    {
        display = XOpenDisplay(NULL);
        if (display != NULL)
        {
            postAtom = XInternAtom(display, "_SWF_PostMessageAtom", False);
        }
    }
    if (display != NULL && window != 0)
    {
        memset(&event, 0, sizeof(event));
        event.xclient.type = ClientMessage;
        event.xclient.window = window;
        event.xclient.message_type = postAtom;
        event.xclient.format = 32;
        event.xclient.data.l[0] = window;
        event.xclient.data.l[1] = message;
        event.xclient.data.l[2] = wparam;
        event.xclient.data.l[3] = lparam;
        sent = XSendEvent(display, window, False, 0, &event) != 0;
        XFlush(display);
    }
    pthread_mutex_unlock(&mutex);
    return sent;
}

static void Press(uint32_t scan, int released)
{
    int prefix = Prefix(scan);
    Keyboard key;
    uintptr_t window;
    uintptr_t handle;
    memset(&key, 0, sizeof(key));
    key.make = scan & 0xff;
    key.flags = (released ? 1 : 0) | (prefix == 1 ? 2 : 0) | (prefix == 2 ? 4 : 0);
    key.vkey = VirtualKey(scan);
    key.message = released ? 0x101 : 0x100;
    pthread_mutex_lock(&mutex);
    held[prefix][scan & 0xff] = !released;
    inputs[posted % RING] = key;
    handle = ++posted;
    window = target;
    pthread_mutex_unlock(&mutex);
    PostMessage(window, 0x00ff, 0, handle);
}

static void *Feed(void *unused)
{
    char line[64];
    char word[16];
    unsigned int scan;
    uintptr_t session;
    uintptr_t device;
    // Opened for reading and writing, so that the FIFO doesn't end when a writer closes it.
    FILE *file = fopen(getenv("STUB_KEYBOARD"), "r+");
    while (file != NULL && fgets(line, sizeof(line), file) != NULL)
    {
        scan = 0;
        if (sscanf(line, "%15s %x", word, &scan) < 1)
        {
            continue;
        }
        pthread_mutex_lock(&mutex);
        session = sessionWindow;
        device = notify ? target : 0;
        pthread_mutex_unlock(&mutex);
        if (strcmp(word, "down") == 0 || strcmp(word, "up") == 0)
        {
            Press(scan, word[0] == 'u');
        }
        else if (strcmp(word, "lock") == 0 || strcmp(word, "unlock") == 0)
        {
            PostMessage(session, 0x02b1, word[0] == 'l' ? 7 : 8, 1);
        }
        else if (strcmp(word, "device") == 0)
        {
            PostMessage(device, 0x00fe, 1, 1);
        }
    }
    return NULL;
}

int RegisterRawInputDevices(Device *devices, uint32_t count, uint32_t size)
{
    pthread_t thread;
    uint32_t index;
    pthread_mutex_lock(&mutex);
    for (index = 0; index < count; index++)
    {
        // RIDEV_REMOVE (1) drops the target; DEVNOTIFY (0x2000) asks for device changes.
        target = (devices[index].flags & 1) ? 0 : devices[index].target;
        notify = (devices[index].flags & 0x2000) != 0;
    }
    if (target != 0 && !feeding && getenv("STUB_KEYBOARD") != NULL)
    {
        feeding = pthread_create(&thread, NULL, Feed, NULL) == 0;
    }
    pthread_mutex_unlock(&mutex);
    return 1;
}

uint32_t GetRawInputData(uintptr_t input, uint32_t command, void *data, uint32_t *size,
    uint32_t headerSize)
{
    Header header;
    uint32_t needed = sizeof(Header) + sizeof(Keyboard);
    uint32_t result = (uint32_t)-1;
    pthread_mutex_lock(&mutex);
    // RID_INPUT of a handle still in the ring, with the header size that Windows expects.
    if (command == 0x10000003 && headerSize == sizeof(Header) && input != 0 && input <= posted &&
        posted - input < RING)
    {
        if (data == NULL)
        {
            *size = needed;
            result = 0;
        }
        else if (*size >= needed)
        {
            memset(&header, 0, sizeof(header));
            header.type = 1;
            header.size = needed;
            header.device = 1;
            memcpy(data, &header, sizeof(header));
            memcpy((char *)data + sizeof(header), &inputs[(input - 1) % RING], sizeof(Keyboard));
            result = needed;
        }
    }
    pthread_mutex_unlock(&mutex);
    return result;
}

short GetAsyncKeyState(int key)
{
    short state = 0;
    uint32_t scan;
    int index;
    pthread_mutex_lock(&mutex);
    for (index = 0; index < 8; index++)
    {
        scan = modifiers[index][0];
        if ((int)modifiers[index][1] == key && held[Prefix(scan)][scan & 0xff])
        {
            state = (short)0x8000;
        }
    }
    pthread_mutex_unlock(&mutex);
    return state;
}

uint32_t MapVirtualKeyEx(uint32_t code, uint32_t type, uintptr_t layout)
{
    return type == 3 ? VirtualKey(code) : 0;
}

uintptr_t GetKeyboardLayout(uint32_t thread)
{
    return 0x04090409;
}

uintptr_t GetForegroundWindow(void)
{
    return 1;
}

uint32_t GetWindowThreadProcessId(uintptr_t window, uint32_t *process)
{
    *process = 1;
    return 1;
}

int WTSRegisterSessionNotification(uintptr_t window, uint32_t flags)
{
    pthread_mutex_lock(&mutex);
    sessionWindow = window;
    pthread_mutex_unlock(&mutex);
    return 1;
}

int WTSUnRegisterSessionNotification(uintptr_t window)
{
    pthread_mutex_lock(&mutex);
    sessionWindow = 0;
    pthread_mutex_unlock(&mutex);
    return 1;
}
