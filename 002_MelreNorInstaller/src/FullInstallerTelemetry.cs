/*
 * Runs installer helper commands that record telemetry for a desktop installer session, which is
 * kept in a small JSON context file. The "opened" command creates that file with a new session.
 * Each later command rereads and checks the file, then builds an InstallerTelemetry with the same
 * identity. Pending-event uploads and requests to stop them are coordinated across processes
 * through three things per session: a named mutex, a named stop event and a ".stop" marker file
 * beside the context file. Every path returns 0, and any exception is recorded as a helper failure
 * instead.
 */
using System;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace MelreNor.Installer {
    internal static class FullInstallerTelemetry {
        internal static int Run(string[] args, InstallerConfiguration configuration, string localBackend = null) {
            try {
                // The five arguments are the command, bootstrap, carrier, context path and one
                // extra value; any other count is ignored.
                if (args.Length != 5) { return 0; }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string bootstrap = args[1];
                // An empty carrier argument becomes null, which later makes the session kind
                // "full" rather than "online".
                string carrier = args[2].Length == 0 ? null : args[2];
                string carrierId = InstallerTelemetry.ResolveCarrier(bootstrap, carrier);
                if (args[0] == "save-update" || args[0] == "restore-update") {
                    // The update handoff is transferred only when no carrier id resolves; when one
                    // does, these two commands do nothing.
                    if (carrierId == null) { InstallerTelemetry.TransferUpdateHandoff(args[0] == "restore-update", args[3], args[4], configuration, localBackend); }
                    return 0;
                }
                if (carrierId == null) { return 0; }
                string context = args[3];
                Session session;
                if (args[0] == "opened") {
                    session = new Session { carrierId = carrierId, sessionId = Guid.NewGuid().ToString(), kind = carrier == null ? "full" : "online" };
                    // CreateNew throws if the context file already exists, so an existing session
                    // is never overwritten; the exception reaches the catch below.
                    using (FileStream file = new FileStream(context, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                        using (StreamWriter writer = new StreamWriter(file)) { writer.Write(serializer.Serialize(session)); }
                    }
                } else {
                    // Reparse points and files over 1024 bytes are rejected before reading, which
                    // bounds what gets deserialized.
                    if ((File.GetAttributes(context) & FileAttributes.ReparsePoint) != 0 || new FileInfo(context).Length > 1024) { return 0; }
                    session = serializer.Deserialize<Session>(File.ReadAllText(context));
                    // The stored session must belong to the same carrier and have a valid id and a
                    // known kind; otherwise the command is dropped.
                    if (session.carrierId != carrierId || !InstallerTelemetry.ValidCarrier(session.sessionId) || (session.kind != "full" && session.kind != "online")) { return 0; }
                }
                // The sixth argument is 0 for "opened" and 1 for every later command.
                InstallerTelemetry telemetry = new InstallerTelemetry(carrierId, configuration.environment, configuration.version, session.kind, session.sessionId, args[0] == "opened" ? 0 : 1, localBackend);
                if (args[0] == "opened") {
                    if (session.kind == "full") { telemetry.Emit("desktop_installer_opened", null, false); }
                } else if (args[0] == "completed") {
                    if (session.kind == "full") { telemetry.Emit("desktop_installer_completed", null, false); }
                    telemetry.WriteHandoff(() => args[4], false);
                } else if (args[0] == "cancelled") {
                    // Cancellation shares one 2000 ms budget across the lock wait, the flush and
                    // the stop, as measured by Remaining.
                    System.Diagnostics.Stopwatch budget = System.Diagnostics.Stopwatch.StartNew();
                    SignalStop(context, session.sessionId);
                    if (session.kind == "full") {
                        telemetry.Emit("desktop_installer_cancelled", null, false);
                        using (Mutex mutex = new Mutex(false, "Local\\MelreNorInstallerUploadLock-" + session.sessionId)) {
                            bool acquired = false;
                            try {
                                try { acquired = mutex.WaitOne(Remaining(budget)); } catch (AbandonedMutexException) { acquired = true; }
                                // If the lock only arrives after the budget has run out, the flush
                                // is skipped and the cancelled event stays pending.
                                if (acquired && Remaining(budget) > 0) { telemetry.FlushPending("desktop_installer_cancelled").Wait(Remaining(budget)); telemetry.StopUpload().Wait(Remaining(budget)); }
                            } finally { if (acquired) { mutex.ReleaseMutex(); } }
                        }
                    }
                } else if (args[0] == "upload" && session.kind == "full") {
                    using (Mutex mutex = new Mutex(false, "Local\\MelreNorInstallerUploadLock-" + session.sessionId)) {
                        // Only one upload runs per session; if the lock is held, this call returns
                        // at once. A lock abandoned by an ended upload is owned now and taken over.
                        bool acquired;
                        try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
                        if (!acquired) { return 0; }
                        try {
                            using (EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\MelreNorInstallerUpload-" + session.sessionId)) {
                                // The event is created before this check, and SignalStop writes
                                // the marker before it sets the event. A stop issued at any moment
                                // is therefore either seen here or sets the event this upload
                                // already holds.
                                if (File.Exists(context + ".stop")) { return 0; }
                                // A manual-reset event stays set, so a stop raised before this
                                // registration still fires the callback once. That callback stops
                                // the upload the flush below is waiting on.
                                RegisteredWaitHandle registration = ThreadPool.RegisterWaitForSingleObject(stop, (state, timeout) => telemetry.StopUpload().GetAwaiter().GetResult(), null, Timeout.Infinite, true);
                                try { telemetry.FlushPending(null).GetAwaiter().GetResult(); } finally { registration.Unregister(null); }
                            }
                        } finally { mutex.ReleaseMutex(); }
                    }
                } else if (args[0] == "stop") {
                    SignalStop(context, session.sessionId);
                    try {
                        using (Mutex mutex = Mutex.OpenExisting("Local\\MelreNorInstallerUploadLock-" + session.sessionId)) {
                            // Waits up to 6000 ms for any running upload to release the lock; an
                            // abandoned lock is owned once the wait ends, so it is released too.
                            try { if (mutex.WaitOne(6000)) { mutex.ReleaseMutex(); } } catch (AbandonedMutexException) { mutex.ReleaseMutex(); }
                        }
                    } catch (WaitHandleCannotBeOpenedException) { } catch (AbandonedMutexException) { }
                }
            } catch (Exception error) {
                // The failure is tagged with the command name, or with "dispatch" when no
                // arguments were given.
                NativeInstallDiagnostics.RecordHelperFailure(args.Length == 0 ? "dispatch" : args[0], error, configuration);
            }
            return 0;
        }

        /// <summary>
        /// For example, after 1500 ms have elapsed 500 ms remain; after 2300 ms the result clamps
        /// to 0, so each later wait returns at once.
        /// </summary>
        private static int Remaining(System.Diagnostics.Stopwatch budget) { return (int)Math.Max(0, 2000 - budget.ElapsedMilliseconds); }

        private static void SignalStop(string context, string sessionId) {
            // The marker file persists for uploads that start later, while the event reaches an
            // upload already running; a missing event is ignored.
            File.WriteAllText(context + ".stop", "");
            try { using (EventWaitHandle stop = EventWaitHandle.OpenExisting("Local\\MelreNorInstallerUpload-" + sessionId)) { stop.Set(); } } catch (WaitHandleCannotBeOpenedException) { }
        }

        /// <summary>
        /// Stored as the context file's JSON, with the property names as keys; renaming one makes
        /// existing context files fail the checks on read.
        /// </summary>
        private sealed class Session {
            public string carrierId { get; set; }
            public string sessionId { get; set; }
            public string kind { get; set; }
        }
    }
}
