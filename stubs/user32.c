/* Stand-in for user32.dll, which can't be had here. SendInput stands for the window that has focus:
 * it appends the character of each Unicode key down as UTF-8 to the file named by the setting
 * MYANBOARD_TYPED, or to standard output where that is unset. ShowWindow does nothing. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 2
#define KEYEVENTF_UNICODE 4

/* Program.INPUT's layout: the union is as large as MOUSEINPUT. */
typedef struct
{
    uint16_t wVk, wScan;
    uint32_t dwFlags, time;
    void *dwExtraInfo;
} KEYBDINPUT;
typedef struct
{
    int32_t dx, dy;
    uint32_t mouseData, dwFlags, time;
    void *dwExtraInfo;
} MOUSEINPUT;
typedef struct
{
    uint32_t type;
    union { MOUSEINPUT mi; KEYBDINPUT ki; } u;
} INPUT;

int ShowWindow(void *hWnd, int cmd) { return 1; }

uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    const char *path = getenv("MYANBOARD_TYPED");
    FILE *out = path ? fopen(path, "ab") : stdout;
    if (!out) return 0;
    for (uint32_t i = 0; i < count; i++)
    {
        const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
        if (in->type != INPUT_KEYBOARD || (in->u.ki.dwFlags & (KEYEVENTF_UNICODE | KEYEVENTF_KEYUP)) != KEYEVENTF_UNICODE) continue;
        unsigned c = in->u.ki.wScan;
        if (c < 0x80) fputc(c, out);
        else if (c < 0x800) fprintf(out, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else fprintf(out, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    if (path) fclose(out); else fflush(out);
    return count;
}
