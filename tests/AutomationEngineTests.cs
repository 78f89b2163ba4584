using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace blockly_net_webview2.Tests
{
    public class AutomationEngineTests
    {
        private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();

        private string Run(string script, CancellationToken token = default) =>
            new AutomationEngine(_log.Enqueue, string.Empty).ExecutePythonCodeAsync(script, token).Result;

        [Fact]
        public void ScriptClicksAndTypesIntoAWindow()
        {
            var form = UiThread.Invoke(() =>
            {
                var f = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(200, 200), Size = new Size(300, 200) };
                f.Controls.Add(new Button { Name = "button", Location = new Point(10, 10), Size = new Size(120, 40) });
                f.Controls.Add(new TextBox { Name = "text", Location = new Point(10, 80), Size = new Size(200, 24) });
                f.Show();
                f.Activate();
                return f;
            });
            try
            {
                int clicks = 0;
                var button = UiThread.Find<Button>(form, "button");
                var text = UiThread.Find<TextBox>(form, "text");
                UiThread.Invoke(() => button.Click += (s, e) => clicks++);
                Point b = UiThread.CenterOf(button), t = UiThread.CenterOf(text);

                string result = Run($"import pyautogui\npyautogui.moveTo(({b.X}), ({b.Y}), duration=(0.2))\npyautogui.click()\ntime.sleep(0.2)\n" +
                                    $"pyautogui.click({t.X}, {t.Y})\ntime.sleep(0.2)\npyautogui.write('Hi, A-1!')\nprint(\"done\")");

                Assert.Equal("✅ Completed: 7 line(s) executed.", result);
                UiThread.WaitFor(() => clicks == 1 && text.Text == "Hi, A-1!", "the click and the typed text");
                Assert.Contains("💬 done", _log);
            }
            finally
            {
                UiThread.Invoke(form.Close);
            }
        }

        [Fact]
        public void CancellingEndsASleepAtOnce()
        {
            using (var cts = new CancellationTokenSource(300))
            {
                var watch = Stopwatch.StartNew();
                string result = Run("time.sleep(30)\nprint('never')", cts.Token);
                Assert.True(watch.ElapsedMilliseconds < 5000);
                Assert.Equal("⏹️ Stopped after 0 line(s).", result);
            }
        }

        [Fact]
        public void UnknownLinesArePassedOverAndBadArgumentsEndTheRunWithTheLine()
        {
            Assert.Equal("✅ Completed: 1 line(s) executed.", Run("# comment\nfoo.bar(1)\nx = 3\n\nprint('a, b')"));
            Assert.Contains(_log, l => l.Contains("foo.bar(1)"));

            string error = Run("print(1)\npyautogui.moveTo(1)\nprint(2)");
            Assert.StartsWith("❌ Error at line 2", error);
            Assert.Contains("Missing argument 'y'", error);
            Assert.StartsWith("❌ Error at line 1", Run("pyautogui.click(button='side')"));
            Assert.StartsWith("❌ Error at line 1", Run("pyautogui.press('nokey')"));
        }

        [Fact]
        public void NamedAndParenthesisedArgumentsAreRead()
        {
            Run("pyautogui.moveTo(y=(40), x=((30)))");
            UiThread.GetCursorPos(out Point at);
            Assert.Equal(new Point(30, 40), at);
            Run("pyautogui.dragTo((300), (400), duration=(0.1), button='right')");
            UiThread.GetCursorPos(out at);
            Assert.Equal(new Point(300, 400), at);
        }
    }
}
