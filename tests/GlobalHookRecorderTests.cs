using System;
using System.Runtime.InteropServices;
using Xunit;

namespace blockly_net_webview2.Tests
{
    public class GlobalHookRecorderTests
    {
        private static void Mouse(GlobalHookRecorder recorder, int message, int x, int y, int wheel = 0, int nCode = 0)
        {
            var data = new GlobalHookRecorder.MSLLHOOKSTRUCT { X = x, Y = y, MouseData = (uint)(wheel << 16) };
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            Marshal.StructureToPtr(data, p, false);
            recorder.MouseHookCallback(nCode, (IntPtr)message, p);
            Marshal.FreeHGlobal(p);
        }

        private static void Key(GlobalHookRecorder recorder, int message, byte vk)
        {
            var data = new GlobalHookRecorder.KBDLLHOOKSTRUCT { VkCode = vk };
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            Marshal.StructureToPtr(data, p, false);
            recorder.KeyboardHookCallback(0, (IntPtr)message, p);
            Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void RecordedInputBecomesLinesTheEngineRuns()
        {
            var recorder = new GlobalHookRecorder();
            recorder.StartRecording();
            Assert.True(recorder.IsRecording);
            Mouse(recorder, 0x0201, 10, 20);              // left button down
            Mouse(recorder, 0x0202, 10, 20);              // left button up: not a line
            Mouse(recorder, 0x0204, 30, 40);              // right button down
            Mouse(recorder, 0x020A, 0, 0, wheel: -240);   // wheel two notches towards the user
            Mouse(recorder, 0x0201, 99, 99, nCode: -1);   // not for hooks to handle
            Key(recorder, 0x0100, 0x41);                  // A
            Key(recorder, 0x0101, 0x41);                  // key up: not a line
            Key(recorder, 0x0104, 0xA4);                  // left Alt, as a system key
            Key(recorder, 0x0100, 0xDE);                  // the quote key
            Key(recorder, 0x0100, 0x0D);
            string script = recorder.StopRecording();
            Assert.False(recorder.IsRecording);

            Assert.Equal(string.Join("\n",
                "pyautogui.click(10, 20)",
                "pyautogui.click(30, 40, button='right')",
                "pyautogui.scroll(-2)",
                "pyautogui.press('a')",
                "pyautogui.press('altleft')",
                "pyautogui.press('\\'')",
                "pyautogui.press('enter')"), script);
            string result = new AutomationEngine(_ => { }, "").ExecutePythonCodeAsync(script, default).Result;
            Assert.Equal("✅ Completed: 7 line(s) executed.", result);

            recorder.StartRecording();
            Assert.Equal("", recorder.StopRecording());
        }
    }
}
