/*
 * Launches helper executables and other programs as child processes with redirected standard
 * streams, and gathers each one's exit code and output. Folder gives each caller a fresh temp
 * folder. The test classes build on Start and Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

// Runs the helpers from the test output folder as their callers do: one process each, with
// input on stdin and in environment variables.
internal static class Helpers
{
  internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  /// <summary>
  /// This is four levels above the test output folder, where the stubs folder is found.
  /// </summary>
  internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

  internal sealed class Result
  {
    internal int Code;
    internal string Output = "", Error = "";
  }

  internal static Process Start(string program, IEnumerable<string> args, Dictionary<string, string>? environment = null)
  {
    // A helper is named by its file in the output folder; other programs come with their path.
    var helper = program.EndsWith(".exe", StringComparison.Ordinal) && !Path.IsPathRooted(program);
    // Under Mono a helper .exe is run through the mono command, with the helper's path passed as
    // the first quoted argument.
    var mono = helper && Type.GetType("Mono.Runtime") != null;
    var path = helper ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) : program;
    var start = new ProcessStartInfo(mono ? "mono" : path,
      string.Join(" ", (mono ? new[] { path } : new string[0]).Concat(args).Select(arg => "\"" + arg + "\"")))
    {
      UseShellExecute = false,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    if (environment != null)
      foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
    return Process.Start(start);
  }

  internal static Result Run(string program, string[] args, string? input = null, Dictionary<string, string>? environment = null)
  {
    using (var process = Start(program, args, environment))
    {
      if (input != null) process.StandardInput.Write(input);
      // Closing standard input even when there is no input lets a helper that reads a line see end
      // of input instead of waiting.
      process.StandardInput.Close();
      // Standard error is read asynchronously while standard output is read to its end, so neither
      // pipe can fill up and block the child.
      var error = process.StandardError.ReadToEndAsync();
      var output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return new Result { Code = process.ExitCode, Output = output, Error = error.Result };
    }
  }

  internal static string Folder()
  {
    var path = Path.Combine(Path.GetTempPath(), "melrenor-tests", Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(path);
    return path;
  }
}
