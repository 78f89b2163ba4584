using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace blockly_net_webview2
{
    /// <summary>
    /// Records global mouse and keyboard input through low-level hooks as pyautogui script lines
    /// that AutomationEngine runs.
    /// </summary>
    public class GlobalHookRecorder
    {
        internal delegate IntPtr LowLevelHookProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelHookProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        internal struct MSLLHOOKSTRUCT
        {
            public int X;
            public int Y;
            public uint MouseData;
            public uint Flags;
            public uint Time;
            public UIntPtr ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct KBDLLHOOKSTRUCT
        {
            public uint VkCode;
            public uint ScanCode;
            public uint Flags;
            public uint Time;
            public UIntPtr ExtraInfo;
        }

        private const int WH_KEYBOARD_LL = 13;
        private const int WH_MOUSE_LL = 14;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_MOUSEWHEEL = 0x020A;
        private const int WHEEL_DELTA = 120;

        // 후킹 중 GC가 콜백 델리게이트를 수거하지 않도록 필드로 붙잡아 둔다.
        private readonly LowLevelHookProc _mouseProc;
        private readonly LowLevelHookProc _keyboardProc;
        private readonly List<string> _lines = new List<string>();
        private readonly object _lock = new object();
        private IntPtr _mouseHook = IntPtr.Zero;
        private IntPtr _keyboardHook = IntPtr.Zero;

        public bool IsRecording { get; private set; }

        public GlobalHookRecorder()
        {
            _mouseProc = MouseHookCallback;
            _keyboardProc = KeyboardHookCallback;
        }

        public void StartRecording()
        {
            if (IsRecording) return;
            lock (_lock) _lines.Clear();

            IntPtr module = Marshal.GetHINSTANCE(typeof(GlobalHookRecorder).Module);
            _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
            _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, module, 0);
            if (_mouseHook == IntPtr.Zero || _keyboardHook == IntPtr.Zero)
            {
                Unhook();
                throw new InvalidOperationException("Global input hooks could not be installed.");
            }
            IsRecording = true;
        }

        /// <summary>
        /// Removes the hooks and returns the recorded script, one line per input event.
        /// </summary>
        public string StopRecording()
        {
            Unhook();
            IsRecording = false;
            lock (_lock) return string.Join("\n", _lines);
        }

        private void Unhook()
        {
            if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
            if (_keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(_keyboardHook);
            _mouseHook = IntPtr.Zero;
            _keyboardHook = IntPtr.Zero;
        }

        internal IntPtr MouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                var data = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));
                switch (wParam.ToInt32())
                {
                    case WM_LBUTTONDOWN:
                        Record($"pyautogui.click({data.X}, {data.Y})");
                        break;
                    case WM_RBUTTONDOWN:
                        Record($"pyautogui.click({data.X}, {data.Y}, button='right')");
                        break;
                    case WM_MOUSEWHEEL:
                        // The wheel delta is the signed high word, in multiples of WHEEL_DELTA.
                        Record($"pyautogui.scroll({(short)(data.MouseData >> 16) / WHEEL_DELTA})");
                        break;
                }
            }
            return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }

        internal IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            int message = wParam.ToInt32();
            if (nCode >= 0 && (message == WM_KEYDOWN || message == WM_SYSKEYDOWN))
            {
                var data = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
                string? name = AutomationEngine.KeyName((byte)data.VkCode);
                if (name != null)
                    Record($"pyautogui.press('{name.Replace("\\", "\\\\").Replace("'", "\\'")}')");
            }
            return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        }

        private void Record(string line)
        {
            lock (_lock) _lines.Add(line);
        }
    }
}
