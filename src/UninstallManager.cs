/*
 * A single Windows Forms window that, once shown, removes a USB driver package with no further
 * input. It uninstalls the MSI product found by display name, deletes a scheduled task, deletes
 * the driver service and marks the driver file for deletion at the next restart. The work runs on
 * a BackgroundWorker. Log and Ask hand messages back to the UI thread, and the completion handler
 * enables the close button and reports whether every step was reached. Child processes report back
 * only through their exit codes and output text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// With a null new name and flag 0x4 (MOVEFILE_DELAY_UNTIL_REBOOT), MoveFileEx records the file for
/// deletion at the next restart instead of moving it; SetLastError lets callers read the failure
/// through Marshal.GetLastWin32Error.
/// </summary>
internal static class NativeMethods {
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  public static extern bool MoveFileEx(string existing, IntPtr newName, int flags);
}

internal sealed class MainForm : Form {
  /// <summary>
  /// Compared case-insensitively with each uninstall entry's DisplayName to find the product.
  /// </summary>
  private const string TargetName = "Ctyun UsbDk Runtime Libraries";
  private const string UpdateKey = @"SOFTWARE\CtyunUsbDkUpdate";
  private const string TaskName = "CtyunUsbdkCheck";

  private readonly TextBox logBox;
  /// <summary>
  /// Blocks a second worker from starting; it is only touched in the Shown handler and
  /// RunWorkerCompleted, which both run on the UI thread.
  /// </summary>
  private bool busy;
  /// <summary>
  /// Set only when RunUninstall reaches its final step, so an msiexec failure, a 1618 result or an
  /// exception leaves the status reading as not completed.
  /// </summary>
  private bool finished;

  private MainForm() {
    Text = "天翼云电脑修复电脑蓝屏重启神器1.0.1";
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    ClientSize = new Size(640, 420);
    Font = new Font("Microsoft YaHei UI", 9f);

    Label title = new Label();
    title.Text = "天翼云电脑修复电脑蓝屏重启神器1.0.1";
    title.AutoSize = false;
    title.Bounds = new Rectangle(16, 14, 608, 28);
    title.Font = new Font("Microsoft YaHei UI", 12.0f, FontStyle.Bold);
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    Label hint = new Label();
    hint.Text = "打开后会自动卸载 Ctyun UsbDk。";
    hint.AutoSize = false;
    hint.Bounds = new Rectangle(16, 46, 608, 36);
    statusLabel = new Label();
    statusLabel.AutoSize = false;
    statusLabel.Bounds = new Rectangle(16, 84, 608, 22);
    statusLabel.ForeColor = Color.DimGray;
    logBox = new TextBox();
    logBox.Multiline = true;
    logBox.ReadOnly = true;
    logBox.ScrollBars = ScrollBars.Vertical;
    logBox.Bounds = new Rectangle(16, 114, 608, 240);
    logBox.Font = new Font("Consolas", 9f);
    closeButton = new Button();
    closeButton.Text = "正在卸载...";
    closeButton.Enabled = false;
    closeButton.Bounds = new Rectangle(484, 368, 140, 34);
    closeButton.Click += delegate { Close(); };

    Controls.Add(title);
    Controls.Add(hint);
    Controls.Add(statusLabel);
    Controls.Add(logBox);
    Controls.Add(closeButton);

    // Starting from Shown means the window handle exists, so the worker thread's BeginInvoke and
    // Invoke calls have a target.
    Shown += delegate {
      RefreshStatus();
      StartUninstall();
    };
  }

  private readonly Button closeButton;
  private readonly Label statusLabel;

  /// <summary>
  /// An uninstall entry takes precedence; a leftover service or driver file only changes the
  /// message when no entry is found.
  /// </summary>
  private void RefreshStatus() {
    string product = FindProductCode();
    bool service = ServiceExists();
    bool driver = File.Exists(DriverPath());
    if (product != null) statusLabel.Text = "当前状态：已安装，可以卸载。";
    else if (service || driver) statusLabel.Text = "当前状态：安装包已移除，驱动残留还在。";
    else statusLabel.Text = "当前状态：未发现该软件。";
  }

  private void StartUninstall() {
    if (busy) return;
    busy = true;
    statusLabel.Text = "正在自动卸载...";
    BackgroundWorker worker = new BackgroundWorker();
    // Exceptions are logged here, so RunWorkerCompleted still runs normally with finished left
    // false.
    worker.DoWork += delegate {
      try { RunUninstall(); }
      catch (Exception ex) { Log("卸载过程出错：" + ex.Message); }
    };
    worker.RunWorkerCompleted += delegate {
      busy = false;
      closeButton.Text = "关闭";
      closeButton.Enabled = true;
      statusLabel.Text = finished ? "卸载完成。" : "卸载未完成。";
    };
    worker.RunWorkerAsync();
  }

  private void RunUninstall() {
    string productCode = FindProductCode();
    if (productCode != null) {
      Log("找到安装包：" + productCode);
      // The timestamp keeps repeated runs from overwriting the verbose msiexec log; its path is
      // shown only on failure.
      string logPath = Path.Combine(Path.GetTempPath(), "UsbDk-uninstall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
      Log("正在卸载安装包...");
      // Set to 1 just around msiexec; the finally resets it to 0 even if starting the process
      // throws.
      SetUpdatingFlag(1);
      int code;
      try {
        // Quotes are stripped so the product code stays one quoted argument; /qn runs silently and
        // /norestart suppresses the restart.
        code = Run(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/x \"" + productCode.Replace("\"", "") + "\" /qn /norestart /L*v \"" + logPath + "\"");
      }
      finally {
        SetUpdatingFlag(0);
      }
      // 0 means success, 3010 means success with a restart required and 1605 means the product is
      // no longer installed, so all three continue with cleanup. 1618 means another installation
      // is in progress.
      if (code == 0 || code == 3010 || code == 1605) {
        Log("安装包已卸载。");
      } else if (code == 1618) {
        Log("另一个安装或卸载正在进行，请稍后再试。");
        return;
      } else {
        Log("卸载安装包失败，退出码：" + code);
        Log("日志：" + logPath);
        return;
      }
    } else {
      Log("应用列表里已经没有这个安装包。");
    }

    // schtasks /Query exits with 0 only when the task exists, so deletion is attempted only then.
    if (Run("schtasks.exe", "/Query /TN " + TaskName) == 0) {
      Log("正在删除开机检查任务...");
      int taskCode = Run("schtasks.exe", "/Delete /TN " + TaskName + " /F");
      Log(taskCode == 0 ? "开机检查任务已删除。" : "删除开机检查任务失败，退出码：" + taskCode);
    }

    // The service is deleted first, then the driver file is scheduled for removal at restart
    // rather than deleted directly.
    if (ServiceExists()) {
      Log("正在移除 UsbDk 驱动。");
      Run("sc.exe", "delete UsbDk");
      ScheduleDriverDelete();
    } else if (File.Exists(DriverPath())) {
      Log("正在移除残留的驱动文件。");
      ScheduleDriverDelete();
    } else {
      Log("没有残留的 UsbDk 驱动。");
    }

    Log("卸载完成。");
    finished = true;
    Ask("卸载完成。", MessageBoxButtons.OK);
  }

  private DialogResult Ask(string message, MessageBoxButtons buttons) {
    // Invoke is synchronous, so the worker waits until the dialog is dismissed, and
    // RunWorkerCompleted fires only after OK is clicked.
    if (InvokeRequired) return (DialogResult)Invoke(new Func<DialogResult>(delegate { return Ask(message, buttons); }));
    return MessageBox.Show(this, message, Text, buttons, MessageBoxIcon.Information);
  }

  private bool ScheduleDriverDelete() {
    string path = DriverPath();
    if (!File.Exists(path)) return false;
    // Returns false when the file is already gone or the call fails; callers ignore the result.
    bool ok = NativeMethods.MoveFileEx(path, IntPtr.Zero, 0x4);
    if (!ok) {
      Log("安排删除驱动文件失败，错误码：" + Marshal.GetLastWin32Error());
      return false;
    }
    Log("已标记删除驱动文件。");
    return true;
  }

  private static string DriverPath() {
    // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64; the Sysnative
    // alias reaches the real System32, where the driver is.
    string system = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative") : Environment.GetFolderPath(Environment.SpecialFolder.System);
    return Path.Combine(system, @"drivers\UsbDk.sys");
  }

  private static string FindProductCode() {
    string[] roots = new string[] {
      @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
      @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    };
    foreach (string root in roots) {
      // The 64-bit view keeps the first root from being redirected when the process is 32-bit,
      // while the second root covers 32-bit entries. The matching subkey name is returned; for MSI
      // entries it is the product code passed to msiexec /x.
      using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
      using (RegistryKey key = baseKey.OpenSubKey(root)) {
        if (key == null) continue;
        foreach (string name in key.GetSubKeyNames()) {
          using (RegistryKey item = key.OpenSubKey(name)) {
            if (item == null) continue;
            object display = item.GetValue("DisplayName");
            if (display != null && string.Equals(display.ToString(), TargetName, StringComparison.OrdinalIgnoreCase)) return name;
          }
        }
      }
    }
    return null;
  }

  private static void SetUpdatingFlag(int value) {
    // CreateSubKey opens the key or creates it if missing, and needs write access to HKLM.
    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UpdateKey)) {
      if (key != null) key.SetValue("Updating", value, RegistryValueKind.DWord);
    }
  }

  private static bool ServiceExists() {
    string output;
    int code = Run("sc.exe", "query UsbDk", out output);
    // 1060 is the Win32 "service does not exist" code; a match in either the exit code or the text
    // means absent, and any other result counts as present.
    return code != 1060 && output.IndexOf("1060", StringComparison.Ordinal) < 0;
  }

  private static int Run(string file, string args) {
    string output;
    return Run(file, args, out output);
  }

  /// <summary>
  /// Returns the exit code and passes back stdout followed by stderr as one string.
  /// </summary>
  private static int Run(string file, string args, out string output) {
    ProcessStartInfo startInfo = new ProcessStartInfo();
    startInfo.FileName = file;
    startInfo.Arguments = args;
    startInfo.UseShellExecute = false;
    startInfo.RedirectStandardOutput = true;
    startInfo.RedirectStandardError = true;
    startInfo.CreateNoWindow = true;
    startInfo.StandardOutputEncoding = Encoding.Default;
    startInfo.StandardErrorEncoding = Encoding.Default;
    using (Process process = Process.Start(startInfo)) {
      string stdout = process.StandardOutput.ReadToEnd();
      string stderr = process.StandardError.ReadToEnd();
      process.WaitForExit();
      output = stdout + stderr;
      return process.ExitCode;
    }
  }

  private void Log(string message) {
    if (InvokeRequired) {
      // BeginInvoke posts the append to the UI thread without waiting for it to finish.
      BeginInvoke(new Action<string>(Log), message);
      return;
    }
    logBox.AppendText(message + Environment.NewLine);
  }

  /// <summary>
  /// Windows Forms requires a single-threaded apartment on the UI thread.
  /// </summary>
  [STAThread]
  private static void Main() {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new MainForm());
  }
}
