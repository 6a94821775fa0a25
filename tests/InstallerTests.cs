/*
 * Drives the installer helper one process per verb, with TMPDIR pointing into a per-test folder so
 * the diagnostics log and pending events can be read back through Temp, Pending and Lines. The
 * backend address starts out unreachable, and Backend swaps in a local listener that writes what
 * it receives to events.jsonl. Dispose kills the processes started by Backend and Helper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

public class InstallerTests : IDisposable {
    private readonly string folder = Helpers.Folder();
    private readonly Dictionary<string, string> environment;
    private readonly string bootstrap = Guid.NewGuid().ToString();
    private readonly List<Process> started = new List<Process>();

    public InstallerTests() {
        // Each test gets its own temp directory, where the diagnostics log and pending events live.
        environment = new Dictionary<string, string> { ["TMPDIR"] = Path.Combine(folder, "temp"), ["MELRENOR_INSTALLER_BACKEND"] = "http://127.0.0.1:9/closed" };
        Directory.CreateDirectory(environment["TMPDIR"]);
    }

    public void Dispose() {
        // Kills any listener or sleeper a test left running, so none outlives it.
        foreach (Process process in started) { if (!process.HasExited) { process.Kill(); } }
    }

    private int Installer(params string[] args) {
        return Helpers.Run("MelreNorInstaller.exe", args, null, environment).Code;
    }

    private string Temp(string name) { return Path.Combine(environment["TMPDIR"], "MelreNorInstaller", name); }

    /// <summary>
    /// Reads a JSON-lines file into one dictionary per line. A missing file gives an empty list,
    /// which lets tests assert that nothing was logged.
    /// </summary>
    private List<IDictionary> Lines(string path) {
        return File.Exists(path) ? File.ReadAllLines(path).Select(line => (IDictionary)Helpers.Json.DeserializeObject(line)).ToList() : new List<IDictionary>();
    }

    private IDictionary Context(string path) { return (IDictionary)Helpers.Json.DeserializeObject(File.ReadAllText(path)); }

    private string[] Pending(string sessionId) {
        string path = Temp("pending-" + sessionId);
        return Directory.Exists(path) ? Directory.GetFiles(path) : new string[0];
    }

    // Starts the stand-in backend on a free port; what it receives lands in events.jsonl.
    private string Backend() {
        // The listener prints its port as its first output line. Storing the new address in the
        // environment makes every later Installer call in the test upload to it.
        Process backend = Helpers.Start("python3", new[] { Path.Combine(Helpers.Root, "stubs", "telemetry_backend.py"), "0", Path.Combine(folder, "events.jsonl") });
        started.Add(backend);
        return environment["MELRENOR_INSTALLER_BACKEND"] = "http://127.0.0.1:" + backend.StandardOutput.ReadLine() + "/events";
    }

    private Process Helper(string installation) {
        string image = Path.Combine(installation, "resources", "flux-runtime", "node.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(image));
        // Copying sleep into the runtime path below the installation gives a process whose image
        // lies inside that folder.
        File.Copy("/bin/sleep", image);
        Process process = Helpers.Start(image, new[] { "60" });
        started.Add(process);
        return process;
    }

    [Fact]
    public void CheckSpacePassesWithRoomAndReportsTheShortVolume() {
        string archive = Path.Combine(folder, "archive.zip");
        File.WriteAllBytes(archive, new byte[1048576]);
        string[] places = { Path.Combine(folder, "unpack"), Path.Combine(folder, "target", "app"), Path.Combine(folder, "cache") };
        string report = Path.Combine(folder, "report.txt");
        // 1024 fits on the volume, so the check exits 0 and writes no report.
        Assert.Equal(0, Installer(new[] { "check-space", archive }.Concat(places).Concat(new[] { "1024", report }).ToArray()));
        Assert.False(File.Exists(report));
        // 1 PiB unpacked, counted twice on the one volume that holds all three folders, with the
        // archive counted twice as well.
        Assert.Equal(112, Installer(new[] { "check-space", archive }.Concat(places).Concat(new[] { "1099511627776", report }).ToArray()));
        // The report is UTF-16 with CRLF line ends. Taking the size in KiB, as the comment above
        // does, 1099511627776 KiB is 1 PiB; counted twice that is 2147483648 MiB, and the 1 MiB
        // archive counted twice adds 2, giving 2147483650.
        string[] lines = File.ReadAllText(report, Encoding.Unicode).Split(new[] { "\r\n" }, StringSplitOptions.None);
        // xUnit's StartsWith takes the expected prefix first, so the first report line must be a
        // prefix of the test folder path.
        Assert.StartsWith(lines[0], folder + "/");
        Match figures = Regex.Match(lines[1], "^([0-9]+) / ([0-9]+) MiB$");
        Assert.True(figures.Success, lines[1]);
        Assert.Equal("2147483650", figures.Groups[2].Value);
        Assert.True(ulong.Parse(figures.Groups[1].Value) > 0);
    }

    [Fact]
    public void CheckSpaceAndStopHelpersFailuresGoToTheDiagnosticsLog() {
        string[] places = { folder, folder, folder };
        Assert.Equal(1, Installer(new[] { "check-space", Path.Combine(folder, "missing.zip") }.Concat(places).Concat(new[] { "1", "report" }).ToArray()));
        // Given the largest ulong, the check logs an OverflowException rather than the missing
        // archive.
        Assert.Equal(1, Installer(new[] { "check-space", Path.Combine(folder, "missing.zip") }.Concat(places).Concat(new[] { "18446744073709551615", "report" }).ToArray()));
        Assert.Equal(1, Installer("stop-helpers", "", "MelreNor"));
        List<IDictionary> lines = Lines(Temp("diagnostics.log"));
        Assert.Equal(new[] { "System.IO.FileNotFoundException", "System.OverflowException", "System.ArgumentException" }, lines.Select(line => line["type"]));
        Assert.Equal(new[] { "check-space", "check-space", "stop-helpers" }, lines.Select(line => line["operation"]));
        // Both values come from the installer.json in the test output folder.
        Assert.All(lines, line => Assert.Equal(new object[] { "production", "1.0.0" }, new[] { "environment", "version" }.Select(key => line[key])));
    }

    [Fact]
    public void StopHelpersEndsOnlyTheInstallationsOwnHelpers() {
        string installation = Path.Combine(folder, "MelreNor");
        Process owned = Helper(installation);
        Process foreign = Helper(Path.Combine(folder, "elsewhere"));
        // Without the product's executable there is no installation, and nothing is stopped.
        Assert.Equal(0, Installer("stop-helpers", installation, "MelreNor"));
        Assert.False(owned.HasExited);
        // An executable file, even an empty one, makes the folder count as an installation.
        File.WriteAllText(Path.Combine(installation, "MelreNor.exe"), "");
        Assert.Equal(0, Installer("stop-helpers", installation, "MelreNor"));
        // The owned sleeper must end within two seconds, while the one under another folder keeps
        // running.
        Assert.True(owned.WaitForExit(2000));
        Assert.False(foreign.HasExited);
    }

    [Fact]
    public void InstallerSessionReachesTheBackendFromOpenedToStop() {
        string context = Path.Combine(folder, "session.json"), handoff = Path.Combine(folder, "handoff.json"), events = Path.Combine(folder, "events.jsonl");
        // The arguments after the verb are the bootstrap carrier, the handed-over carrier, the
        // context path and the handoff path. An empty handed-over carrier leaves the bootstrap one
        // in force, with kind full.
        Assert.Equal(0, Installer("opened", bootstrap, "", context, ""));
        IDictionary session = Context(context);
        Assert.Equal(new object[] { bootstrap, "full" }, new[] { "carrierId", "kind" }.Select(key => session[key]));
        string sessionId = (string)session["sessionId"];
        Assert.Single(Pending(sessionId));
        // An unreachable backend leaves the event pending for a later upload.
        Assert.Equal(0, Installer("upload", bootstrap, "", context, ""));
        Assert.Single(Pending(sessionId));
        Backend();
        Assert.Equal(0, Installer("upload", bootstrap, "", context, ""));
        // Once the listener accepts the POST, the pending file is deleted and exactly that event,
        // with sequence 0, arrives.
        Assert.Empty(Pending(sessionId));
        IDictionary opened = Lines(events).Single();
        Assert.Equal(new object[] { "desktop_installer_opened", bootstrap, sessionId, 0, "production" }, new[] { "name", "carrierId", "sessionId", "sequence", "environment" }.Select(key => opened[key]));
        Assert.Equal(0, Installer("completed", bootstrap, "", context, handoff));
        Assert.Equal(new object[] { bootstrap, sessionId, "full" }, new[] { "carrierId", "sessionId", "kind" }.Select(key => Context(handoff)[key]));
        Stopwatch cancel = Stopwatch.StartNew();
        Assert.Equal(0, Installer("cancelled", bootstrap, "", context, ""));
        // The cancelled verb must return in under six seconds while still sending its event.
        Assert.True(cancel.ElapsedMilliseconds < 6000);
        // The cancel sends only the cancelled event; completed waits for the next upload.
        Assert.Equal("desktop_installer_cancelled", Lines(events).Skip(1).Single()["name"]);
        Assert.Single(Pending(sessionId));
        // Deleting the stop file first makes the next check prove that the stop verb itself wrote
        // it.
        File.Delete(context + ".stop");
        Assert.Equal(0, Installer("stop", bootstrap, "", context, ""));
        Assert.True(File.Exists(context + ".stop"));
        Assert.False(File.Exists(Temp("diagnostics.log")));
    }

    [Fact]
    public void OpenedFollowsTheCarrierRules() {
        string online = Guid.NewGuid().ToString();
        Assert.Equal(0, Installer("opened", bootstrap, online, Path.Combine(folder, "online.json"), ""));
        IDictionary session = Context(Path.Combine(folder, "online.json"));
        Assert.Equal(new object[] { online, "online" }, new[] { "carrierId", "kind" }.Select(key => session[key]));
        Assert.Empty(Pending((string)session["sessionId"]));
        // An invalid carrier, handed over or from the bootstrap, starts no session.
        Assert.Equal(0, Installer("opened", bootstrap, online.ToUpperInvariant(), Path.Combine(folder, "upper.json"), ""));
        // Upper case fails ValidCarrier's round-trip check, and braces fail the D format. A
        // non-empty handed-over carrier replaces the bootstrap, so the valid bootstrap above does
        // not rescue the upper-case one.
        Assert.Equal(0, Installer("opened", "{" + bootstrap + "}", "", Path.Combine(folder, "braced.json"), ""));
        // Only online.json and temp exist, so neither rejected call wrote a context file.
        Assert.Equal(new[] { "online.json", "temp" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public void ABadContextFileFailsOnceOrIsPassedOverQuietly() {
        string context = Path.Combine(folder, "session.json"), large = Path.Combine(folder, "large.json");
        Assert.Equal(0, Installer("opened", bootstrap, "", context, ""));
        // A second opened on an existing context fails with IOException, is logged once and still
        // exits 0.
        Assert.Equal(0, Installer("opened", bootstrap, "", context, ""));
        IDictionary failure = Lines(Temp("diagnostics.log")).Single();
        Assert.Equal(new object[] { "opened", "System.IO.IOException" }, new[] { "operation", "type" }.Select(key => failure[key]));
        File.WriteAllText(large, File.ReadAllText(context).Replace("{", "{\"padding\":\"" + new string(' ', 1024) + "\","));
        Assert.Equal(0, Installer("completed", bootstrap, "", large, Path.Combine(folder, "handoff.json")));
        // completed passes over the padded context without a handoff or another diagnostics line.
        Assert.False(File.Exists(Path.Combine(folder, "handoff.json")));
        Assert.Single(Lines(Temp("diagnostics.log")));
    }

    [Fact]
    public void AnUpdateCarriesTheHandoffAcross() {
        string context = Path.Combine(folder, "session.json"), handoff = Path.Combine(folder, "handoff.json"), saved = Path.Combine(folder, "saved.json");
        Installer("opened", bootstrap, "", context, "");
        Installer("completed", bootstrap, "", context, handoff);
        string written = File.ReadAllText(handoff);
        // With a carrier the verb does nothing.
        Assert.Equal(0, Installer("save-update", bootstrap, "", saved, handoff));
        Assert.False(File.Exists(saved));
        Assert.Equal(0, Installer("save-update", "", "", saved, handoff));
        File.WriteAllText(handoff, "{}");
        // restore-update writes the saved session back over the emptied handoff and deletes
        // saved.json. The text matches because both writes serialize the same three fields.
        Assert.Equal(0, Installer("restore-update", "", "", saved, handoff));
        Assert.Equal(written, File.ReadAllText(handoff));
        Assert.False(File.Exists(saved));
        // An invalid handoff is left alone.
        File.WriteAllText(handoff, written.Replace("full", "other"));
        Assert.Equal(0, Installer("save-update", "", "", saved, handoff));
        Assert.False(File.Exists(saved));
    }
}
