/*
 * Stand-in for coredll.dll, the Windows CE system library. Built as libcoredll.so beside
 * callaNix.exe, where Mono finds it for DllImport("coredll.dll"). Each entry point the code
 * imports does the plainest thing that lets the code run: there is no Windows CE shell here.
 */
#include <stdint.h>
#include <stddef.h>

typedef void *HANDLE;

/* The module handle of the running program: any non-null value stands for it. */
HANDLE GetModuleHandleW(const void *moduleName)
{
    (void)moduleName;
    return (HANDLE)(intptr_t)0x10000;
}

/* An icon handle: the resource id itself stands for the icon. */
HANDLE LoadIcon(HANDLE hInstance, uint32_t icon)
{
    (void)hInstance;
    return (HANDLE)(intptr_t)icon;
}

/* There are no other top-level windows to find. */
HANDLE FindWindow(const void *className, const void *windowName)
{
    (void)className; (void)windowName;
    return NULL;
}

HANDLE FindWindowW(const void *className, const void *windowName)
{
    return FindWindow(className, windowName);
}

int ShowWindow(HANDLE hWnd, int nCmdShow)
{
    (void)hWnd; (void)nCmdShow;
    return 1;
}

HANDLE SetParent(HANDLE child, HANDLE newParent)
{
    (void)child; (void)newParent;
    return NULL;
}

/* Notification LEDs (NLED driver): LED 0 a light, LED 1 the vibrator, which Windows Mobile marks
 * by a cycle adjust of -1. Each LED keeps the settings last set; they can be read back. */
typedef struct
{
    uint32_t LedNum;
    int32_t OffOnBlink, TotalCycleTime, OnTime, OffTime, MetaCycleOn, MetaCycleOff;
} NLED_SETTINGS_INFO;

static NLED_SETTINGS_INFO leds[2] = { { 0 }, { 1 } };

int NLedGetDeviceInfo(uint32_t infoId, void *output)
{
    uint32_t *info = output;
    if (infoId == 0)
    {
        info[0] = 2;
        return 1;
    }
    if (info[0] >= 2)
        return 0;
    if (infoId == 1)
    {
        int32_t *supports = output;
        supports[1] = info[0] == 1 ? -1 : 1;
        supports[2] = supports[3] = supports[4] = supports[5] = supports[6] = 0;
        return 1;
    }
    if (infoId == 2)
    {
        *(NLED_SETTINGS_INFO *)output = leds[info[0]];
        return 1;
    }
    return 0;
}

int NLedSetDevice(uint32_t deviceId, void *input)
{
    NLED_SETTINGS_INFO *s = input;
    if (deviceId != 2 || s->LedNum >= 2)
        return 0;
    leds[s->LedNum] = *s;
    return 1;
}

/* The system idle timer: the number of resets is kept. */
uint32_t idle_timer_resets;

void SystemIdleTimerReset(void)
{
    idle_timer_resets++;
}

/* A tray icon as the shell keeps it (NOTIFYICONDATA without the tip text). */
typedef struct
{
    uint32_t cbSize;
    HANDLE hWnd;
    uint32_t uID;
    uint32_t uFlags;
    uint32_t uCallbackMessage;
    HANDLE hIcon;
} NOTIFYICONDATA;

#define NIM_DELETE 2
#define TRAY_SIZE 8

static NOTIFYICONDATA tray[TRAY_SIZE];

/* There is no tray to draw in: the shell only keeps the record of each icon (hWnd, uID). */
int Shell_NotifyIcon(uint32_t message, const NOTIFYICONDATA *data)
{
    int i, slot = -1;
    for (i = 0; i < TRAY_SIZE; i++)
    {
        if (tray[i].hWnd == data->hWnd && tray[i].uID == data->uID)
            slot = i;
        else if (slot < 0 && tray[i].hWnd == NULL)
            slot = i;
    }
    if (slot < 0)
        return 0;
    if (message == NIM_DELETE)
        tray[slot].hWnd = NULL;
    else
        tray[slot] = *data;
    return 1;
}

/* Not a coredll entry point: hands a test, playing the shell, the record of tray icon i. */
int StandIn_GetTrayIcon(int i, NOTIFYICONDATA *data)
{
    if (i < 0 || i >= TRAY_SIZE || tray[i].hWnd == NULL)
        return 0;
    *data = tray[i];
    return 1;
}
