/*
 * Installs a per-user copy of an executable carried as an embedded resource. It stops any running
 * copy at the target path, writes the resource to disk and registers it in the current user's Run
 * key. It then adds a Start Menu internet shortcut to it, launches it and shows a message. Every
 * step runs inside one try, so the first failure skips the rest and its message appears in an
 * error box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class SetupProgram
{
    [STAThread]
    private static void Main()
    {
        try
        {
            string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WorkDisplay");
            Directory.CreateDirectory(installDir);
            string exePath = Path.Combine(installDir, "WorkDisplay.exe");

            // Only processes whose main module path matches exePath are closed; a same-named
            // program elsewhere is left running.
            foreach (Process proc in Process.GetProcessesByName("WorkDisplay"))
            {
                try
                {
                    // Reading MainModule can throw for processes the installer cannot inspect; the
                    // empty catch skips that process so the loop continues.
                    if (string.Equals(proc.MainModule.FileName, exePath, StringComparison.OrdinalIgnoreCase))
                    {
                        proc.CloseMainWindow();
                        // Kill after 1.5 seconds because a running copy keeps the file locked and
                        // File.Create below would fail. Kill returns before the process has ended,
                        // so the wait holds the install until the file is released.
                        if (!proc.WaitForExit(1500))
                        {
                            proc.Kill();
                            proc.WaitForExit();
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    // Runs for every process returned, matched or not.
                    proc.Dispose();
                }
            }

            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("WorkDisplayBinary"))
            using (FileStream output = File.Create(exePath))
                input.CopyTo(output);

            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run"))
                key.SetValue("WorkDisplay", "\"" + exePath + "\"");

            string shortcut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs",
                "上班名單顯示器.url");
            File.WriteAllText(shortcut,
                "[InternetShortcut]\r\nURL=file:///" + exePath.Replace("\\", "/") + "\r\n");

            Process.Start(exePath);

            MessageBox.Show(
                "安裝完成。\n\n" +
                "接下來請輸入報表產生的 6 位數綁定碼。\n" +
                "程式已設定為開機自動啟動。",
                "上班名單顯示器",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("安裝失敗：" + ex.Message, "上班名單顯示器",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
