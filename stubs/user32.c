/* Stand-in for Windows' user32.dll, for running Tfusen under Mono on Linux.
 * Mono loads it as libuser32.so beside the assembly that declares the calls, and then takes
 * every user32 call from it: SendMessage, HideCaret, ShowCaret and SetForegroundWindow.
 * Each does nothing and reports success; Mono draws the caret and the windows itself. */
#include <stdint.h>

intptr_t SendMessage(void *hWnd, int msg, int wParam, void *lParam) { return 0; }
int HideCaret(void *hWnd) { return 1; }
int ShowCaret(void *hWnd) { return 1; }
int SetForegroundWindow(void *hWnd) { return 1; }
