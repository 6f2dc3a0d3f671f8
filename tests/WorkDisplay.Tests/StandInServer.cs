using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace WorkDisplay.Tests {
  // Starts the report service's stand-in on a free port of 127.0.0.1 with its own copy of the
  // data, and points the display's config folder at a temp folder before anything reads it.
  public sealed class StandInServer : IDisposable {
    readonly int port;
    Process process;
    readonly List<string> output = new List<string>();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "WorkDisplay.Tests." + Guid.NewGuid().ToString("N"));
    public readonly string DataPath, Url;
    public StandInServer() {
      Directory.CreateDirectory(Folder);
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
      Assert.StartsWith(Folder, ConfigRoot());
      DataPath = Path.Combine(Folder, "data.json");
      File.Copy(Path.Combine(Repo.Root, "stubs", "WorkDisplayServer", "data.json"), DataPath);
      port = Repo.FreePort();
      Url = "http://127.0.0.1:" + port + "/.netlify/functions/work-display";
      Start();
    }
    // Kept out of the constructor: Mono sets AppPaths up when it compiles the first method that
    // names it, which must come after XDG_DATA_HOME is set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string ConfigRoot() { return AppPaths.Root; }
    void Start() {
      int listening = Count("Now listening");
      string dll = Repo.Built("stubs/WorkDisplayServer", "net10.0", "WorkDisplayServer.dll");
      process = new Process { StartInfo = new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls http://127.0.0.1:" + port + " \"" + DataPath + "\"") { UseShellExecute = false, RedirectStandardOutput = true } };
      process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (output) output.Add(e.Data); };
      process.Start(); process.BeginOutputReadLine();
      Ui.Until(delegate { return Count("Now listening") > listening; }, "the stand-in to listen");
    }
    /// <summary>
    /// Stops the stand-in and starts it again on the same port; the tokens it issued are gone.
    /// </summary>
    public void Restart() { Stop(); Start(); }
    void Stop() { process.Kill(); process.WaitForExit(); process.Dispose(); }
    public int Count(string text) { lock (output) return output.FindAll(line => line.Contains(text)).Count; }
    /// <summary>
    /// Edits the data file as the shop owner would; the stand-in signals the groups it touches.
    /// </summary>
    public void Edit(string from, string to) { File.WriteAllText(DataPath, File.ReadAllText(DataPath).Replace(from, to)); }
    public void Dispose() {
      Stop();
      Directory.Delete(Folder, true);
    }
  }
}
