/*
 * Runs RuntimeHelper.exe, one operation per process. Input arrives on standard input or as JSON
 * path arrays in environment variables, and results come back as JSON on standard output. Failures
 * exit 1 with a JSON error on standard error, which Failure unpacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

public class RuntimeHelperTests
{
  private static Helpers.Result Helper(string operation, string? input = null, Dictionary<string, string>? environment = null)
  {
    return Helpers.Run("RuntimeHelper.exe", new[] { operation }, input, environment);
  }

  private static Helpers.Result Paths(string operation, string key, params string[] paths)
  {
    // Puts the paths as a JSON array into the named environment variable, which is where the path
    // operations read them.
    return Helper(operation, null, new Dictionary<string, string> { [key] = Helpers.Json.Serialize(paths) });
  }

  private static IDictionary Failure(Helpers.Result result)
  {
    // A failure prints nothing on standard output. The error object on standard error carries name
    // and message.
    Assert.Equal(1, result.Code);
    Assert.Equal("", result.Output);
    return (IDictionary)Helpers.Json.DeserializeObject(result.Error);
  }

  private static string Codec(string operation, string value)
  {
    // The trailing newline ends the single request line the codec reads.
    var result = Helper("draft-codec", Helpers.Json.Serialize(new { operation, value }) + "\n");
    Assert.Equal(0, result.Code);
    return (string)Helpers.Json.DeserializeObject(result.Output);
  }

  [Fact]
  public void DraftCodecProtectsDraftsAndGivesThemBack()
  {
    var first = Codec("encode", "Erster Entwurf – ünïcode");
    var second = Codec("encode", "second draft");
    // Different drafts give different blobs, and the raw bytes do not show the plain text.
    Assert.NotEqual(first, second);
    Assert.DoesNotContain("Entwurf", Encoding.UTF8.GetString(Convert.FromBase64String(first)));
    Assert.Equal("Erster Entwurf – ünïcode", Codec("decode", first));
    Assert.Equal("second draft", Codec("decode", second));
  }

  [Theory]
  [InlineData("{\"operation\":\"rot13\",\"value\":\"a\"}", "System.ArgumentException")]
  [InlineData("", "System.IO.InvalidDataException")]
  [InlineData("[\"encode\",\"a\"]", "System.IO.InvalidDataException")]
  [InlineData("{\"operation\":\"decode\",\"value\":\"not base64\"}", "System.FormatException")]
  [InlineData("{\"operation\":\"decode\",\"value\":\"AAAAAAAAAAAAAAAA\"}", "System.Security.Cryptography.CryptographicException")]
  public void DraftCodecReportsABadRequestOnStandardError(string request, string error)
  {
    // Empty input makes ReadLine return null, and a JSON array is not an IDictionary. Text that
    // isn't Base64 fails in Convert.FromBase64String, and well-formed Base64 that isn't a
    // protected blob fails in Unprotect.
    Assert.Equal(error, Failure(Helper("draft-codec", request))["name"]);
  }

  [Fact]
  public void SkillPathProbeReportsFoldersFilesLinksAndMissingPaths()
  {
    var folder = Helpers.Folder();
    var file = Path.Combine(folder, "SKILL.md");
    var link = Path.Combine(folder, "linked");
    File.WriteAllText(file, "skill");
    // ln -s makes a symbolic link, which the probe must report as a reparse point.
    Process.Start("ln", "-s \"" + file + "\" \"" + link + "\"").WaitForExit();
    // The null character makes File.GetAttributes throw ArgumentException, which the probe records
    // as an error entry.
    var result = Paths("skill-path-probe", "MELRENOR_SKILL_DIAGNOSTIC_PATHS", folder, file, link, Path.Combine(folder, "missing"), "bad\0name");
    Assert.Equal(0, result.Code);
    var probes = ((IList)Helpers.Json.DeserializeObject(result.Output)).Cast<IDictionary>().ToList();
    // Appends the file's directory flag to the folder's three flags, so four values are compared
    // in one assertion.
    Assert.Equal(new object[] { true, true, false, false }, new[] { "exists", "directory", "reparsePoint" }.Select(key => probes[0][key]).Append(probes[1]["directory"]));
    Assert.Equal(new object[] { true, false, true }, new[] { "exists", "directory", "reparsePoint" }.Select(key => probes[2][key]));
    Assert.Equal(link, probes[2]["path"]);
    Assert.Equal(false, probes[3]["exists"]);
    Assert.Equal("System.ArgumentException", ((IDictionary)probes[4]["error"])["name"]);
  }

  [Fact]
  public void RuntimeHelperRejectsBadInvocations()
  {
    Assert.Equal("Expected one runtime helper operation.", Failure(Helpers.Run("RuntimeHelper.exe", new string[0]))["message"]);
    Assert.Equal("Unknown runtime helper operation.", Failure(Helper("format-disk"))["message"]);
    Assert.Equal("Invalid diagnostic path request.", Failure(Helper("skill-path-probe"))["message"]);
    // 129 paths are more than file-locks accepts.
    Assert.Equal("Invalid diagnostic path count.", Failure(Paths("file-locks", "MELRENOR_FILE_LOCK_PATHS",
      Enumerable.Repeat("/tmp", 129).ToArray()))["message"]);
    Assert.Equal("Expected a diagnostic path.", Failure(Paths("skill-path-probe", "MELRENOR_SKILL_DIAGNOSTIC_PATHS", ""))["message"]);
  }

  [Fact]
  public void SourceDirectoryAnswersABadLineAndGoesOnToTheNext()
  {
    var replies = Helper("source-directory", "{\"requestId\":2,\"operation\":\"close\"}\nnot json\n").Output
      .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => (IDictionary)Helpers.Json.DeserializeObject(line)).ToList();
    Assert.Equal(2, replies.Count);
    // The first line is JSON but not a usable request, so its reply keeps requestId 2 with ok
    // false.
    Assert.Equal(new object?[] { 2, false, "Invalid source request envelope." }, new[] { "requestId", "ok", "message" }.Select(key => replies[0][key]));
    // The second reply carries no id of the first request.
    Assert.Equal(new object?[] { null, false, "source-directory-broker-failed" }, new[] { "requestId", "ok", "code" }.Select(key => replies[1][key]));
  }

  private static IDictionary Connect(string network, string request)
  {
    // The variable points the helper at a folder tree whose server and share folders act as the
    // network.
    var result = Helper("connect-smb-share", request, new Dictionary<string, string> { ["WINDOWS_STUB_NETWORK"] = network });
    Assert.Equal(0, result.Code);
    return (IDictionary)Helpers.Json.DeserializeObject(result.Output);
  }

  [Fact]
  public void ConnectSmbShareConnectsAndListsDiskShares()
  {
    var network = Helpers.Folder();
    foreach (var share in new[] { "docs", "media", "admin$" }) Directory.CreateDirectory(Path.Combine(network, "fileserver", share));
    var connected = Connect(network, "{\"share\":\"\\\\\\\\fileserver\\\\docs\",\"username\":\"\",\"password\":\"\",\"handle\":\"0\"}");
    Assert.Equal(0, connected["status"]);
    var chosen = Connect(network, "{\"share\":\"\\\\\\\\fileserver\\\\IPC$\",\"username\":\"ana\",\"password\":\"secret\",\"handle\":\"42\",\"choose\":true}");
    Assert.Equal(0, chosen["status"]);
    // With choose, the listing keeps docs and media and leaves out admin$.
    Assert.Equal(new object[] { "docs", "media" }, ((IList)chosen["shares"]).Cast<object>());
    // The same request without a handle gets status 87.
    Assert.Equal(87, Connect(network, "{\"share\":\"\\\\\\\\fileserver\\\\docs\",\"username\":\"\",\"password\":\"\"}")["status"]);
  }

  [Theory]
  [InlineData("")]
  [InlineData("{\"share\":")]
  [InlineData("[1]")]
  [InlineData("{\"share\":\"\\\\\\\\fileserver\\\\docs\",\"username\":\"\",\"password\":\"\",\"handle\":\"0\",\"choose\":true}")]
  public void ConnectSmbShareAnswersARejectedRequestWithStatus87(string request)
  {
    var network = Helpers.Folder();
    Directory.CreateDirectory(Path.Combine(network, "fileserver", "docs"));
    // Every one of these requests, including choose with handle 0, gets status 87 and an empty
    // share list, even though the share exists.
    var reply = Connect(network, request);
    Assert.Equal(87, reply["status"]);
    Assert.Empty((IList)reply["shares"]);
  }

  [Fact]
  public void FileLocksListsTheProcessThatHoldsAFile()
  {
    var folder = Helpers.Folder();
    var held = Path.Combine(folder, "held.log");
    var free = Path.Combine(folder, "free.log");
    File.WriteAllText(held, "");
    File.WriteAllText(free, "");
    using (var holder = Process.Start("tail", "-f \"" + held + "\""))
    {
      try
      {
        IDictionary? owner = null;
        // Polls up to 50 times, 100 ms apart (about five seconds), because tail may not have
        // opened the file by the first query.
        for (var attempt = 0; attempt < 50 && owner == null; attempt++, Thread.Sleep(100))
        {
          var result = Paths("file-locks", "MELRENOR_FILE_LOCK_PATHS", held);
          Assert.Equal(0, result.Code);
          owner = ((IList)((IDictionary)Helpers.Json.DeserializeObject(result.Output))["processes"]).Cast<IDictionary>().FirstOrDefault();
        }
        Assert.NotNull(owner);
        Assert.Equal(holder.Id, owner!["processId"]);
        Assert.Equal("tail", owner["processName"]);
        Assert.EndsWith("/tail", (string)owner["executablePath"]);
        Assert.Null(owner["error"]);
      }
      finally
      {
        // Killing tail in finally keeps a failed assertion from leaving it running.
        holder.Kill();
      }
    }
    // A file that no process holds gives an empty process list.
    var none = (IDictionary)Helpers.Json.DeserializeObject(Paths("file-locks", "MELRENOR_FILE_LOCK_PATHS", free).Output);
    Assert.Empty((IList)none["processes"]);
  }
}
