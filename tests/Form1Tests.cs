using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace blockly_net_webview2.Tests
{
    /// <summary>
    /// The main window as the program opens it, with projects under the test's own folder.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        private sealed class TestForm1 : Form1
        {
            public void SendStopHotkey()
            {
                var message = Message.Create(Handle, 0x0312, (IntPtr)1, IntPtr.Zero);
                WndProc(ref message);
            }
        }

        private readonly ProjectStorageManager _storage;
        private readonly TestForm1 _form;

        public Form1Tests()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (Directory.Exists(Path.Combine(baseDir, "projects"))) Directory.Delete(Path.Combine(baseDir, "projects"), true);
            File.Delete(Path.Combine(baseDir, "favorite_projects.json"));
            _storage = new ProjectStorageManager();
            _storage.SaveProject("stored", "<xml id=\"ws\"/>", "print('stored')");
            _form = UiThread.Invoke(() =>
            {
                var form = new TestForm1();
                form.Show();
                form.Activate();
                return form;
            });
        }

        public void Dispose()
        {
            UiThread.Invoke(() =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
            });
        }

        private T Find<T>(string name) where T : Control => UiThread.Find<T>(_form, name);

        private void Click(string button) => UiThread.Invoke(() => Find<Button>(button).PerformClick());

        private string[] ListItems() => UiThread.Invoke(() => Find<ListBox>("lstProjects").Items.Cast<string>().ToArray());

        private string LogText() => UiThread.Invoke(() => Find<TextBox>("txtLog").Text);

        private void Select(string item) => UiThread.Invoke(() => Find<ListBox>("lstProjects").SelectedItem = item);

        private void Edit(string name, string? script = null) => UiThread.Invoke(() =>
        {
            Find<TextBox>("txtName").Text = name;
            if (script != null) Find<TextBox>("txtScript").Text = script;
        });

        private FloatingControllerForm? Panel() =>
            UiThread.Invoke(() => Application.OpenForms.OfType<FloatingControllerForm>().SingleOrDefault());

        [Fact]
        public void ProjectsAreSavedFavouritedRenamedDuplicatedAndDeleted()
        {
            Click("btnNew");
            Edit("alpha", "print('a')");
            Click("btnSave");
            Click("btnNew");
            Edit("beta", "print('b')");
            Click("btnSave");
            Select("alpha");
            Click("btnFavorite");
            Assert.Equal("⭐ alpha", ListItems()[0]);

            Select("beta");
            Edit("gamma");
            Click("btnRename");
            Select("gamma");
            Edit("delta");
            Click("btnDuplicate");
            Assert.Equal(new[] { "⭐ alpha", "delta", "gamma", "stored" }, ListItems().Take(2).Concat(ListItems().Skip(2).OrderBy(n => n)).ToArray());
            Assert.Equal("print('b')", _storage.LoadProject("delta")!.Python);

            // Saving an opened project keeps its workspace xml.
            Select("stored");
            Edit("stored", "print('edited')");
            Click("btnSave");
            Assert.Equal("<xml id=\"ws\"/>", _storage.LoadProject("stored")!.Xml);
            Assert.Equal("print('edited')", _storage.LoadProject("stored")!.Python);

            // Delete asks first; Enter answers the confirmation's default button, Yes.
            Select("delta");
            UiThread.Invoke(() => _form.BeginInvoke(new Action(() => Find<Button>("btnDelete").PerformClick())));
            UiThread.WaitFor(() => Application.OpenForms.Count > 1, "the confirmation");
            Point box = UiThread.CenterOf(UiThread.Invoke(() => Application.OpenForms[Application.OpenForms.Count - 1]));
            UiThread.SetCursorPos(box.X, box.Y);
            UiThread.PressKey(0x0D);
            UiThread.WaitFor(() => !Find<ListBox>("lstProjects").Items.Contains("delta"), "the deleted project to leave the list");
            Assert.Null(_storage.LoadProject("delta"));
        }

        [Fact]
        public void RunsStopWithTheStopButtonEscapeTwiceAndTheHotkey()
        {
            Edit("sleeper", "time.sleep(30)\nprint('never')");
            foreach (var stop in new Action[]
            {
                () => Click("btnStop"),
                () => { UiThread.PressKey(0x1B); UiThread.PressKey(0x1B); },
                () => UiThread.Invoke(_form.SendStopHotkey)
            })
            {
                UiThread.Invoke(() => Find<TextBox>("txtLog").Clear());
                Click("btnRun");
                UiThread.WaitFor(() => Find<TextBox>("txtLog").Text.Contains("sleep(30s)"), "the run to start");
                System.Threading.Thread.Sleep(300);
                stop();
                UiThread.WaitFor(() => Find<TextBox>("txtLog").Text.Contains("[결과] ⏹️ Stopped after 0 line(s)."), "the run to stop");
                Assert.DoesNotContain("never", LogText());
            }
        }

        [Fact]
        public void FloatingPanelListsAndRunsProjectsAndRestoresTheMainWindow()
        {
            Click("btnFloating");
            UiThread.WaitFor(() => Panel()?.Visible == true, "the floating panel");
            var panel = Panel()!;
            var restore = UiThread.FindByText<Button>(panel, "🪟 메인");
            Point target = UiThread.CenterOf(restore);
            _storage.SaveProject("restorer", "", $"print('from panel')\npyautogui.click({target.X}, {target.Y})");
            _storage.ToggleFavorite("restorer");
            UiThread.Invoke(() => panel.RefreshProjectsList());

            var combo = UiThread.Invoke(() => panel.Controls.OfType<ComboBox>().Single());
            Assert.Equal("⭐ restorer", UiThread.Invoke(() => combo.SelectedItem));
            UiThread.Invoke(() => UiThread.FindByText<Button>(panel, "▶️ 실행").PerformClick());

            UiThread.WaitFor(() => !panel.Visible, "the script's click on 🪟 to hide the panel");
            UiThread.WaitFor(() => panel.Controls.OfType<Label>().Single().Text == "✅ Completed: 2 line(s) executed.", "the panel's status");
            Assert.Contains("💬 from panel", LogText());

            UiThread.Invoke(() => _form.RunProjectByName("missing"));
            Assert.Equal("❌ 프로젝트 없음: missing", UiThread.Invoke(() => panel.Controls.OfType<Label>().Single().Text));
        }

        [Fact]
        public void PickerReportsThePointAndColourAndCaptureSavesTheArea()
        {
            UiThread.Invoke(_form.OpenCoordinatePicker);
            UiThread.WaitFor(() => Application.OpenForms.OfType<CoordinatePickerOverlayForm>().Any(f => f.Visible), "the picker");
            new AutomationEngine(_ => { }, "").ExecutePythonCodeAsync("pyautogui.click(50, 60)", default).Wait();
            UiThread.WaitFor(() => Regex.IsMatch(Find<TextBox>("txtLog").Text, "🎯 좌표/색상: 50, 60, #[0-9A-F]{6}"), "the picked point");

            UiThread.Invoke(_form.OpenAreaCapture);
            UiThread.WaitFor(() => Application.OpenForms.OfType<AreaCaptureOverlayForm>().Any(f => f.Visible), "the capture overlay");
            new AutomationEngine(_ => { }, "").ExecutePythonCodeAsync("pyautogui.moveTo(100, 120)\npyautogui.dragTo(300, 220, duration=0.3)", default).Wait();
            UiThread.WaitFor(() => Find<TextBox>("txtLog").Text.Contains("💾 캡처 저장: "), "the saved capture");
            Assert.Contains("✂️ 캡처 영역: 100, 120, 200 × 100", LogText());
            string path = Regex.Match(LogText(), "💾 캡처 저장: (.*\\.png)").Groups[1].Value;
            using (var image = Image.FromFile(path))
                Assert.Equal(new Size(200, 100), image.Size);
        }

        [Fact]
        public void RecordButtonStartsAndStopsARecording()
        {
            Click("btnRecord");
            Assert.Equal("⏹ 녹화 중지", UiThread.Invoke(() => Find<Button>("btnRecord").Text));
            Click("btnRecord");
            Assert.Equal("⏺ 녹화", UiThread.Invoke(() => Find<Button>("btnRecord").Text));
            Assert.Contains("⏺ 녹화 종료: 0줄", LogText());
        }
    }
}
