using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace blockly_net_webview2
{
    /// <summary>
    /// Local OCR through the Tesseract program, which must be on the PATH with the language's data.
    /// </summary>
    public static class OcrHelper
    {
        public static Task<string> RecognizeTextFromBitmapAsync(Bitmap bitmap, string language)
        {
            // The bitmap is written out on the caller's thread, so it may be disposed once this returns.
            string imagePath = Path.Combine(Path.GetTempPath(), $"ocr_{Guid.NewGuid():N}.png");
            bitmap.Save(imagePath, ImageFormat.Png);

            return Task.Run(() =>
            {
                try
                {
                    // Tesseract names its languages by three-letter codes: "en" gives "eng".
                    string tessLanguage = CultureInfo.GetCultureInfo(language).ThreeLetterISOLanguageName;
                    var startInfo = new ProcessStartInfo("tesseract", $"\"{imagePath}\" stdout -l {tessLanguage}")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                    using (var process = Process.Start(startInfo))
                    {
                        var errorTask = process.StandardError.ReadToEndAsync();
                        string text = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                            throw new InvalidOperationException($"tesseract failed: {errorTask.Result.Trim()}");
                        return text.Trim();
                    }
                }
                finally
                {
                    File.Delete(imagePath);
                }
            });
        }
    }
}
