/* Stand-in for user32.dll (Windows API) under Mono on Linux: the three calls Diagnost.exe declares
   (RegisterWindowMessage, SendMessage, PostMessage). Mono maps "user32.dll" to libMonoSupportW.so,
   which lacks RegisterWindowMessage, so BackupApp's static constructor would throw. Built as
   libuser32.so beside Diagnost.exe, the first name Mono probes there for a DllImport of "user32.dll".
   There is no Win32 window manager behind it: messages are not delivered. */
#include <stdint.h>

/* Same name -> same id (0xC000..0xFFFF) in every process, compared without case, as the real call does;
   an empty name fails with 0. */
unsigned int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    if (name == 0 || name[0] == 0) return 0;
    for (; *name; name++) {
        uint16_t c = *name;
        if (c >= 'A' && c <= 'Z') c = (uint16_t)(c + 32);
        h = (h ^ (c & 0xFF)) * 16777619u;
        h = (h ^ (c >> 8)) * 16777619u;
    }
    return 0xC000u + (h % 0x4000u);
}

/* No Win32 window receives the message: the result is 0, as for a message nobody handled. */
intptr_t SendMessageA(void *hwnd, int msg, int wParam, int lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

/* Nothing to post to: FALSE, as the real call returns when the message could not be posted. */
int PostMessageA(void *hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}
