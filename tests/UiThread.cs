using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace blockly_net_webview2.Tests
{
    /// <summary>
    /// One message-loop thread for every form the tests open, as the program has one UI thread.
    /// Input goes through user32 (the stubs/ stand-in here), as a user's would.
    /// </summary>
    internal static class UiThread
    {
        private static readonly Control Marshaller = Start();

        [DllImport("user32.dll")]
        internal static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(out System.Drawing.Point point);

        [DllImport("user32.dll")]
        internal static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        private static Control Start()
        {
            Control? marshaller = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                marshaller = new Control();
                marshaller.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return marshaller!;
        }

        public static T Invoke<T>(Func<T> action) => (T)Marshaller.Invoke(action);

        public static void Invoke(Action action) => Marshaller.Invoke(action);

        /// <summary>
        /// Polls the condition on the UI thread until it holds, failing after the timeout.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!Invoke(condition))
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, $"Timed out waiting for {what}.");
                Thread.Sleep(50);
            }
        }

        public static T Find<T>(Control parent, string name) where T : Control =>
            (T)parent.Controls.Find(name, true).Single();

        public static T FindByText<T>(Control parent, string text) where T : Control =>
            parent.Controls.OfType<T>().Single(c => c.Text == text);

        /// <summary>
        /// The screen point at the centre of a control.
        /// </summary>
        public static System.Drawing.Point CenterOf(Control control) =>
            Invoke(() => control.PointToScreen(new System.Drawing.Point(control.Width / 2, control.Height / 2)));

        public static void PressKey(byte vk)
        {
            keybd_event(vk, 0, 0, UIntPtr.Zero);
            Thread.Sleep(60);
            keybd_event(vk, 0, 2, UIntPtr.Zero);
            Thread.Sleep(60);
        }
    }
}
