/*
 * Probes file system paths for diagnostics. SkillPaths reports, for each path in input order,
 * whether it exists, is a directory or a reparse point, and FileLocks hands the paths to the
 * installer's query for processes that hold them.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static class RuntimeDiagnostics
{
  internal static List<object> SkillPaths(string[] paths)
  {
    var results = new List<object>();
    foreach (var path in paths)
    {
      try
      {
        var attributes = File.GetAttributes(path);
        results.Add(new
        {
          path,
          exists = true,
          directory = (attributes & FileAttributes.Directory) != 0,
          reparsePoint = (attributes & FileAttributes.ReparsePoint) != 0,
          attributes = attributes.ToString()
        });
      }
      catch (Exception error) when (error is FileNotFoundException || error is DirectoryNotFoundException)
      {
        // Only a missing file or folder counts as absent. Any other failure, such as a path
        // containing a null character, becomes an error entry, so one bad path never stops the
        // loop.
        results.Add(new { path, exists = false });
      }
      catch (Exception error)
      {
        results.Add(new { path, error = RuntimeProgram.Error(error) });
      }
    }
    return results;
  }

  // The Restart Manager query is the installer's; the runtime helper compiles it in.
  internal static MelreNor.Installer.InstallerFileUsers.Result FileLocks(string[] paths)
  {
    return MelreNor.Installer.InstallerFileUsers.Query(paths);
  }
}
