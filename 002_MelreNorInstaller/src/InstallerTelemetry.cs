using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MelreNor.Installer {
    /// <summary>
    /// One installer session's telemetry. Each verb runs in a process of its own, so emitted events
    /// wait as files in the session's pending folder until an upload delivers them.
    /// </summary>
    internal sealed class InstallerTelemetry {
        private const string Backend = "https://telemetry.melrenor.com/v1/installer-events";
        private static readonly HttpClient Client = new HttpClient();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly string carrierId, environment, version, kind, sessionId, backend, pending;
        private readonly int sequence;
        private readonly object gate = new object();
        private CancellationTokenSource upload;
        private Task running = Task.CompletedTask;

        internal InstallerTelemetry(string carrierId, string environment, string version, string kind, string sessionId, int sequence, string localBackend) {
            this.carrierId = carrierId;
            this.environment = environment;
            this.version = version;
            this.kind = kind;
            this.sessionId = sessionId;
            this.sequence = sequence;
            backend = localBackend ?? Backend;
            pending = Path.Combine(NativeInstallDiagnostics.Folder(), "pending-" + sessionId);
        }

        /// <summary>
        /// True only for the lower-case form that Guid.NewGuid().ToString() gives.
        /// </summary>
        internal static bool ValidCarrier(string value) {
            Guid parsed;
            return value != null && Guid.TryParseExact(value, "D", out parsed) && parsed.ToString() == value;
        }

        /// <summary>
        /// The carrier handed over by the online installer wins over the bootstrap's.
        /// </summary>
        internal static string ResolveCarrier(string bootstrap, string carrier) {
            string value = carrier ?? bootstrap;
            return ValidCarrier(value) ? value : null;
        }

        internal void Emit(string name, IDictionary<string, object> properties, bool sendNow) {
            DateTime time = DateTime.UtcNow;
            Directory.CreateDirectory(pending);
            // The file names sort by time, so pending events are sent in the order they arose.
            File.WriteAllText(Path.Combine(pending, time.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N") + ".json"),
                serializer.Serialize(new { name, carrierId, sessionId, kind, environment, version, sequence, time = time.ToString("o"), properties }));
            if (sendNow) { FlushPending(name).Wait(); }
        }

        /// <summary>
        /// Sends the pending events (only those named eventName when one is given) as one POST;
        /// the accepted ones leave the pending folder, the rest wait for a later upload.
        /// </summary>
        internal Task FlushPending(string eventName) {
            lock (gate) {
                upload = new CancellationTokenSource();
                running = Send(eventName, upload.Token);
                return running;
            }
        }

        /// <summary>
        /// Cancels this process's upload in progress; the task ends once it has stopped.
        /// </summary>
        internal Task StopUpload() {
            lock (gate) {
                if (upload != null) { upload.Cancel(); }
                return running;
            }
        }

        private async Task Send(string eventName, CancellationToken cancel) {
            if (!Directory.Exists(pending)) { return; }
            string[] files = Directory.GetFiles(pending, "*.json");
            Array.Sort(files, StringComparer.Ordinal);
            List<string> sent = new List<string>();
            List<object> events = new List<object>();
            foreach (string file in files) {
                Dictionary<string, object> item = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                if (eventName != null && !Equals(item["name"], eventName)) { continue; }
                sent.Add(file);
                events.Add(item);
            }
            if (events.Count == 0) { return; }
            try {
                using (StringContent content = new StringContent(serializer.Serialize(events), Encoding.UTF8, "application/json")) {
                    using (HttpResponseMessage response = await Client.PostAsync(backend, content, cancel).ConfigureAwait(false)) {
                        if (!response.IsSuccessStatusCode) { return; }
                    }
                }
            } catch (HttpRequestException) { return; } catch (OperationCanceledException) { return; }
            foreach (string file in sent) { File.Delete(file); }
        }

        /// <summary>
        /// Writes the session for the installed app; an existing file is kept unless replace is
        /// true.
        /// </summary>
        internal void WriteHandoff(Func<string> pathFunction, bool replace) {
            string path = pathFunction();
            if (!replace && File.Exists(path)) { return; }
            File.WriteAllText(path, serializer.Serialize(new Handoff { carrierId = carrierId, sessionId = sessionId, kind = kind }));
        }

        /// <summary>
        /// save-update copies a valid handoff to savedPath; restore-update writes it back to
        /// handoffPath and deletes the saved copy. A missing or invalid handoff is left alone.
        /// </summary>
        internal static void TransferUpdateHandoff(bool restore, string savedPath, string handoffPath, InstallerConfiguration configuration, string localBackend) {
            string source = restore ? savedPath : handoffPath;
            if (!File.Exists(source)) { return; }
            Handoff handoff = new JavaScriptSerializer().Deserialize<Handoff>(File.ReadAllText(source));
            if (handoff == null || !ValidCarrier(handoff.carrierId) || !ValidCarrier(handoff.sessionId) || (handoff.kind != "full" && handoff.kind != "online")) { return; }
            InstallerTelemetry telemetry = new InstallerTelemetry(handoff.carrierId, configuration.environment, configuration.version, handoff.kind, handoff.sessionId, 1, localBackend);
            telemetry.WriteHandoff(() => restore ? handoffPath : savedPath, true);
            if (restore) { File.Delete(savedPath); }
        }

        private sealed class Handoff {
            public string carrierId { get; set; }
            public string sessionId { get; set; }
            public string kind { get; set; }
        }
    }
}
