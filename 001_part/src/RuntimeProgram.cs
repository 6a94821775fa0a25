/*
 * Runs the one helper operation named by its single argument and writes the JSON result to
 * standard output, or a JSON error description to standard error with exit code 1. Most operations
 * answer once. The source-directory operation instead reads newline-delimited JSON requests until
 * input ends, answers each on its own line tagged with its request id, and then disposes the
 * source state. The SMB operation reads one JSON request line, connects a network share through
 * the Windows networking API and, in discovery mode, lists the server's visible disk shares. All
 * JSON passes through one shared serializer that has size and depth limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Linq;
using System.Text;
internal static class RuntimeProgram
{
  private static int Main(string[] args)
  {
    // UTF-8 without a byte-order mark on both streams, so the first JSON line read or written has
    // no BOM in front of it.
    Console.InputEncoding = new System.Text.UTF8Encoding(false);
    Console.OutputEncoding = new System.Text.UTF8Encoding(false);
    try
    {
      // Argument errors fall to the catch below, like any other failure, and become a JSON error
      // with exit code 1.
      if (args.Length != 1) throw new ArgumentException("Expected one runtime helper operation.");
      switch (args[0])
      {
        case "draft-codec": Console.Write(Json.Serialize(DraftCodec.Run())); break;
        case "source-directory": RunSourceDirectory(); break;
        case "connect-smb-share": Console.Write(Json.Serialize(SmbShare.Connect())); break;
        // The two diagnostic operations take their path lists from environment variables holding a
        // JSON string array, checked by Paths.
        case "skill-path-probe": Console.Write(Json.Serialize(RuntimeDiagnostics.SkillPaths(Paths("MELRENOR_SKILL_DIAGNOSTIC_PATHS")))); break;
        case "file-locks": Console.Write(Json.Serialize(RuntimeDiagnostics.FileLocks(Paths("MELRENOR_FILE_LOCK_PATHS")))); break;
        case "user-hermes-home": Console.Write(Json.Serialize(Environment.GetEnvironmentVariable("HERMES_HOME", EnvironmentVariableTarget.User))); break;
        default: throw new ArgumentException("Unknown runtime helper operation.");
      }
      return 0;
    }
    catch (Exception error)
    {
      // Errors go only to standard error, so standard output carries nothing but a successful
      // result.
      Console.Error.Write(Json.Serialize(Error(error)));
      return 1;
    }
  }

  private static string[] Paths(string key)
  {
    // Diagnostic only. A bounded array prevents memory pressure from an
    // oversized process argument or malformed request envelope.
    const int maxArray = 128, maxChars = 64 * 1024;
    var value = Environment.GetEnvironmentVariable(key);
    if (value == null || value.Length > maxChars) throw new ArgumentException("Invalid diagnostic path request.");
    // Malformed JSON makes the serializer throw, and Main reports that like the explicit checks.
    var paths = Json.Deserialize<string[]>(value);
    if (paths == null || paths.Length > maxArray) throw new ArgumentException("Invalid diagnostic path count.");
    foreach (var path in paths)
      if (string.IsNullOrEmpty(path)) throw new ArgumentException("Expected a diagnostic path.");
    return paths;
  }

  /// <summary>
  /// Shared by every operation; MaxJsonLength is also reused as the per-line request limit in
  /// RunSourceDirectory, and RecursionLimit bounds nesting depth when parsing.
  /// </summary>
  internal static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
    new System.Web.Script.Serialization.JavaScriptSerializer
    {
      MaxJsonLength = 2 * 1024 * 1024,
      RecursionLimit = 32
    };
  /// <summary>
  /// For a Win32Exception the code is the native error code, otherwise HResult; inner exceptions
  /// nest recursively under "cause", so a chain of three exceptions yields three nested levels.
  /// </summary>
  internal static Dictionary<string, object?> Error(Exception error)
  {
    var win32 = error as System.ComponentModel.Win32Exception;
    var result = new Dictionary<string, object?>
    {
      ["name"] = error.GetType().FullName,
      ["message"] = error.Message,
      ["code"] = win32 == null ? error.HResult : win32.NativeErrorCode,
      ["stack"] = error.StackTrace
    };
    if (error.InnerException != null) result["cause"] = Error(error.InnerException);
    return result;
  }

  internal static void RunSourceDirectory()
  {
    try
    {
      string? line;
      while ((line = Console.ReadLine()) != null)
      {
      // Reset for each line so an error reply never carries the previous request's id or
      // operation; a line that fails before requestId is read is answered with a null id.
      object? requestId = null;
      string? operation = null;
      try
      {
        // Checked before parsing so an oversized line is rejected without being deserialized.
        if (line.Length > Json.MaxJsonLength) throw new InvalidDataException("Source request too large.");
        var request = Json.DeserializeObject(line) as System.Collections.IDictionary;
        if (request == null) throw new InvalidDataException("Invalid source request.");
        requestId = request["requestId"];
        operation = request["operation"] as string;
        var input = request["input"] as System.Collections.IDictionary;
        // A missing key reads as null through the non-generic dictionary indexer, so absent fields
        // land here rather than throwing.
        if (requestId == null || operation == null || input == null)
          throw new InvalidDataException("Invalid source request envelope.");
        var value = SourceOperations.Call(operation, input);
        Console.WriteLine(Json.Serialize(new {
          requestId,
          ok = true,
          value
        }));
      }
      catch (Exception error)
      {
        // A SourceFsException supplies its own code; any other exception is reported with the
        // generic broker-failed code, and the loop goes on to the next line.
        var broker = error as SourceFsException;
        var data = new Dictionary<string, object?>{["operation"] = operation};
        // Exception.Data entries are copied under their string form, so an entry keyed "operation"
        // replaces the operation value.
        foreach (System.Collections.DictionaryEntry pair in error.Data)
          data[Convert.ToString(pair.Key)!] = pair.Value;
        Console.WriteLine(Json.Serialize(new {
          requestId,
          ok = false,
          code = broker == null ? "source-directory-broker-failed" : broker.Code,
          message = error.Message,
          error = Error(error),
          data
        }));
      }
      }
    }
    finally
    {
      // Runs once input ends or the loop itself throws, so SourceOperations can release what it
      // kept across requests.
      SourceOperations.DisposeAll();
    }
  }
}

internal static class SmbShare
{
  /// <summary>
  /// Win32 resource-type and connection flags passed to WNetAddConnection3W.
  /// </summary>
  private const uint DiskResource = 0x00000001, ConnectInteractive = 0x00000008;
  /// <summary>
  /// Win32 status codes: invalid parameter is returned for every rejected request, more-data drives
  /// share paging, and use-not-found marks an absent connection.
  /// </summary>
  private const uint InvalidParameter = 87, MoreData = 234, UseNotFound = 2250;

  [System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
    ExactSpelling = true)]
  private static extern uint WNetAddConnection3W(IntPtr owner,
    ref NetResource resource, string? password, string? username, uint flags);

  [System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
    ExactSpelling = true)]
  private static extern uint WNetCancelConnection2W(string name, uint flags, bool force);

  [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
    ExactSpelling = true)]
  private static extern uint NetUseGetInfo(string? server, string useName, int level,
    out IntPtr buffer);

  [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
    ExactSpelling = true)]
  private static extern uint NetShareEnum(string? server, int level, out IntPtr buffer,
    int maxLength, out int entries, out int totalEntries, ref int resume);

  [System.Runtime.InteropServices.DllImport("netapi32.dll")]
  private static extern uint NetApiBufferFree(IntPtr buffer);

  /// <summary>
  /// Passed by reference to the native call, so field order and Unicode strings must keep the
  /// NETRESOURCEW layout.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
    CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private struct NetResource
  {
    internal uint Scope, Type, DisplayType, Usage;
    internal string? LocalName, RemoteName, Comment, Provider;
  }

  /// <summary>
  /// Read from a NetShareEnum level-1 buffer, so it must match the SHARE_INFO_1 layout.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
    CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private struct ShareInfo
  {
    internal string Name;
    internal uint Type;
    internal string Comment;
  }

  /// <summary>
  /// Bad input never throws: a missing, oversized or unparsable line, or bad fields, returns status
  /// 87 with an empty share list.
  /// </summary>
  internal static object Connect()
  {
    var shares = new List<string>();
    var line = Console.ReadLine();
    if (line == null || line.Length > 16 * 1024) return new { status = InvalidParameter, shares };
    System.Collections.IDictionary? request;
    try { request = RuntimeProgram.Json.DeserializeObject(line) as System.Collections.IDictionary; }
    catch (System.ArgumentException) { return new { status = InvalidParameter, shares }; }
    catch (InvalidOperationException) { return new { status = InvalidParameter, shares }; }
    if (request == null) return new { status = InvalidParameter, shares };
    var share = request["share"] as string;
    var username = request["username"] as string;
    var password = request["password"] as string;
    var choose = object.Equals(request["choose"], true);
    long handle;
    // The handle must be a numeric string, since a JSON number fails the string cast; discovery
    // mode also requires the share to end in \IPC$.
    if (string.IsNullOrEmpty(share) || !share.StartsWith(@"\\", StringComparison.Ordinal) ||
      !long.TryParse(request["handle"] as string, out handle) || username == null || password == null ||
      (choose && !share.EndsWith(@"\IPC$", StringComparison.Ordinal)))
      return new { status = InvalidParameter, shares };
    var resource = new NetResource {
      Type = choose ? 0 : DiskResource,
      RemoteName = share
    };
    // Checked before connecting so that only a connection this call created is cancelled
    // afterwards, and an existing IPC$ session stays in place.
    var createdConnection = choose && DiscoveryConnectionIsNew(share);
    // Empty credentials pass null so the system uses its defaults; an empty password also sets the
    // interactive flag, letting the system prompt with the given window as owner.
    var status = WNetAddConnection3W(new IntPtr(handle), ref resource,
      password.Length == 0 ? null : password, username.Length == 0 ? null : username,
      password.Length == 0 ? ConnectInteractive : 0);
    if (status == 0 && choose)
      try
      {
        // Strips the last path segment: "\\server\IPC$" becomes "\\server".
        status = DiskShares(share.Substring(0, share.LastIndexOf('\\')), shares);
      }
      finally
      {
        // Runs even if enumeration throws; force is false.
        if (createdConnection) WNetCancelConnection2W(share, 0, false);
      }
    return new { status, shares };
  }

  private static bool DiscoveryConnectionIsNew(string share)
  {
    // Any status other than use-not-found, including other failures, counts as an existing
    // connection, so it is not cancelled.
    var status = NetUseGetInfo(null, share, 0, out var buffer);
    if (buffer != IntPtr.Zero) NetApiBufferFree(buffer);
    return status == UseNotFound;
  }

  // Disk shares are peers of the server root, not subdirectories.
  private static uint DiskShares(string server, List<string> shares)
  {
    var resume = 0;
    uint status;
    do
    {
      status = NetShareEnum(server, 1, out var buffer, 64 * 1024,
        out var count, out _, ref resume);
      try
      {
        // Returning from inside the try still frees the buffer in the finally block.
        if (status != 0 && status != MoreData) return status;
        var size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ShareInfo));
        for (var index = 0; index < count && shares.Count < 512; index++)
        {
          var entry = (ShareInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(
            IntPtr.Add(buffer, index * size), typeof(ShareInfo));
          if ((entry.Type & 0xff) != 0 || string.IsNullOrEmpty(entry.Name) ||
            entry.Name.EndsWith("$", StringComparison.Ordinal)) continue;
          shares.Add(entry.Name);
        }
        // Stops a more-data reply with no entries from looping forever.
        if (count == 0) break;
      }
      finally
      {
        if (buffer != IntPtr.Zero) NetApiBufferFree(buffer);
      }
    } while (status == MoreData && shares.Count < 512);
    return 0;
  }
}
/// <summary>A typed source-file broker failure.</summary>
public sealed class SourceFsException : Exception
{
  /// <summary>Stable failure code forwarded to the caller.</summary>
  public string Code;

  /// <summary>Constructs a typed source-file broker failure.</summary>
  /// <param name="code">Stable failure code.</param>
  /// <param name="message">Human-readable diagnostic message.</param>
  public SourceFsException(string code, string message) : base(message)
  {
    Code = code;
  }
}
