/*
 * A small borderless, topmost panel that drives the main form while it is out of the way. It lets
 * the user run a stored project chosen from a list, stop execution, return to the main window, or
 * open the coordinate picker or area capture. Every button action is delegated to Form1, and the
 * project list is read from ProjectStorageManager. UpdateExecutionStatus may be called from any
 * thread and marshals onto the UI thread before touching the status label. Dragging works through
 * the custom title bar using Win32 messages, and the close button only hides the form, so the
 * instance and its list survive.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace blockly_net_webview2
{
    public class FloatingControllerForm : Form
    {
        // 윈도우 드래깅을 위한 API
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat the press as one on a title
        /// bar and run its own window-move loop. ReleaseCapture must come first so the control that
        /// got the mouse-down no longer holds the mouse.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        private readonly Form1 _mainForm;
        private readonly ProjectStorageManager _projectManager;

        /// <summary>
        /// These controls are created in InitializeLayout, which the constructor runs before
        /// anything reads them, hence the null-forgiving uses later.
        /// </summary>
        private ComboBox? _cboProjects;
        private Button? _btnRun;
        private Button? _btnStop;
        private Button? _btnPick;
        private Button? _btnCapture;
        private Label? _lblStatus;

        public FloatingControllerForm(Form1 mainForm, ProjectStorageManager projectManager)
        {
            _mainForm = mainForm;
            _projectManager = projectManager;

            InitializeLayout();
            // Must follow InitializeLayout, because RefreshProjectsList fills _cboProjects.
            RefreshProjectsList();
        }

        private void InitializeLayout()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.Size = new Size(300, 186);
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.BackColor = Color.FromArgb(30, 41, 59); // Slate-800
            this.DoubleBuffered = true;

            // 화면 우측 상단에 초기 배치
            Rectangle screen = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            // Places the form 20 px in from the right of the working area and 40 px down. For a
            // 1920-wide area, X = 1920 - 300 - 20 = 1600.
            this.Location = new Point(screen.Right - this.Width - 20, 40);

            // 커스텀 타이틀 패널 (드래그 핸들러)
            var panelTitle = new Panel
            {
                Dock = DockStyle.Top,
                Height = 32,
                BackColor = Color.FromArgb(15, 23, 42) // Slate-900
            };
            panelTitle.MouseDown += TitlePanel_MouseDown;

            var lblTitle = new Label
            {
                Text = "⚡ Blockly Macro Controller",
                ForeColor = Color.FromArgb(241, 245, 249),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(8, 8)
            };
            // The label covers part of the title panel, so it gets the same handler to keep drags
            // working when started on the text.
            lblTitle.MouseDown += TitlePanel_MouseDown;

            var btnClose = new Button
            {
                Text = "✕",
                ForeColor = Color.LightGray,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(24, 24),
                Location = new Point(this.Width - 28, 4),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // Hiding instead of closing keeps the form reusable.
            btnClose.Click += (s, e) => this.Hide();

            panelTitle.Controls.Add(lblTitle);
            panelTitle.Controls.Add(btnClose);
            this.Controls.Add(panelTitle);

            // 프로젝트 선택 콤보박스
            _cboProjects = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(12, 42),
                Size = new Size(276, 26),
                Font = new Font("Segoe UI", 9f),
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            this.Controls.Add(_cboProjects);

            // 실행 버튼
            _btnRun = new Button
            {
                Text = "▶️ 실행",
                Location = new Point(12, 74),
                Size = new Size(88, 34),
                BackColor = Color.FromArgb(34, 197, 94), // Green-500
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnRun.FlatAppearance.BorderSize = 0;
            _btnRun.Click += BtnRun_Click;

            // 정지 버튼
            _btnStop = new Button
            {
                Text = "⏹️ 정지",
                Location = new Point(106, 74),
                Size = new Size(88, 34),
                BackColor = Color.FromArgb(239, 68, 68), // Red-500
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnStop.FlatAppearance.BorderSize = 0;
            _btnStop.Click += BtnStop_Click;

            // 복귀 버튼
            var btnRestore = new Button
            {
                Text = "🪟 메인",
                Location = new Point(200, 74),
                Size = new Size(88, 34),
                BackColor = Color.FromArgb(59, 130, 246), // Blue-500
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnRestore.FlatAppearance.BorderSize = 0;
            btnRestore.Click += (s, e) => _mainForm.RestoreFromFloating();

            this.Controls.Add(_btnRun);
            this.Controls.Add(_btnStop);
            this.Controls.Add(btnRestore);

            // 좌표/색상 피커 버튼
            _btnPick = new Button
            {
                Text = "🎯 좌표/색상 피커",
                Location = new Point(12, 114),
                Size = new Size(135, 26),
                BackColor = Color.FromArgb(71, 85, 105), // Slate-600
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5f),
                Cursor = Cursors.Hand
            };
            _btnPick.FlatAppearance.BorderSize = 0;
            _btnPick.Click += (s, e) => _mainForm.OpenCoordinatePicker();

            // 화면 영역 캡처 버튼
            _btnCapture = new Button
            {
                Text = "✂️ 화면 영역 캡처",
                Location = new Point(153, 114),
                Size = new Size(135, 26),
                BackColor = Color.FromArgb(71, 85, 105), // Slate-600
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5f),
                Cursor = Cursors.Hand
            };
            _btnCapture.FlatAppearance.BorderSize = 0;
            _btnCapture.Click += (s, e) => _mainForm.OpenAreaCapture();

            this.Controls.Add(_btnPick);
            this.Controls.Add(_btnCapture);

            // 상태바 레이블
            _lblStatus = new Label
            {
                Text = "중단: Ctrl + Alt + Q (실행 중 ESC 2회)",
                Location = new Point(10, 145),
                Size = new Size(280, 34),
                Font = new Font("Malgun Gothic", 7.8f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184), // Slate-400
                TextAlign = ContentAlignment.MiddleCenter
            };

            this.Controls.Add(_lblStatus);
        }

        /// <summary>
        /// Returns quietly once the form is disposed. Off the UI thread it re-posts itself with
        /// BeginInvoke, so the caller is not blocked. A non-empty custom message replaces the
        /// default text, shown green while running and amber otherwise. A null or empty message
        /// selects one of the two default texts.
        /// </summary>
        public void UpdateExecutionStatus(bool isRunning, string? customMessage = null)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => UpdateExecutionStatus(isRunning, customMessage)));
                return;
            }

            if (!string.IsNullOrEmpty(customMessage))
            {
                _lblStatus!.Text = customMessage;
                _lblStatus.ForeColor = isRunning ? Color.FromArgb(74, 222, 128) : Color.FromArgb(251, 191, 36);
                return;
            }

            if (isRunning)
            {
                _lblStatus!.Text = "🟢 매크로 실행 중...\n(중단: Ctrl + Alt + Q 또는 ESC 2회)";
                _lblStatus.ForeColor = Color.FromArgb(74, 222, 128); // Green-400
            }
            else
            {
                _lblStatus!.Text = "중단: Ctrl + Alt + Q (실행 중 ESC 2회)";
                _lblStatus.ForeColor = Color.FromArgb(148, 163, 184);
            }
        }

        /// <summary>
        /// Only the left button starts a drag, and other buttons are ignored.
        /// </summary>
        private void TitlePanel_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch, prefixing favorites with "⭐ " and selecting the first
        /// entry when any exist. Any exception is swallowed, which can leave the list empty or
        /// partly filled with no message. Being public, it can be called again to pick up changes
        /// in stored projects.
        /// </summary>
        public void RefreshProjectsList()
        {
            try
            {
                _cboProjects!.Items.Clear();
                var projects = _projectManager.GetLocalProjects();
                foreach (var p in projects)
                {
                    string prefix = p.IsFavorite ? "⭐ " : "";
                    _cboProjects.Items.Add(prefix + p.Name);
                }

                if (_cboProjects.Items.Count > 0)
                {
                    _cboProjects.SelectedIndex = 0;
                }
            }
            catch { }
        }

        private void BtnRun_Click(object? sender, EventArgs e)
        {
            string selected = _cboProjects?.SelectedItem?.ToString() ?? "";
            // Removes the favorite marker that RefreshProjectsList prepends, so the plain project
            // name reaches RunProjectByName.
            selected = selected.Replace("⭐ ", "").Trim();

            // Covers both an empty list and no selection, since a missing SelectedItem becomes an
            // empty string above.
            if (string.IsNullOrEmpty(selected))
            {
                MessageBox.Show("실행할 프로젝트를 선택하세요.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _mainForm.RunProjectByName(selected);
        }

        private void BtnStop_Click(object? sender, EventArgs e)
        {
            // Stopping is delegated entirely to the main form, and this form's status label
            // changes only through UpdateExecutionStatus.
            _mainForm.StopAutomationExecution();
        }
    }
}
