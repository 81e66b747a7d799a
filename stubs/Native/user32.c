/* Stand-in for the keyboard part of user32: GetAsyncKeyState answers from the keys that the
   stand-in engine holds in the current frame, which it hands over through StandIn_SetKey. */
#include <stdbool.h>

static bool held[256];

void StandIn_SetKey(int virtualKey, bool down)
{
    if (virtualKey >= 0 && virtualKey < 256) held[virtualKey] = down;
}

short GetAsyncKeyState(int virtualKey)
{
    return virtualKey >= 0 && virtualKey < 256 && held[virtualKey] ? (short)0x8000 : 0;
}
