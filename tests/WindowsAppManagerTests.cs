/*
 * Tests app launching and closing end to end, and checks how app identifiers map to Windows
 * targets. The first test needs a real X program: it copies xclock under an .exe name, runs a
 * two-line script through the automation engine, then closes the app through the manager. Its
 * finally block always kills any leftover copies and deletes the folder. The second test only
 * resolves Android package ids, display names and bare names, and launches nothing except one
 * unknown name, which is expected to fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace blockly_net_webview2.Tests
{
    public class WindowsAppManagerTests
    {
        [Fact]
        public void ScriptLaunchesAndClosesAnApp()
        {
            // An X program under a Windows-style name, as the manager resolves targets.
            string dir = Path.Combine(Path.GetTempPath(), "app_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string app = Path.Combine(dir, "macroclock.exe");
            File.Copy("/usr/bin/xclock", app);
            Process.Start("chmod", $"+x \"{app}\"").WaitForExit();
            var engine = new AutomationEngine(_ => { }, "");
            try
            {
                Assert.Equal("✅ Completed: 2 line(s) executed.",
                    engine.ExecutePythonCodeAsync($"launch_app('{app}', 'Clock')\ntime.sleep(1)", default).Result);
                // The process is looked up by its file name without .exe, so exactly one copy must
                // be running after the script.
                Assert.Single(Process.GetProcessesByName("macroclock"));

                Assert.True(WindowsAppManager.CloseApp(app));
                Assert.Empty(Process.GetProcessesByName("macroclock").Where(p => !p.HasExited));
                // Nothing is left to close, so a second call reports false.
                Assert.False(WindowsAppManager.CloseApp(app));
            }
            finally
            {
                foreach (var p in Process.GetProcessesByName("macroclock")) p.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AndroidIdsAndBareNamesResolveToWindowsTargets()
        {
            Assert.Equal("ms-settings:", WindowsAppManager.ResolveTargetApp("com.android.settings").PackageOrPath);
            Assert.Equal("ms-settings:", WindowsAppManager.ResolveTargetApp("", "설정").PackageOrPath);
            Assert.EndsWith("chrome.exe", WindowsAppManager.ResolveTargetApp("com.android.chrome").PackageOrPath);
            Assert.Equal("메모장 (Notepad)", WindowsAppManager.ResolveTargetApp("notepad").Name);
            var unknown = WindowsAppManager.ResolveTargetApp("nosuchtool", "My Tool");
            // An unknown bare name keeps the caller's display name and gets .exe appended as its
            // target.
            Assert.Equal(("My Tool", "nosuchtool.exe"), (unknown.Name, unknown.PackageOrPath));
            Assert.False(WindowsAppManager.LaunchApp("nosuchtool"));
        }
    }
}
