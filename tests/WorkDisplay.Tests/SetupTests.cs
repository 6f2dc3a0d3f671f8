/*
 * Runs the built setup with HOME set to a new temp folder. Checks that it copies the display exe
 * byte for byte under .local/share, adds a quoted Run registry value and writes a .url shortcut
 * into the Programs folder. It also finds the display it started and afterwards kills that display
 * and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace WorkDisplay.Tests {
  public class SetupTests {
    // Mono names managed processes after mono itself, so the display that the setup starts is
    // found by the path in its command line.
    static int[] Running(string exe) {
      // Each numeric /proc entry is a process; its cmdline is read, and an IOException from a
      // process that exits mid-scan counts as no match.
      return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)).Where(delegate(string name) {
        try { return File.ReadAllText("/proc/" + name + "/cmdline").Contains(exe); } catch (IOException) { return false; }
      }).Select(int.Parse).ToArray();
    }

    [Fact]
    public void SetupInstallsRegistersAShortcutAndStartsTheDisplay() {
      string home = Path.Combine(Path.GetTempPath(), "WorkDisplay.Setup." + Guid.NewGuid().ToString("N")), start = Path.Combine(home, "start");
      string installed = Path.Combine(home, ".local", "share", "WorkDisplay", "WorkDisplay.exe");
      Directory.CreateDirectory(Path.Combine(start, "Programs"));
      var info = new ProcessStartInfo(Repo.Built("WorkDisplaySetup", "net48", "WorkDisplaySetup.exe")) { UseShellExecute = false, WorkingDirectory = start };
      // The server fixture may have set XDG_DATA_HOME in this test process, and the child inherits
      // the environment, so it is removed to keep the install under HOME/.local/share.
      info.EnvironmentVariables["HOME"] = home; info.EnvironmentVariables.Remove("XDG_DATA_HOME");
      using (var setup = Process.Start(info)) {
        try {
          Ui.Until(delegate { return Running(installed).Length > 0; }, "the installed display to start");
          Assert.Equal(File.ReadAllBytes(Repo.DisplayExe), File.ReadAllBytes(installed));
          // Mono keeps the current user's registry as XML files under ~/.mono/registry, one
          // values.xml per key.
          var run = XDocument.Load(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml"));
          Assert.Equal("\"" + installed + "\"", run.Root.Elements("value").Single(value => (string)value.Attribute("name") == "WorkDisplay").Value);
          Assert.Contains("URL=file:///" + installed, File.ReadAllText(Path.Combine(start, "Programs", "上班名單顯示器.url")));
        } finally {
          // The installed display runs from inside the temp home, so it is killed before that
          // folder is deleted.
          foreach (int id in Running(installed)) using (var display = Process.GetProcessById(id)) display.Kill();
          setup.Kill(); setup.WaitForExit();
          Directory.Delete(home, true);
        }
      }
    }
  }
}
