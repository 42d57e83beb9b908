/*
 * Installs a low-level keyboard hook for the viewing side: while Active returns true, every key
 * that lacks Input.Mark is passed to OnKey and swallowed, and all other keys go on to the next
 * hook. Keys replayed through Input.Key carry Mark, so they are never captured again.
 */
using System;
using System.Runtime.InteropServices;

namespace VeldaFen
{
    // 보는 화면에서 조작할 때만 키를 붙잡는다. 막는 것은 이 프로그램이 넣은 표시가 없는 키뿐이다.
    internal sealed class KeyHook : IDisposable
    {
        private delegate IntPtr Proc(int code, IntPtr w, IntPtr l);

        [StructLayout(LayoutKind.Sequential)]
        private struct KBD
        {
            public int vk, scan, flags, time;
            public IntPtr extra;
        }

        private IntPtr hook;
        /// <summary>
        /// The delegate is held in a field so it stays alive as long as native code can call it.
        /// </summary>
        private readonly Proc proc;
        public Func<bool> Active;
        public Action<bool, int, int, bool> OnKey;

        public KeyHook()
        {
            proc = Callback;
            hook = SetWindowsHookEx(13 /* WH_KEYBOARD_LL */, proc, GetModuleHandle(null), 0);
        }

        private IntPtr Callback(int code, IntPtr w, IntPtr l)
        {
            if (code >= 0)
            {
                var k = (KBD)Marshal.PtrToStructure(l, typeof(KBD));
                bool mine = k.extra == Input.Mark;
                if (!mine && Active != null && Active())
                {
                    int msg = (int)w;
                    // Key-down and system-key-down count as presses, and every other message as a
                    // release; bit 1 of flags is the extended bit, and errors from OnKey are
                    // swallowed so the hook still answers.
                    bool down = msg == 0x100 || msg == 0x104;
                    try { OnKey(down, k.vk, k.scan, (k.flags & 1) != 0); } catch { }
                    return (IntPtr)1; // 이 키는 보는 쪽 PC에는 전하지 않는다
                }
            }
            return CallNextHookEx(hook, code, w, l);
        }

        public void Dispose()
        {
            // Unhooks only once, so later calls do nothing.
            if (hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int id, Proc p, IntPtr mod, uint thread);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr h);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string name);
    }
}
