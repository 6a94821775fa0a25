using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class DraftCodec
{
  // Reads one request line, {"operation":"encode"|"decode","value":"..."}; encode protects the
  // UTF-8 text for the current user and gives Base64, decode turns that Base64 back into the text.
  internal static string Run()
  {
    var line = Console.ReadLine();
    if (line == null) throw new InvalidDataException("Expected a draft codec request.");
    var request = RuntimeProgram.Json.DeserializeObject(line) as System.Collections.IDictionary;
    var value = request == null ? null : request["value"] as string;
    if (value == null) throw new InvalidDataException("Invalid draft codec request.");
    switch (request!["operation"] as string)
    {
      case "encode":
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null,
          DataProtectionScope.CurrentUser));
      case "decode":
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null,
          DataProtectionScope.CurrentUser));
      default: throw new ArgumentException("Unknown draft codec operation.");
    }
  }
}
