// Stand-in for Windows Installer's msiexec.exe on this machine, with only the uninstall that the
// program runs: "/x CODE ... /L*v LOG". A product is the entry CODE under the Uninstall key, or
// under its WOW6432Node twin, in Mono's registry; uninstalling it removes that entry.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class Msiexec {
  private static int Main(string[] args) {
    string code = args[Array.IndexOf(args, "/x") + 1];
    string log = args[Array.IndexOf(args, "/L*v") + 1];
    // 1619: the package could not be opened; 1605: no such product is installed.
    int result = 1605;
    if (!Regex.IsMatch(code, @"^\{[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\}$")) {
      result = 1619;
    } else {
      foreach (string root in new string[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" }) {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root, true)) {
          if (key == null || !Array.Exists(key.GetSubKeyNames(), delegate(string name) { return string.Equals(name, code, StringComparison.OrdinalIgnoreCase); })) continue;
          key.DeleteSubKeyTree(code);
          result = 0;
          break;
        }
      }
    }
    File.AppendAllText(log, "Uninstall of " + code + " ended with exit code " + result + "." + Environment.NewLine);
    return result;
  }
}
