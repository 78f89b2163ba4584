using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace blockly_net_webview2
{
    public class AreaCaptureOverlayForm : Form
    {
        private readonly Action<Rectangle, Bitmap?> _onAreaCaptured;
        private Bitmap? _screenSnapshot;
        
        private Point _startPoint = Point.Empty;
        private Point _currentPoint = Point.Empty;
        private bool _isDragging = false;

        public AreaCaptureOverlayForm(Action<Rectangle, Bitmap?> onAreaCaptured)
        {
            _onAreaCaptured = onAreaCaptured;

            this.FormBorderStyle = FormBorderStyle.None;
            this.WindowState = FormWindowState.Normal;
            // Manual placement with a normal window state keeps the assigned Bounds exactly.
            this.StartPosition = FormStartPosition.Manual;
            
            // Only the primary screen is covered. The fixed size is used only when no primary
            // screen is reported.
            var area = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
            this.Bounds = area;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            
            // Prevents flicker, since every mouse move repaints the whole form.
            this.DoubleBuffered = true;
            this.Cursor = Cursors.Cross;

            // 페인트 이벤트 내 성능 저하 방지: 캡처 시작 시 화면 스냅숏 한 번만 찍어 캐싱
            try
            {
                _screenSnapshot = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(_screenSnapshot))
                {
                    // Taken in the constructor, before the form is shown, so the overlay never
                    // appears in the snapshot.
                    g.CopyFromScreen(area.X, area.Y, 0, 0, area.Size, CopyPixelOperation.SourceCopy);
                }
            }
            catch
            {
                // 캡처 구역 좌표 설정 혹은 구역 획득 실패 시 예외 방어
                _screenSnapshot = null;
            }

            this.KeyPreview = true;
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    // Cancelling never calls the callback.
                    this.Close();
                }
            };

            this.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    _isDragging = true;
                    _startPoint = e.Location;
                    _currentPoint = e.Location;
                    this.Invalidate();
                }
            };

            this.MouseMove += (s, e) =>
            {
                if (_isDragging)
                {
                    _currentPoint = e.Location;
                    this.Invalidate();
                }
            };

            this.MouseUp += (s, e) =>
            {
                if (_isDragging && e.Button == MouseButtons.Left)
                {
                    _isDragging = false;
                    Rectangle finalRect = GetNormalizedRectangle(_startPoint, _currentPoint);

                    // A selection of 5 px or less in either dimension fires no callback, so a
                    // plain click acts like a cancel.
                    if (finalRect.Width > 5 && finalRect.Height > 5)
                    {
                        Bitmap? croppedImage = null;
                        try
                        {
                            if (_screenSnapshot != null)
                            {
                                croppedImage = new Bitmap(finalRect.Width, finalRect.Height, PixelFormat.Format32bppArgb);
                                using (Graphics g = Graphics.FromImage(croppedImage))
                                {
                                    // Client coordinates map one-to-one onto snapshot pixels
                                    // because the borderless form's bounds equal the captured
                                    // area. Dragging from (100,50) to (300,200) copies the source
                                    // rectangle (100,50,200,150).
                                    g.DrawImage(_screenSnapshot, new Rectangle(0, 0, finalRect.Width, finalRect.Height), finalRect, GraphicsUnit.Pixel);
                                }
                            }
                        }
                        catch
                        {
                        }
                        // The image is null if the snapshot failed or the crop threw. The form
                        // never disposes the cropped bitmap, so the callback receives ownership of
                        // it.
                        _onAreaCaptured?.Invoke(finalRect, croppedImage);
                    }
                    
                    // Closes after every left release, whether or not a callback fired.
                    this.Close();
                }
            };

            this.FormClosing += (s, e) =>
            {
                // Runs only after the callback, because Close follows the invoke, so the snapshot
                // is still valid while cropping.
                _screenSnapshot?.Dispose();
            };
        }

        private static Rectangle GetNormalizedRectangle(Point p1, Point p2)
        {
            int x = Math.Min(p1.X, p2.X);
            int y = Math.Min(p1.Y, p2.Y);
            // The drag can go in any direction. Points (300,200) and (100,50) give
            // (100,50,200,150).
            int width = Math.Abs(p1.X - p2.X);
            int height = Math.Abs(p1.Y - p2.Y);
            return new Rectangle(x, y, width, height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;

            // 1. 전체 화면 캐싱된 스냅숏 드로잉
            if (_screenSnapshot != null)
            {
                g.DrawImageUnscaled(_screenSnapshot, 0, 0);
            }

            // 2. 전체 화면에 반투명 오버레이 레이어 덮기
            using (SolidBrush overlayBrush = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
            {
                g.FillRectangle(overlayBrush, this.ClientRectangle);
            }

            // 3. 드래그 선택 구간 원본 복원 및 크기 표시
            if (_isDragging)
            {
                Rectangle selectedRect = GetNormalizedRectangle(_startPoint, _currentPoint);

                if (_screenSnapshot != null && selectedRect.Width > 0 && selectedRect.Height > 0)
                {
                    // Redraws the undimmed snapshot over the dark layer, but only inside the
                    // selection.
                    g.DrawImage(_screenSnapshot, selectedRect, selectedRect, GraphicsUnit.Pixel);
                }

                using (Pen selectionPen = new Pen(Color.FromArgb(59, 130, 246), 2.0f))
                {
                    selectionPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                    g.DrawRectangle(selectionPen, selectedRect);
                }

                string dimensionText = $"{selectedRect.Width} × {selectedRect.Height} px";
                using (SolidBrush textBgBrush = new SolidBrush(Color.FromArgb(200, 15, 23, 42)))
                using (SolidBrush textFgBrush = new SolidBrush(Color.White))
                using (Font dimensionFont = new Font("Segoe UI", 9, FontStyle.Bold))
                {
                    SizeF textSize = g.MeasureString(dimensionText, dimensionFont);
                    // Right-aligned near the selection's right edge, 6 px below its bottom.
                    Rectangle infoRect = new Rectangle(
                        selectedRect.Right - (int)textSize.Width - 10,
                        selectedRect.Bottom + 6,
                        (int)textSize.Width + 8,
                        (int)textSize.Height + 4
                    );
                    g.FillRectangle(textBgBrush, infoRect);
                    g.DrawRectangle(Pens.DodgerBlue, infoRect);
                    g.DrawString(dimensionText, dimensionFont, textFgBrush, infoRect.X + 4, infoRect.Y + 2);
                }
            }
            else
            {
                string instructions = "마우스를 드래그하여 캡처할 화면 영역을 지정하세요. (ESC: 취소)";
                using (Font instructionsFont = new Font("Segoe UI", 12, FontStyle.Bold))
                using (SolidBrush textFgBrush = new SolidBrush(Color.White))
                using (SolidBrush textBgBrush = new SolidBrush(Color.Black))
                {
                    SizeF textSize = g.MeasureString(instructions, instructionsFont);
                    float posX = (this.Width - textSize.Width) / 2;
                    float posY = 60;
                    g.DrawString(instructions, instructionsFont, textBgBrush, posX + 2, posY + 2);
                    g.DrawString(instructions, instructionsFont, textFgBrush, posX, posY);
                }
            }
        }
    }
}
