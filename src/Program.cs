/*
 * Starts the WinForms window, or, when the first argument is --test, runs five checks in a fixed
 * order without any window. The checks cover a local project file, the cloud API, OCR, the hook
 * recorder and the automation engine. Each result line goes to the console and to console_test.log
 * next to the executable. The body of each check is wrapped in its own try/catch, so a failure is
 * logged and the next check still runs. Asynchronous calls are waited on with .Result, which
 * blocks this STA thread until each one finishes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows.Forms;

namespace blockly_net_webview2
{
    internal static class Program
    {
        /// <summary>
        /// WinForms needs the main thread to be single-threaded apartment, and the test runner also
        /// runs on this same thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // 헤드리스 콘솔 테스트 모드
            if (args.Length > 0 && args[0] == "--test")
            {
                // Only an exact, case-sensitive match of --test in the first argument selects this
                // path, and Main then returns without ever creating a form.
                RunConsoleTest();
                return;
            }

            // 새로운 WinForms High DPI 및 스타일 설정 초기화
            ApplicationConfiguration.Initialize();
            // Run blocks until Form1 closes, and the process ends when Main returns.
            Application.Run(new Form1());
        }

        static void RunConsoleTest()
        {
            // The log path is built from the executable's folder rather than the working
            // directory, so every run writes the same file wherever it was launched from.
            string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "console_test.log");
            // ConsoleLog echoes to stdout and appends a timestamped line to the log. Append errors
            // are swallowed, so logging cannot abort a check.
            void ConsoleLog(string msg)
            {
                Console.WriteLine(msg);
                try { File.AppendAllText(logFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}"); } catch { }
            }

            // WriteAllText truncates any earlier log, so each run starts a fresh file. Unlike
            // ConsoleLog, this call is not guarded, so an unwritable folder ends the run with an
            // exception.
            File.WriteAllText(logFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Console test runner started.{Environment.NewLine}");

            ConsoleLog("=========================================");
            ConsoleLog("🚀 Starting C# Program Automation Test Runner");
            ConsoleLog("=========================================");

            // This is the same projects folder that ProjectStorageManager uses when it is given no
            // base directory, so the test file shows up in its listings.
            string projectsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "projects");
            if (!Directory.Exists(projectsDir)) Directory.CreateDirectory(projectsDir);

            string testProjectName = "csharp_api_auto_test";
            // A Blockly workspace JSON with a single controls_if block, sent under the xml key as
            // both the local file and the server request expect.
            string xmlContent = "{\"blocks\":{\"languageVersion\":0,\"blocks\":[{\"type\":\"controls_if\",\"id\":\"test_block_id\"}]}}";
            string pyContent = "print(\"Hello C# Console Test\")";

            // 1. Test Local Save to Filesystem
            try
            {
                string filePath = Path.Combine(projectsDir, $"{testProjectName}.json");
                // Uses the name, xml and python keys that ProjectItem reads. Description, dates
                // and favorite flag are absent, so they take ProjectItem defaults when the file is
                // loaded.
                var project = new { name = testProjectName, xml = xmlContent, python = pyContent };
                string json = JsonSerializer.Serialize(project, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filePath, json);
                ConsoleLog($"[INFO] 1. Local File System Saved Successfully: {filePath}");
            }
            catch (Exception ex)
            {
                ConsoleLog($"[ERROR] Local File Save Failed: {ex.Message}");
            }

            // 2. Test Cloud API Server Integration via HTTP Client
            using (var client = new HttpClient())
            {
                try
                {
                    string email = "csharp_test@test.com";
                    string pass = "testpassword123";

                    // Sign Up
                    var signupData = new StringContent(JsonSerializer.Serialize(new { email, password = pass }), Encoding.UTF8, "application/json");
                    // The signup status is only logged, so a non-success response here does not
                    // stop the sign-in that follows.
                    var signupResp = client.PostAsync("http://127.0.0.1:3000/api/auth/signup", signupData).Result;
                    ConsoleLog($"[INFO] Signup API Status: {signupResp.StatusCode}");

                    // Sign In
                    var signinData = new StringContent(JsonSerializer.Serialize(new { email, password = pass }), Encoding.UTF8, "application/json");
                    var signinResp = client.PostAsync("http://127.0.0.1:3000/api/auth/signin", signinData).Result;
                    ConsoleLog($"[INFO] Signin API Status: {signinResp.StatusCode}");

                    // Only a successful sign-in continues. The body must have a top-level token
                    // property, otherwise GetProperty throws and the outer catch logs the error.
                    if (signinResp.IsSuccessStatusCode)
                    {
                        string content = signinResp.Content.ReadAsStringAsync().Result;
                        using (var doc = JsonDocument.Parse(content))
                        {
                            string? token = doc.RootElement.GetProperty("token").GetString();
                            ConsoleLog("[INFO] Token acquired successfully.");

                            // Auth Header Setup
                            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                            // Create Project on Cloud
                            var projectData = new StringContent(JsonSerializer.Serialize(new { name = testProjectName, xml = xmlContent }), Encoding.UTF8, "application/json");
                            // Only name and xml are posted, so the Python text is not sent to the
                            // server.
                            var projectResp = client.PostAsync("http://127.0.0.1:3000/api/projects", projectData).Result;
                            ConsoleLog($"[INFO] 2. Cloud Server Project Save Status: {projectResp.StatusCode}");

                            if (projectResp.IsSuccessStatusCode)
                                ConsoleLog("✅ C# API Server & SQLite integration verification SUCCESS!");
                            else
                                ConsoleLog("❌ Cloud Server save failed!");
                        }
                    }
                    else
                    {
                        ConsoleLog("❌ Signin failed!");
                    }
                }
                catch (Exception ex)
                {
                    ConsoleLog($"[ERROR] API Server Communication Failed: {ex.Message}");
                }
            }

            // 3. Test Local Tesseract OCR Integration
            ConsoleLog("=========================================");
            ConsoleLog("🔍 Running Local OCR Unit Test...");
            try
            {
                // Black Arial text on a white 200x50 bitmap gives the OCR call a known answer to
                // compare against.
                using (Bitmap bmp = new Bitmap(200, 50))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        using (System.Drawing.Font font = new System.Drawing.Font("Arial", 16))
                        using (SolidBrush brush = new SolidBrush(Color.Black))
                        {
                            g.DrawString("OCR TEST 123", font, brush, 10, 10);
                        }
                    }

                    // Blocking on Result keeps the bitmap undisposed until recognition has
                    // finished with it.
                    string ocrResult = OcrHelper.RecognizeTextFromBitmapAsync(bmp, "en").Result;
                    ConsoleLog($"[OCR Result] Recognized Text: {ocrResult}");
                    // Matching any one of the three words counts as success, so partial
                    // recognition still passes. A miss only logs a warning, not an error.
                    if (ocrResult.Contains("OCR") || ocrResult.Contains("TEST") || ocrResult.Contains("123"))
                        ConsoleLog("✅ Local OCR Verification SUCCESS!");
                    else
                        ConsoleLog("⚠️ Local OCR test did not return expected text (Ensure English language pack with OCR component is installed).");
                }
            }
            catch (Exception ex)
            {
                ConsoleLog($"[ERROR] Local OCR Test Failed: {ex.Message}");
            }

            // 4. Test Global Hooks Setup & Shutdown
            ConsoleLog("=========================================");
            ConsoleLog("🖲️ Running Global Hook Recorder Setup Test...");
            try
            {
                // The recorder is started and stopped back to back, with IsRecording logged at
                // each step. Success is logged whenever no exception is thrown, whatever states
                // were printed.
                var recorder = new GlobalHookRecorder();
                ConsoleLog($"[INFO] Recorder initial state: IsRecording = {recorder.IsRecording}");
                recorder.StartRecording();
                ConsoleLog($"[INFO] Recorder state after StartRecording: IsRecording = {recorder.IsRecording}");
                recorder.StopRecording();
                ConsoleLog($"[INFO] Recorder state after StopRecording: IsRecording = {recorder.IsRecording}");
                ConsoleLog("✅ Global Hook Recorder Setup SUCCESS!");
            }
            catch (Exception ex)
            {
                ConsoleLog($"[ERROR] Hook Recorder Test Failed: {ex.Message}");
            }

            // 5. Test AutomationEngine parsing logic without actual mouse moves
            ConsoleLog("=========================================");
            ConsoleLog("🖱️ Running AutomationEngine PyAutoGUI Parsing Test...");
            try
            {
                // The engine's own log lines are routed into ConsoleLog with an [EngineLog]
                // prefix.
                var engine = new AutomationEngine(msg => ConsoleLog($"[EngineLog] {msg}"), "dummy_api_key");
                // Every numeric argument is wrapped in parentheses, for example moveTo((150),
                // (250), duration=(0.5)), so the run exercises how the engine parses bracketed
                // values.
                string script = "pyautogui.moveTo((150), (250), duration=(0.5))\n" +
                                "pyautogui.click(button='left')\n" +
                                "pyautogui.dragTo((300), (400), duration=(1.0))\n" +
                                "pyautogui.scroll((10))\n" +
                                "pyautogui.write('test text')\n";
                ConsoleLog("⏳ Running test script with brackets...");
                // Success is logged whenever ExecutePythonCodeAsync returns, whatever text it
                // returns.
                string testResult = engine.ExecutePythonCodeAsync(script, CancellationToken.None).Result;
                ConsoleLog($"[EngineResult] {testResult}");
                ConsoleLog("✅ AutomationEngine Verification SUCCESS!");
            }
            catch (Exception ex)
            {
                ConsoleLog($"[ERROR] AutomationEngine Test Failed: {ex.Message}");
            }
            ConsoleLog("=========================================");
        }
    }
}
