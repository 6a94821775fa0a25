using System;
using System.IO;
using System.Web.Script.Serialization;

namespace MelreNor.Installer {
    /// <summary>
    /// The settings that ship beside the installer helper in installer.json.
    /// </summary>
    internal sealed class InstallerConfiguration {
        public string environment { get; set; }
        public string version { get; set; }

        internal static InstallerConfiguration Load() {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer.json");
            return new JavaScriptSerializer().Deserialize<InstallerConfiguration>(File.ReadAllText(path));
        }
    }
}
