using System.Drawing;
using System.IO;
using Xunit;

namespace blockly_net_webview2.Tests
{
    public class OcrHelperTests
    {
        [Fact]
        public void ReadsTextDrawnIntoABitmapAndLeavesNoTemporaryFile()
        {
            int before = Directory.GetFiles(Path.GetTempPath(), "ocr_*.png").Length;
            using (var bitmap = new Bitmap(260, 60))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var font = new Font("DejaVu Sans", 20))
                {
                    g.Clear(Color.White);
                    g.DrawString("MACRO 2048", font, Brushes.Black, 10, 10);
                }
                Assert.Contains("MACRO 2048", OcrHelper.RecognizeTextFromBitmapAsync(bitmap, "en").Result);
            }
            Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "ocr_*.png").Length);
        }
    }
}
