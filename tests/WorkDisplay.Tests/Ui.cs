using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkDisplay.Tests {
  // The program's own message loops run one after another on one STA thread, as Program.Main
  // runs them on its own (Mono's WinForms keeps to one UI thread); private members are reached by
  // reflection.
  static class Ui {
    static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
    static Ui() {
      var thread = new Thread(delegate() { foreach (Action run in Work.GetConsumingEnumerable()) run(); }) { IsBackground = true };
      thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }
    /// <summary>
    /// Queues a message loop for the UI thread; the task ends when the loop returns.
    /// </summary>
    public static Task Loop(Action run) {
      var done = new TaskCompletionSource<bool>();
      Work.Add(delegate { try { run(); done.SetResult(true); } catch (Exception error) { done.SetException(error); } });
      return done.Task;
    }
    public static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target); }
    public static T Get<T>(Control owner, Func<T> read) { return (T)owner.Invoke(read); }
    public static void On(Control owner, MethodInvoker action) { owner.Invoke(action); }
    /// <summary>
    /// Clicks the tray menu item with the given text, on the owner's UI thread; BeginInvoke lets a
    /// modal dialog that the item opens run its own loop.
    /// </summary>
    public static void Click(Control owner, NotifyIcon tray, string text) {
      owner.BeginInvoke(new MethodInvoker(delegate { tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(item => item.Text == text).PerformClick(); }));
    }
    public static void Until(Func<bool> condition, string what) {
      var clock = Stopwatch.StartNew();
      while (!condition()) {
        if (clock.ElapsedMilliseconds > 30000) throw new TimeoutException("waited for " + what);
        Thread.Sleep(100);
      }
    }
  }

  static class Repo {
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    // The test assembly lies in bin/<Configuration>/net48, and so do the others of the same build.
    static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
    public static readonly string DisplayExe = Built("WorkDisplay", "net48", "WorkDisplay.exe");
    public static string Built(string project, string framework, string file) { return Path.Combine(Root, project, "bin", Configuration, framework, file); }
    static string FindRoot(string folder) { return File.Exists(Path.Combine(folder, "WorkDisplay.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))); }
    public static int FreePort() {
      var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
      return port;
    }
  }
}
