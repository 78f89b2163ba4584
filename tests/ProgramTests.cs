using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace blockly_net_webview2.Tests
{
    /// <summary>
    /// The program started as a user starts it: mono on the built exe.
    /// </summary>
    public class ProgramTests
    {
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        private static Process StartMono(string arguments) =>
            Process.Start(new ProcessStartInfo("mono", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = BaseDir
            })!;

        [Fact]
        public void GuiStartsAndKeepsRunning()
        {
            using (var program = StartMono("blockly_net_webview2.exe"))
            {
                bool exited = program.WaitForExit(5000);
                if (!exited) program.Kill();
                Assert.False(exited, "the program ended at start: " + program.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void SelfTestPassesAllFiveStepsAgainstTheStandInServer()
        {
            string root = BaseDir;
            while (!Directory.Exists(Path.Combine(root, "stubs", "ApiServer"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
            string serverDir = Path.Combine(root, "stubs", "ApiServer");
            Process.Start("dotnet", $"build \"{serverDir}\" -o \"{Path.Combine(serverDir, "bin", "test")}\"")!.WaitForExit();
            var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(serverDir, "bin", "test", "ApiServer.dll")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            })!;
            try
            {
                WaitForPort(3000);
                using (var program = StartMono("blockly_net_webview2.exe --test"))
                {
                    string output = program.StandardOutput.ReadToEnd();
                    program.WaitForExit();
                    foreach (string success in new[]
                    {
                        "[INFO] 1. Local File System Saved Successfully",
                        "✅ C# API Server & SQLite integration verification SUCCESS!",
                        "✅ Local OCR Verification SUCCESS!",
                        "[INFO] Recorder state after StartRecording: IsRecording = True",
                        "✅ Global Hook Recorder Setup SUCCESS!",
                        "[EngineResult] ✅ Completed: 5 line(s) executed.",
                        "✅ AutomationEngine Verification SUCCESS!"
                    })
                    {
                        Assert.Contains(success, output);
                    }
                    Assert.Contains("✅ AutomationEngine Verification SUCCESS!", File.ReadAllText(Path.Combine(BaseDir, "console_test.log")));
                }
                UiThread.GetCursorPos(out System.Drawing.Point at);
                Assert.Equal(new System.Drawing.Point(300, 400), at);
            }
            finally
            {
                server.Kill();
            }
        }

        private static void WaitForPort(int port)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < 60000)
                {
                    Thread.Sleep(250);
                }
            }
        }
    }
}
