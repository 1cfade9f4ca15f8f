// Stand-in for Windows' sc.exe on this machine, with only "query NAME" and "delete NAME". A
// service is the key SYSTEM\CurrentControlSet\Services\NAME in Mono's registry.
using System;
using Microsoft.Win32;

internal static class Sc {
  private static int Main(string[] args) {
    string path = @"SYSTEM\CurrentControlSet\Services\" + args[1];
    using (RegistryKey service = Registry.LocalMachine.OpenSubKey(path)) {
      if (service == null) {
        Console.WriteLine("[SC] OpenService FAILED 1060:");
        Console.WriteLine();
        Console.WriteLine("The specified service does not exist as an installed service.");
        return 1060;
      }
    }
    if (args[0] == "delete") {
      Registry.LocalMachine.DeleteSubKeyTree(path);
      Console.WriteLine("[SC] DeleteService SUCCESS");
    } else {
      Console.WriteLine("SERVICE_NAME: " + args[1]);
    }
    return 0;
  }
}
