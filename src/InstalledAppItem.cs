/*
 * Holds one installed-app entry: a display name, a package name or path, and an icon as a Base64
 * string. System.Text.Json serializes it under fixed lower-case keys.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace blockly_net_webview2
{
    public class InstalledAppItem
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("packageOrPath")]
        public string PackageOrPath { get; set; } = string.Empty;

        [JsonPropertyName("iconBase64")]
        public string IconBase64 { get; set; } = string.Empty;

        /// <summary>
        /// packageName and icon are aliases over PackageOrPath and IconBase64, so either key
        /// spelling fills the same value, and serializing writes each value under both keys.
        /// </summary>
        [JsonPropertyName("packageName")]
        public string PackageName { get => PackageOrPath; set => PackageOrPath = value; }

        [JsonPropertyName("icon")]
        public string Icon { get => IconBase64; set => IconBase64 = value; }
        
        public InstalledAppItem() { }
        public InstalledAppItem(string name, string packageOrPath, string iconBase64 = "")
        {
            Name = name;
            PackageOrPath = packageOrPath;
            IconBase64 = iconBase64;
        }
    }
}
