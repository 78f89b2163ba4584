/*
 * Shows a full-screen, topmost, dimmed overlay on the primary monitor so the user can pick a
 * screen point and read its color. A 16 ms timer polls the cursor and samples the pixel under it
 * through a one-pixel screen copy. It repaints only when the position changes, drawing guide
 * lines, a target ring and a floating info box. A left click passes the cursor's screen position
 * and sampled color to the constructor's callback, then closes. Right click or Escape closes
 * without calling it, and closing stops and disposes the timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace blockly_net_webview2
{
    public class CoordinatePickerOverlayForm : Form
    {
        private readonly Action<Point, Color> _onCoordinateSelected;
        private readonly Timer _renderTimer;
        private Point _currentMousePos = Point.Empty;
        private Color _currentPixelColor = Color.Black;

        public CoordinatePickerOverlayForm(Action<Point, Color> onCoordinateSelected)
        {
            _onCoordinateSelected = onCoordinateSelected;

            // 폼 기본 설정
            this.FormBorderStyle = FormBorderStyle.None;
            // Manual placement keeps the Bounds set below from being moved by the default start
            // position logic.
            this.WindowState = FormWindowState.Normal;
            this.StartPosition = FormStartPosition.Manual;

            // 주 모니터 전체 화면을 덮도록 경계 조정
            var screen = Screen.PrimaryScreen;
            if (screen != null)
            {
                this.Bounds = screen.Bounds;
            }
            else
            {
                // Falls back to a fixed 1920x1080 area when no primary screen is reported.
                this.Bounds = new Rectangle(0, 0, 1920, 1080);
            }

            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.DoubleBuffered = true;
            this.Cursor = Cursors.Cross;
            this.BackColor = Color.Black; // 투명 마스크 배경
            this.Opacity = 0.85;         // 불투명도 85% (화면이 약간 보이도록 설정)

            // 키보드 입력을 받기 위해 키 미리보기 활성화
            this.KeyPreview = true;
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    this.Close();
                }
            };

            // 마우스 클릭 시 선택 완료
            this.MouseClick += (s, e) =>
            {
                // Cursor.Position is used instead of the event's client location so the callback
                // gets true screen coordinates, the same space CopyFromScreen reads from. A null
                // callback just closes the form.
                if (e.Button == MouseButtons.Left)
                {
                    // 클릭한 지점의 실제 스크린 좌표 획득
                    Point clickedPos = Cursor.Position;

                    // 선택한 좌표의 픽셀 색상 획득
                    Color pixelColor = GetScreenPixelColor(clickedPos.X, clickedPos.Y);

                    // 콜백 호출
                    _onCoordinateSelected?.Invoke(clickedPos, pixelColor);

                    this.Close();
                }
                else if (e.Button == MouseButtons.Right)
                {
                    this.Close(); // 우클릭 시 취소
                }
            };

            // 실시간 마우스 이동 감시 및 그리기 타이머 설정
            _renderTimer = new Timer { Interval = 16 }; // 약 60 FPS
            // Sampling and invalidating only when the cursor moved means a still cursor costs no
            // screen copy or repaint. It also means a pixel that changes under a stationary cursor
            // keeps its old color.
            _renderTimer.Tick += (s, e) =>
            {
                Point currentPos = Cursor.Position;
                if (currentPos != _currentMousePos)
                {
                    _currentMousePos = currentPos;
                    _currentPixelColor = GetScreenPixelColor(currentPos.X, currentPos.Y);
                    this.Invalidate(); // 다시 그리기를 트리거
                }
            };
            _renderTimer.Start();

            // Stopping the timer here keeps ticks from sampling or invalidating a form that is
            // closing.
            this.FormClosing += (s, e) =>
            {
                _renderTimer.Stop();
                _renderTimer.Dispose();
            };
        }

        /// <summary>
        /// Copies a 1x1 block at (x, y) into a 32-bit bitmap and reads it back. Any exception
        /// yields Black, the same value as the initial color, so a failed capture looks like a
        /// black pixel.
        /// </summary>
        private static Color GetScreenPixelColor(int x, int y)
        {
            try
            {
                using (var bmp = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(x, y, 0, 0, new Size(1, 1), CopyPixelOperation.SourceCopy);
                        return bmp.GetPixel(0, 0);
                    }
                }
            }
            catch
            {
                return Color.Black;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Screen coordinates are drawn as client coordinates. They line up because the
            // borderless form is placed on the primary screen's bounds, whose origin is (0,0).
            int x = _currentMousePos.X;
            int y = _currentMousePos.Y;

            // 1. 전체 가로/세로 축 가이드 라인 그리기
            using (var linePen = new Pen(Color.FromArgb(180, 239, 68, 68), 1.0f))
            {
                linePen.DashStyle = DashStyle.Dash;
                g.DrawLine(linePen, 0, y, this.Width, y); // 가로 라인
                g.DrawLine(linePen, x, 0, x, this.Height); // 세로 라인
            }

            // 2. 마우스 지점 타겟 서클 및 십자선 표시
            using (var targetPen = new Pen(Color.FromArgb(250, 204, 21), 2.0f))
            {
                g.DrawEllipse(targetPen, x - 16, y - 16, 32, 32);
                g.DrawEllipse(Pens.Black, x - 2, y - 2, 4, 4);
            }

            // 3. 정보 플로팅 툴팁 창 (HUD) 구성
            string hexColor = $"#{_currentPixelColor.R:X2}{_currentPixelColor.G:X2}{_currentPixelColor.B:X2}";
            string infoText = $"X: {x},  Y: {y}\nColor: {hexColor}\n(클릭: 선택 확정 | ESC: 취소)";

            int boxWidth = 220;
            int boxHeight = 70;
            int boxX = x + 25;
            int boxY = y + 25;

            // 화면 경계 초과 시 마우스 반대 방향으로 플로팅 이동
            if (boxX + boxWidth > this.Width) boxX = x - boxWidth - 25;
            if (boxY + boxHeight > this.Height) boxY = y - boxHeight - 25;

            using (var boxBrush = new SolidBrush(Color.FromArgb(230, 15, 23, 42)))
            using (var borderPen = new Pen(Color.FromArgb(99, 102, 241), 2.0f))
            using (var textBrush = new SolidBrush(Color.White))
            using (var colorBrush = new SolidBrush(_currentPixelColor))
            using (var font = new Font("Segoe UI", 9.5f, FontStyle.Bold))
            {
                Rectangle boxRect = new Rectangle(boxX, boxY, boxWidth, boxHeight);
                g.FillRectangle(boxBrush, boxRect);
                g.DrawRectangle(borderPen, boxRect);

                // 픽셀 색상 렌더링 박스 표시
                Rectangle swatchRect = new Rectangle(boxX + 12, boxY + 14, 24, 24);
                g.FillRectangle(colorBrush, swatchRect);
                g.DrawRectangle(Pens.White, swatchRect);

                // 정보 텍스트 렌더링
                g.DrawString(infoText, font, textBrush, boxX + 44, boxY + 10);
            }
        }
    }
}
