using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PumpV
{
    // What a key would type with these modifiers, per the player's keyboard
    // layout: Shift turns 5 into %, Right Alt turns E into ê or € on a
    // non-US board. Flag 4 leaves the keyboard state alone, so no dead key
    // is left armed.
    internal static class KeyText
    {
        private const int VkShift = 0x10;
        private const int VkControl = 0x11;
        private const int VkAlt = 0x12;
        private const int VkCapsLock = 0x14;

        /// <summary>
        /// ToUnicodeEx flag bit 2: translate without changing the keyboard state.
        /// </summary>
        private const uint LeaveDeadKeysAlone = 4;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, IntPtr processId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetKeyboardLayout(uint thread);

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKeyEx(uint code, uint mapType, IntPtr layout);

        [DllImport("user32.dll")]
        private static extern short GetKeyState(int key);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ToUnicodeEx(
            uint key, uint scanCode, byte[] state, StringBuilder text, int size,
            uint flags, IntPtr layout);

        public static string Translate(uint key, bool shift, bool control, bool alt)
        {
            // The game's window owns the keyboard focus, so its thread's
            // layout is the one the game reads too.
            IntPtr layout = GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero));
            var state = new byte[256];
            if (shift) state[VkShift] = 0x80;
            if (control) state[VkControl] = 0x80;
            if (alt) state[VkAlt] = 0x80;
            // Caps Lock is the one live key state read, so letters follow the player's current
            // toggle; only its toggle bit is set.
            if ((GetKeyState(VkCapsLock) & 1) != 0) state[VkCapsLock] = 1;

            // ToUnicodeEx can return several characters for one key; 8 leaves room for them.
            var text = new StringBuilder(8);
            int produced = ToUnicodeEx(key, MapVirtualKeyEx(key, 0, layout), state, text, text.Capacity, LeaveDeadKeysAlone, layout);
            // Zero means no character and a negative result means a dead key; both give an empty
            // string.
            return produced > 0 ? text.ToString(0, produced) : "";
        }
    }
}
