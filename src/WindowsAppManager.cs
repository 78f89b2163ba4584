/*
 * Builds and caches a catalog of launchable Windows programs, then uses it to resolve loosely
 * named targets (including a few Android package ids) so they can be started, brought to the front
 * or closed. GetInstalledApps merges four sources into one case-insensitive map: built-in
 * defaults, Start Menu shortcuts, the App Paths registry key and windowed running processes. It
 * sorts the result and caches it under a lock. ResolveTargetApp searches that cached list, and
 * LaunchApp and CloseApp act on the item it returns. Each entry carries a PNG data-URI icon from
 * ExtractIconBase64.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace blockly_net_webview2
{
    public static class WindowsAppManager
    {
        /// <summary>
        /// Held for the whole scan in GetInstalledApps, so concurrent first callers wait for one
        /// scan instead of running several at once.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Alphabetically sorted result of the last scan; it stays null until the first call.
        /// </summary>
        private static List<InstalledAppItem>? _cachedApps = null;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Win32 ShowWindow command that restores a minimized window before it is brought to the
        /// foreground.
        /// </summary>
        private const int SW_RESTORE = 9;

        public static List<InstalledAppItem> GetInstalledApps(bool forceRefresh = false)
        {
            lock (_lock)
            {
                // An empty cached list counts as no cache, so a scan that found nothing is retried
                // on the next call.
                if (!forceRefresh && _cachedApps != null && _cachedApps.Count > 0)
                {
                    // Callers get a copy, so changes they make to the returned list never reach
                    // the cache.
                    return new List<InstalledAppItem>(_cachedApps);
                }

                // Source order matters. Defaults are written with the indexer and always land,
                // while the later scans add a key only if it is absent, so earlier sources win on
                // name clashes.
                var appMap = new Dictionary<string, InstalledAppItem>(StringComparer.OrdinalIgnoreCase);

                // 1. 기본 시스템 앱들 등록
                RegisterKnownDefaultApps(appMap);

                // 2. Windows 시작 메뉴 (Programs) .lnk 바로가기 전수 스캔
                ScanStartMenuPrograms(appMap);

                // 3. 레지스트리 App Paths 등록된 프로그램 스캔
                ScanRegistryAppPaths(appMap);

                // 4. 실행 중인 사용자 프로세스 스캔
                ScanRunningProcesses(appMap);

                // 목록을 알파벳 순 정렬하여 캐싱
                _cachedApps = appMap.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                return new List<InstalledAppItem>(_cachedApps);
            }
        }

        /// <summary>
        /// Returns the bare file name used as a process name, e.g. "C:\x\chrome.exe" gives
        /// "chrome". URI-style targets ending in ':' and any path that throws give an empty string,
        /// which callers treat as "no process to look for".
        /// </summary>
        private static string SafeGetProcName(string pathOrUri)
        {
            if (string.IsNullOrWhiteSpace(pathOrUri) || pathOrUri.EndsWith(":")) return string.Empty;
            try { return Path.GetFileNameWithoutExtension(pathOrUri); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Maps a target and optional display name to a catalog item in three stages: exact match,
        /// substring match, then a synthesized item. Because the list is sorted, the alphabetically
        /// first match wins in each stage.
        /// </summary>
        public static InstalledAppItem ResolveTargetApp(string target, string displayAppName = "")
        {
            string searchTarget = (target ?? "").Trim();
            string searchDisplay = (displayAppName ?? "").Trim();

            // Settings is answered directly, without touching the catalog, for either its Android
            // package id or the Korean display name.
            if (searchTarget.Equals("com.android.settings", StringComparison.OrdinalIgnoreCase) || searchDisplay.Equals("설정", StringComparison.OrdinalIgnoreCase))
            {
                return new InstalledAppItem("설정 (Windows Settings)", "ms-settings:", "");
            }

            if (searchTarget.Equals("com.android.chrome", StringComparison.OrdinalIgnoreCase))
                searchTarget = "chrome.exe";
            else if (searchTarget.Equals("com.kakao.talk", StringComparison.OrdinalIgnoreCase))
                searchTarget = "KakaoTalk.exe";

            // On the first call this triggers the full scan.
            var installed = GetInstalledApps();

            // 1. 완전 일치
            var match = installed.FirstOrDefault(a =>
                (!string.IsNullOrEmpty(searchTarget) && (a.PackageOrPath.Equals(searchTarget, StringComparison.OrdinalIgnoreCase) || SafeGetProcName(a.PackageOrPath).Equals(searchTarget, StringComparison.OrdinalIgnoreCase) || a.Name.Equals(searchTarget, StringComparison.OrdinalIgnoreCase))) ||
                (!string.IsNullOrEmpty(searchDisplay) && (a.Name.Equals(searchDisplay, StringComparison.OrdinalIgnoreCase)))
            );
            if (match != null) return match;

            // 2. 포함 일치
            var partial = installed.FirstOrDefault(a =>
                (!string.IsNullOrEmpty(searchTarget) && (a.PackageOrPath.Contains(searchTarget, StringComparison.OrdinalIgnoreCase) || a.Name.Contains(searchTarget, StringComparison.OrdinalIgnoreCase))) ||
                (!string.IsNullOrEmpty(searchDisplay) && a.Name.Contains(searchDisplay, StringComparison.OrdinalIgnoreCase))
            );
            if (partial != null) return partial;

            // 폴백
            string finalName = !string.IsNullOrEmpty(searchDisplay) ? searchDisplay : searchTarget;
            // Unknown targets become a guessed executable, e.g. "notepad2" gives "notepad2.exe",
            // while "x.exe" and URIs like "ms-settings:" pass through unchanged.
            string probablePath = (searchTarget.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || searchTarget.EndsWith(":")) ? searchTarget : searchTarget + ".exe";
            return new InstalledAppItem(finalName, probablePath, "");
        }

        /// <summary>
        /// Returns true once a window was activated or a start request did not throw. It does not
        /// check that the started program keeps running.
        /// </summary>
        public static bool LaunchApp(string target, string displayAppName = "")
        {
            try
            {
                var app = ResolveTargetApp(target, displayAppName);
                string procName = SafeGetProcName(app.PackageOrPath);
                // Shortcuts are excluded because a .lnk file name need not match the process it
                // starts.
                if (!string.IsNullOrEmpty(procName) && !app.PackageOrPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    var procs = Process.GetProcessesByName(procName);
                    // Only a process with a main window can be restored and focused. Background
                    // instances of the same name are ignored and a new launch follows.
                    var existingProc = procs.FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
                    if (existingProc != null)
                    {
                        ShowWindow(existingProc.MainWindowHandle, SW_RESTORE);
                        SetForegroundWindow(existingProc.MainWindowHandle);
                    }
                    // Every process object from the lookup is disposed, including the one whose
                    // window was just activated.
                    foreach (var p in procs) p.Dispose();
                    if (existingProc != null) return true;
                }

                // Shell execution is required so that .lnk shortcuts and URIs such as ms-settings:
                // open through their registered handlers.
                Process.Start(new ProcessStartInfo
                {
                    FileName = app.PackageOrPath,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception)
            {
                try
                {
                    // Second attempt with the raw target rather than the resolved item. A null
                    // target throws here and ends in false.
                    string fallback = (target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || target.EndsWith(":")) ? target : target + ".exe";
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = fallback,
                        UseShellExecute = true
                    });
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns true only if at least one matching process exited after a close request or was
        /// killed. It returns false when nothing matched or every attempt failed.
        /// </summary>
        public static bool CloseApp(string target, string displayAppName = "")
        {
            try
            {
                var app = ResolveTargetApp(target, displayAppName);
                string procName = SafeGetProcName(app.PackageOrPath);

                if (app.PackageOrPath.Equals("ms-settings:", StringComparison.OrdinalIgnoreCase))
                {
                    // The settings URI has no file name, so the process name is set explicitly.
                    procName = "SystemSettings";
                }

                var procsToClose = new List<Process>();
                if (!string.IsNullOrEmpty(procName))
                {
                    procsToClose.AddRange(Process.GetProcessesByName(procName));
                }

                string windowTitleSearch = !string.IsNullOrEmpty(displayAppName) ? displayAppName : app.Name;
                // The window-title search runs only when the name lookup found nothing. It matches
                // any process whose title contains the display name, or the resolved name when no
                // display name was given.
                if (!string.IsNullOrEmpty(windowTitleSearch) && procsToClose.Count == 0)
                {
                    foreach (var p in Process.GetProcesses())
                    {
                        try
                        {
                            // Reading MainWindowTitle can throw for some processes. Such processes
                            // are skipped by the empty catch and then disposed.
                            if (!string.IsNullOrEmpty(p.MainWindowTitle) && p.MainWindowTitle.Contains(windowTitleSearch, StringComparison.OrdinalIgnoreCase))
                            {
                                procsToClose.Add(p);
                                // Matched processes skip disposal here because they are used and
                                // disposed in the closing loop.
                                continue;
                            }
                        }
                        catch { }
                        p.Dispose();
                    }
                }

                if (procsToClose.Count == 0) return false;

                bool closedAny = false;
                foreach (var p in procsToClose)
                {
                    try
                    {
                        if (p.HasExited) continue;
                        // A graceful close is tried first. If the process has not exited within
                        // 700 ms, it falls through to Kill.
                        if (p.MainWindowHandle != IntPtr.Zero)
                        {
                            p.CloseMainWindow();
                            if (p.WaitForExit(700))
                            {
                                closedAny = true;
                                continue;
                            }
                        }
                        // Processes without a main window go straight to Kill.
                        if (!p.HasExited)
                        {
                            p.Kill();
                            closedAny = true;
                        }
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
                return closedAny;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each default is registered only if its executable is found, either at the given path or
        /// under the system directory by file name. Bare names that are found nowhere are still
        /// registered without an icon, leaving resolution to the shell at launch. Full paths that
        /// do not exist, such as an absent browser, are skipped.
        /// </summary>
        private static void RegisterKnownDefaultApps(Dictionary<string, InstalledAppItem> appMap)
        {
            // Settings is always listed, with no icon, since a URI has no file to extract from.
            appMap["설정 (Windows Settings)"] = new InstalledAppItem("설정 (Windows Settings)", "ms-settings:", "");

            var defaults = new[]
            {
                ("메모장 (Notepad)", "notepad.exe"),
                ("계산기 (Calculator)", "calc.exe"),
                ("그림판 (Paint)", "mspaint.exe"),
                ("파일 탐색기 (Explorer)", "explorer.exe"),
                ("명령 프롬프트 (CMD)", "cmd.exe"),
                ("작업 관리자 (Task Manager)", "taskmgr.exe"),
                ("레지스트리 편집기", "regedit.exe"),
                ("Chrome 브라우저", @"C:\Program Files\Google\Chrome\Application\chrome.exe"),
                ("Edge 브라우저", @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe"),
                ("카카오톡 (KakaoTalk)", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Kakao\KakaoTalk\KakaoTalk.exe"))
            };

            foreach (var (name, path) in defaults)
            {
                string resolvedPath = ResolveExecutablePath(path);
                if (!string.IsNullOrEmpty(resolvedPath) && File.Exists(resolvedPath))
                {
                    string icon = ExtractIconBase64(resolvedPath);
                    appMap[name] = new InstalledAppItem(name, resolvedPath, icon);
                }
                else if (path.EndsWith(".exe") && !path.Contains(Path.DirectorySeparatorChar))
                {
                    // This checks the same system-directory location ResolveExecutablePath already
                    // tried, so in practice the else branch below produces the icon-less entry.
                    string sysPath = Path.Combine(Environment.SystemDirectory, path);
                    if (File.Exists(sysPath))
                    {
                        string icon = ExtractIconBase64(sysPath);
                        appMap[name] = new InstalledAppItem(name, sysPath, icon);
                    }
                    else
                    {
                        appMap[name] = new InstalledAppItem(name, path, "");
                    }
                }
            }
        }

        /// <summary>
        /// All-users Start Menu programs are scanned before the current user's, so a shortcut name
        /// present in both keeps the all-users link.
        /// </summary>
        private static void ScanStartMenuPrograms(Dictionary<string, InstalledAppItem> appMap)
        {
            string[] startMenuDirs = {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };

            foreach (var dir in startMenuDirs)
            {
                // A folder that fails to enumerate is abandoned entirely through the outer catch.
                // A single bad shortcut is skipped by the inner catch.
                if (!Directory.Exists(dir)) continue;
                try
                {
                    var lnkFiles = Directory.GetFiles(dir, "*.lnk", SearchOption.AllDirectories);
                    foreach (var lnk in lnkFiles)
                    {
                        try
                        {
                            string appName = Path.GetFileNameWithoutExtension(lnk);
                            // Uninstaller and help shortcuts are filtered out by name before
                            // insertion.
                            if (appName.StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase) ||
                                appName.StartsWith("제거", StringComparison.OrdinalIgnoreCase) ||
                                appName.Contains("Help", StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (!appMap.ContainsKey(appName))
                            {
                                string icon = ExtractIconBase64(lnk);
                                appMap[appName] = new InstalledAppItem(appName, lnk, icon);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads the machine-wide App Paths key. Each subkey's default value holds an executable
        /// path, and the key name minus its extension becomes the entry name, e.g. subkey
        /// "excel.exe" gives "excel".
        /// </summary>
        private static void ScanRegistryAppPaths(Dictionary<string, InstalledAppItem> appMap)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"))
                {
                    if (key != null)
                    {
                        foreach (var subName in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (var subKey = key.OpenSubKey(subName))
                                {
                                    string? defaultVal = subKey?.GetValue("") as string;
                                    if (!string.IsNullOrEmpty(defaultVal))
                                    {
                                        // Registry values may be stored quoted. Quotes are
                                        // stripped before the existence check, which would
                                        // otherwise fail.
                                        defaultVal = defaultVal.Trim('"');
                                        if (File.Exists(defaultVal))
                                        {
                                            string name = Path.GetFileNameWithoutExtension(subName);
                                            if (!appMap.ContainsKey(name))
                                            {
                                                string icon = ExtractIconBase64(defaultVal);
                                                appMap[name] = new InstalledAppItem(name, defaultVal, icon);
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds only processes that have a visible main window and title, keyed by process name so
        /// later duplicates of the same program are ignored.
        /// </summary>
        private static void ScanRunningProcesses(Dictionary<string, InstalledAppItem> appMap)
        {
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.MainWindowHandle == IntPtr.Zero || string.IsNullOrEmpty(p.MainWindowTitle))
                            continue;

                        string title = p.MainWindowTitle;
                        string processName = p.ProcessName;
                        if (!appMap.ContainsKey(processName))
                        {
                            string? path = null;
                            // MainModule can throw, for example for processes the caller cannot
                            // access. The entry then falls back to "<process>.exe" with no icon.
                            try { path = p.MainModule?.FileName; } catch { }

                            string icon = !string.IsNullOrEmpty(path) ? ExtractIconBase64(path) : "";
                            // The display name includes the window title cut to 20 characters, so
                            // the entry shows what is currently open.
                            appMap[processName] = new InstalledAppItem($"{processName} (실행 중: {TruncateString(title, 20)})", path ?? $"{processName}.exe", icon);
                        }
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the system directory by file name, e.g. "notepad.exe" becomes the
        /// system-directory path. If neither location exists, the input comes back unchanged for
        /// the caller's own existence check.
        /// </summary>
        private static string ResolveExecutablePath(string path)
        {
            if (File.Exists(path)) return path;
            string sysPath = Path.Combine(Environment.SystemDirectory, Path.GetFileName(path));
            if (File.Exists(sysPath)) return sysPath;
            return path;
        }

        // =========================================================================
        // 아이콘 추출 (ExtractIconBase64)
        // =========================================================================
        public static string ExtractIconBase64(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return "";

                System.Drawing.Icon? icon = null;

                // 주어진 파일에 연결된 아이콘 추출
                try
                {
                    icon = System.Drawing.Icon.ExtractAssociatedIcon(filePath);
                }
                catch { }

                if (icon == null) return "";

                // The icon, the bitmap and the stream are all disposed once the PNG bytes are
                // encoded.
                using (icon)
                using (var bmp = icon.ToBitmap())
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Example: a 27-character title with maxLen 20 becomes its first 20 characters plus "...",
        /// 23 characters in all. Null and short values are returned unchanged.
        /// </summary>
        private static string TruncateString(string value, int maxLen)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLen)
                return value;
            return value.Substring(0, maxLen) + "...";
        }
    }
}
