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
