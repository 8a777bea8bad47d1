/* Stand-in for the two calls of Windows' user32.dll that ClockForm makes to drag the window by its
   title. It is not Windows: ReleaseCapture only answers true, and SendMessage only writes the message
   and wParam it is handed to standard error and answers 0. Built as libuser32.so on non-Windows. */
#include <stdint.h>
#include <stdio.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam) {
    fprintf(stderr, "SendMessage 0x%x %ld\n", message, (long)wParam);
    fflush(stderr);
    return 0;
}
