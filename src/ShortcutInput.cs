/*
 * Polls the live up/down state of five keys and combines each one held down into a
 * ShortcutModifiers flag set, returned as a single snapshot.
 */
using System.Runtime.InteropServices;

namespace BelbeMex;

internal static class ShortcutInput
{
    private const int VirtualKeyShift = 0x10;
    private const int VirtualKeyControl = 0x11;
    private const int VirtualKeyAlt = 0x12;
    private const int VirtualKeyCapsLock = 0x14;
    private const int VirtualKeyInsert = 0x2D;

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern short GetAsyncKeyState(int virtualKey);

    internal static ShortcutModifiers Read()
    {
        var modifiers = ShortcutModifiers.None;
        // A negative short means the high bit is set, which GetAsyncKeyState uses for a key that
        // is currently down; Caps Lock counts only while held, not by its toggle.
        if (GetAsyncKeyState(VirtualKeyShift) < 0)
            modifiers |= ShortcutModifiers.Shift;
        if (GetAsyncKeyState(VirtualKeyControl) < 0)
            modifiers |= ShortcutModifiers.Control;
        if (GetAsyncKeyState(VirtualKeyAlt) < 0)
            modifiers |= ShortcutModifiers.Alt;
        if (GetAsyncKeyState(VirtualKeyInsert) < 0)
            modifiers |= ShortcutModifiers.Insert;
        if (GetAsyncKeyState(VirtualKeyCapsLock) < 0)
            modifiers |= ShortcutModifiers.CapsLock;
        return modifiers;
    }
}
