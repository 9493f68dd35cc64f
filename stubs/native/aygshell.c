/*
 * Stand-in for Windows CE's aygshell.dll (the phone shell's helpers), built as libaygshell.so.
 * There is no phone shell here: the idle timer needs no reset, no window has a soft-key menu bar,
 * and a full-screen request is accepted without effect.
 */
#include <stdint.h>

void SHIdleTimerReset(void) {}
void *SHFindMenuBar(void *hwnd) { return 0; }
int32_t SHFullScreen(void *hwnd, int32_t state) { return 1; }
