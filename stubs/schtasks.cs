// Stand-in for Windows' schtasks.exe on this machine, with only "/Query /TN NAME" and
// "/Delete /TN NAME /F". A task is the key ...\Schedule\TaskCache\Tree\NAME in Mono's registry.
using System;
using Microsoft.Win32;

internal static class Schtasks {
  private static int Main(string[] args) {
    string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\" + args[2];
    using (RegistryKey task = Registry.LocalMachine.OpenSubKey(path)) {
      if (task == null) {
        Console.WriteLine("ERROR: The system cannot find the file specified.");
        return 1;
      }
    }
    if (args[0] == "/Delete") {
      Registry.LocalMachine.DeleteSubKeyTree(path);
      Console.WriteLine("SUCCESS: The scheduled task \"" + args[2] + "\" was successfully deleted.");
    } else {
      Console.WriteLine("TaskName: " + args[2]);
    }
    return 0;
  }
}
