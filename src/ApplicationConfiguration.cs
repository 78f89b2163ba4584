using System.Windows.Forms;

namespace blockly_net_webview2
{
    /// <summary>
    /// The start-up settings that newer .NET generates for WinForms apps, written out for net48.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
