/*
 * Runs the uninstall program end to end through its private static Main and reads its private
 * fields by reflection. Each test seeds Mono's registry and its own working directory, then calls
 * Run. Run pumps the form with a WinForms timer until the close button is enabled, captures the
 * log, status and button text, and clicks the button. The test then checks the log lines in order
 * and inspects the registry and files the run left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Each test starts the program through its own Main, as a user does, with the stand-ins of stubs/
// doing the host's part; a timer closes the completion message box and, once the button is
// enabled, reads the window and clicks the button.
public class UninstallTests {
  /// <summary>
  /// Covers both static and instance members, so Const and Member can share one set of flags.
  /// </summary>
  private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
  private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
  private const string TaskRoot = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\";
  private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\UsbDk";
  private const string DriverFile = @"drivers\UsbDk.sys";
  private static readonly Type FormType = Assembly.Load("UninstallManager").GetType("MainForm");
  /// <summary>
  /// Unique per test run; it holds the Mono registry and one working directory per test.
  /// </summary>
  private static readonly string Root = Path.Combine(Path.GetTempPath(), "uninstall-tests-" + Guid.NewGuid().ToString("N"));

  static UninstallTests() {
    // Set in the static constructor, which runs before any instance constructor touches Registry,
    // so the tests and the program share the registry under Root.
    Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
  }

  public UninstallTests() {
    // Relative paths such as DriverFile and PendingFileRenameOperations resolve inside this fresh
    // directory.
    Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
    // Passing false makes a missing key a no-op, so the first test on an empty registry does not
    // throw.
    Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
    Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
  }

  private sealed class Outcome {
    public string Log;
    public string Status;
    public string Button;
    public bool Asked;
    public bool TimedOut;
  }

  private static string Const(string name) {
    return (string)FormType.GetField(name, Private).GetValue(null);
  }

  private static T Member<T>(Form form, string name) {
    return (T)FormType.GetField(name, Private).GetValue(form);
  }

  private static void MakeKey(string path, string name, string value) {
    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path)) {
      if (name != null) key.SetValue(name, value);
    }
  }

  private static bool KeyExists(string path) {
    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path)) {
      return key != null;
    }
  }

  /// <summary>
  /// Reads the Updating value under the form's UpdateKey; the tests expect 0 once a run ends.
  /// </summary>
  private static object Updating() {
    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Const("UpdateKey"))) {
      return key.GetValue("Updating");
    }
  }

  private static Outcome Run() {
    Outcome seen = new Outcome();
    // After 60 seconds, the next tick closes every open form and sets TimedOut, which lets Main
    // return so Run's assertion fails.
    DateTime deadline = DateTime.Now.AddSeconds(60);
    using (Timer timer = new Timer()) {
      timer.Interval = 100;
      timer.Tick += delegate {
        List<Form> forms = new List<Form>();
        // Copied first, because closing a form changes Application.OpenForms while it is being
        // enumerated.
        foreach (Form form in Application.OpenForms) forms.Add(form);
        foreach (Form form in forms) {
          if (DateTime.Now > deadline) {
            seen.TimedOut = true;
            form.Close();
          } else if (form.GetType() != FormType) {
            seen.Asked = true;
            form.Close();
          } else {
            Button button = Member<Button>(form, "closeButton");
            // A non-null Log means the window was already captured, so capture and click happen
            // only once, on the first tick after the button is enabled.
            if (seen.Log != null || !button.Enabled) continue;
            seen.Log = Member<TextBox>(form, "logBox").Text;
            seen.Status = Member<Label>(form, "statusLabel").Text;
            seen.Button = button.Text;
            button.PerformClick();
          }
        }
      };
      timer.Start();
      // Blocks in the form's message loop on this thread, which is where the timer ticks.
      FormType.GetMethod("Main", Private).Invoke(null, null);
    }
    Assert.False(seen.TimedOut, "the run did not end, or the button did not close the window");
    // The status says done only when the run reached its end and asked.
    Assert.Equal(seen.Asked ? "卸载完成。" : "卸载未完成。", seen.Status);
    return seen;
  }

  private static void AssertInOrder(string log, params string[] lines) {
    int at = 0;
    foreach (string line in lines) {
      // Searching from just past the previous match enforces the order; for example, "A","B" fails
      // on a log reading "B…A".
      int found = log.IndexOf(line, at, StringComparison.OrdinalIgnoreCase);
      Assert.True(found >= 0, "missing in order: " + line + "\n" + log);
      at = found + line.Length;
    }
  }

  [Fact]
  public void RemovesPackageTaskServiceAndDriver() {
    string code = "{12345678-ABCD-4321-8765-0123456789AB}";
    MakeKey(UninstallRoot + code, "DisplayName", Const("TargetName"));
    MakeKey(TaskRoot + Const("TaskName"), null, null);
    MakeKey(ServiceKey, null, null);
    File.WriteAllText(DriverFile, "");

    Outcome seen = Run();

    AssertInOrder(seen.Log, "找到安装包：" + code, "安装包已卸载。", "开机检查任务已删除。", "正在移除 UsbDk 驱动。", "已标记删除驱动文件。", "卸载完成。");
    Assert.True(seen.Asked);
    Assert.Equal("关闭", seen.Button);
    // The run records the driver's pending deletion in this file in the working directory.
    Assert.Contains(DriverFile, File.ReadAllLines("PendingFileRenameOperations"));
    Assert.False(KeyExists(UninstallRoot + code));
    Assert.False(KeyExists(TaskRoot + Const("TaskName")));
    Assert.False(KeyExists(ServiceKey));
    Assert.Equal(0, Updating());
  }

  [Fact]
  public void NothingInstalledRunsToTheEnd() {
    Outcome seen = Run();

    AssertInOrder(seen.Log, "应用列表里已经没有这个安装包。", "没有残留的 UsbDk 驱动。", "卸载完成。");
    // Without a task key the log mentions no task at all.
    Assert.DoesNotContain("任务", seen.Log);
    Assert.True(seen.Asked);
  }

  [Fact]
  public void LeftoverDriverFileIsMarkedForDeletion() {
    File.WriteAllText(DriverFile, "");

    Outcome seen = Run();

    AssertInOrder(seen.Log, "正在移除残留的驱动文件。", "已标记删除驱动文件。");
    Assert.Contains(DriverFile, File.ReadAllLines("PendingFileRenameOperations"));
  }

  [Fact]
  public void FailedUninstallStopsBeforeTheTask() {
    // This name is not a braced GUID, so msiexec rejects it with 1619 before searching the
    // Uninstall keys.
    MakeKey(UninstallRoot + "not-a-product-code", "DisplayName", Const("TargetName"));
    MakeKey(TaskRoot + Const("TaskName"), null, null);

    Outcome seen = Run();

    // msiexec's 1619 (package could not be opened) reads as its low 8 bits here.
    AssertInOrder(seen.Log, "卸载安装包失败，退出码：" + (1619 & 0xFF), "日志：" + Path.GetTempPath());
    Assert.DoesNotContain("任务", seen.Log);
    // The task key survives because the run stops after the failed package uninstall.
    Assert.True(KeyExists(TaskRoot + Const("TaskName")));
    Assert.False(seen.Asked);
    Assert.Equal(0, Updating());
    Registry.LocalMachine.DeleteSubKeyTree(UninstallRoot + "not-a-product-code");
  }
}
