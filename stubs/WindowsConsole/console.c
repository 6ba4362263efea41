/* Stand-in for the Windows console device: kernel32's GetConsoleWindow and user32's
   ShowWindow, which MedullaIO and MedullaUI import. The build compiles it into the program's
   folder as kernel32.dll.so and user32.dll.so; ShowWindow tells on stderr which state was asked. */
#include <stdint.h>
#include <stdio.h>

intptr_t GetConsoleWindow(void) { return 1; }

int ShowWindow(intptr_t window, int state)
{
    fprintf(stderr, "[console] ShowWindow: %s\n", state == 0 ? "hide" : "show");
    fflush(stderr);
    return 1;
}
