using System;
using System.IO;
using System.Web.Script.Serialization;

namespace MelreNor.Installer {
    internal static class NativeInstallDiagnostics {
        /// <summary>
        /// The installer helper's own folder under the temp directory.
        /// </summary>
        internal static string Folder() { return Path.Combine(Path.GetTempPath(), "MelreNorInstaller"); }

        /// <summary>
        /// Appends one JSON line to diagnostics.log. It never throws, since its callers are catch
        /// blocks.
        /// </summary>
        internal static void RecordHelperFailure(string operation, Exception error, InstallerConfiguration configuration) {
            try {
                string line = new JavaScriptSerializer().Serialize(new {
                    time = DateTime.UtcNow.ToString("o"), operation, environment = configuration.environment, version = configuration.version,
                    type = error.GetType().FullName, message = error.Message, hresult = error.HResult, diagnostic = error.ToString()
                });
                Directory.CreateDirectory(Folder());
                File.AppendAllText(Path.Combine(Folder(), "diagnostics.log"), line + Environment.NewLine);
            } catch { }
        }
    }
}
