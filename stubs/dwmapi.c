/*
 * Stand-in for Windows' dwmapi.dll, built as libdwmapi.so: the stand-in desktop has no desktop
 * window manager, so no window is ever cloaked.
 */
#include <stdint.h>

/* DWMWA_CLOAKED (14) is 0; any other attribute gives E_INVALIDARG. */
__attribute__((visibility("default"))) int32_t DwmGetWindowAttribute(uintptr_t window, uint32_t attribute, void *value, uint32_t size) {
    if (attribute != 14 || size < 4) return (int32_t) 0x80070057;
    *(int32_t *) value = 0;
    return 0;
}
