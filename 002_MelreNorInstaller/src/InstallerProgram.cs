/*
 * Dispatches the installer helper's verbs. installer.json is loaded first because both the failure
 * log and telemetry carry its environment and version.
 */
using System;

namespace MelreNor.Installer {
    /// <summary>
    /// MelreNorInstaller.exe VERB ...: check-space and stop-helpers run their checks, every other
    /// verb is a telemetry verb.
    /// </summary>
    internal static class InstallerProgram {
        private static int Main(string[] args) {
            InstallerConfiguration configuration = InstallerConfiguration.Load();
            Action<string, Exception> reportError = (operation, error) => NativeInstallDiagnostics.RecordHelperFailure(operation, error, configuration);
            if (args.Length > 0 && args[0] == "check-space") { return InstallerPreflight.Run(args, reportError); }
            // stop-helpers needs exactly two more arguments. With any other count it falls through
            // to the telemetry verbs below.
            if (args.Length == 3 && args[0] == "stop-helpers") { return InstallerFileUsers.StopOwnedHelpers(args[1], args[2], error => reportError(args[0], error)); }
            return FullInstallerTelemetry.Run(args, configuration, Environment.GetEnvironmentVariable("MELRENOR_INSTALLER_BACKEND"));
        }
    }
}
