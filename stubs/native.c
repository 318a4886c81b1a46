/* Plain stand-in for the user32, dwmapi and winmm entry points that iClippy calls,
   for where Windows is absent. Each answers as Windows does when the call has no
   effect: hotkeys and listeners register, there is no foreground window, window
   attributes are not supported, and MCI has no audio device. App.config maps the
   three DLL names here. */
#include <stdint.h>

typedef void *HWND;

uint32_t GetClipboardSequenceNumber(void) { return 0; }
int AddClipboardFormatListener(HWND window) { return 1; }
int RemoveClipboardFormatListener(HWND window) { return 1; }
int RegisterHotKey(HWND window, int id, uint32_t modifiers, uint32_t key) { return 1; }
int UnregisterHotKey(HWND window, int id) { return 1; }
HWND GetForegroundWindow(void) { return 0; }
int SetForegroundWindow(HWND window) { return 0; }
int SetWindowDisplayAffinity(HWND window, uint32_t affinity) { return 1; }
int PostMessageW(HWND window, uint32_t message, intptr_t w, intptr_t l) { return 1; }
int PostMessage(HWND window, uint32_t message, intptr_t w, intptr_t l) { return 1; }

/* Registered messages are 0xC000-0xFFFF, the same number for the same name. */
uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 5381;
    while (*name) hash = hash * 33 + *name++;
    return 0xC000 + hash % 0x4000;
}
uint32_t RegisterWindowMessage(const uint16_t *name) { return RegisterWindowMessageW(name); }

int32_t DwmSetWindowAttribute(HWND window, uint32_t attribute, const void *value, uint32_t size) { return (int32_t)0x80070057; /* E_INVALIDARG */ }

/* MCIERR_INVALID_DEVICE_NAME: no audio device can be opened. */
uint32_t mciSendStringW(const uint16_t *command, uint16_t *result, uint32_t length, HWND callback) { return 263; }
uint32_t mciSendString(const uint16_t *command, uint16_t *result, uint32_t length, HWND callback) { return 263; }
