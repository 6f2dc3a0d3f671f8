/*
 * Runs a single-instance tray application that shows a list of names in an overlay window. Main
 * takes a machine-wide named mutex, then runs self-tests, opens a preview with fixed sample names,
 * or loads the saved configuration, asking for a six-digit binding code through BindingForm when
 * no device id and token exist. DisplayContext then posts snapshot requests through
 * DisplayApi.Post, which sends JSON and turns HTTP errors into exceptions carrying the server's
 * message. It fetches again whenever the realtime client raises Changed. Each snapshot is written
 * back into the one shared AppConfig object and saved to disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WorkDisplay {
  static class Program {
    [STAThread]
    static void Main(string[] args) {
      // Makes HttpWebRequest able to negotiate TLS 1.2 with the HTTPS server whatever the
      // framework's default protocol set is.
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
      bool createdNew;
      // The Global\ prefix makes the mutex visible across sessions, so a second launch finds
      // createdNew false and returns at once; the using keeps the mutex alive for the whole
      // message loop.
      using (var mutex = new Mutex(true, "Global\\WorkDisplayOverlay", out createdNew)) {
        if (!createdNew) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Self-test and preview are checked before the config is loaded, so neither needs a
        // binding; the flags match case-insensitively.
        if (Array.Exists(args, delegate(string arg) { return string.Equals(arg, "--self-test", StringComparison.OrdinalIgnoreCase); })) {
          // The exit code is 0 when RunSelfTests returns true and 1 otherwise.
          Environment.ExitCode = RealtimeClient.RunSelfTests() ? 0 : 1;
          return;
        }
        if (Array.Exists(args, delegate(string arg) { return string.Equals(arg, "--preview", StringComparison.OrdinalIgnoreCase); })) {
          Application.Run(new PreviewContext());
          return;
        }
        AppConfig config = AppConfig.Load();
        // Load never returns null, but a config missing DeviceId or Token still counts as unbound
        // and opens the binding dialog first. Cancelling it ends the program.
        if (config == null || !config.IsBound) {
          using (var binding = new BindingForm(config)) {
            // A dialog closed without OK, or without a stored result, ends the program before any
            // overlay is created.
            if (binding.ShowDialog() != DialogResult.OK || binding.BoundConfig == null) return;
            config = binding.BoundConfig;
          }
        }
        Application.Run(new DisplayContext(config));
      }
    }
  }

  static class AppPaths {
    public const string DefaultServer = "https://service.example/.netlify/functions/work-display";
    /// <summary>
    /// The config is stored per user under LocalApplicationData; the folder is created only when
    /// Save runs.
    /// </summary>
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkDisplay");
    public static readonly string Config = Path.Combine(Root, "config.json");
  }

  sealed class AppConfig {
    public string ServerUrl { get; set; }
    public string DeviceId { get; set; }
    public string Token { get; set; }
    public string DeviceName { get; set; }
    public string GroupId { get; set; }
    public string GroupName { get; set; }
    public RealtimeInfo Realtime { get; set; }
    /// <summary>
    /// Only DeviceId and Token are checked; a blank ServerUrl or group still counts as bound.
    /// </summary>
    public bool IsBound { get { return !string.IsNullOrWhiteSpace(DeviceId) && !string.IsNullOrWhiteSpace(Token); } }
    /// <summary>
    /// A missing file and any read or parse failure both yield a fresh unbound config that points
    /// at the default server, so a corrupt file sends the user back to binding instead of crashing.
    /// </summary>
    public static AppConfig Load() {
      try {
        if (!File.Exists(AppPaths.Config)) return new AppConfig { ServerUrl = AppPaths.DefaultServer };
        return Json.Read<AppConfig>(File.ReadAllText(AppPaths.Config, Encoding.UTF8));
      } catch { return new AppConfig { ServerUrl = AppPaths.DefaultServer }; }
    }
    public void Save() {
      Directory.CreateDirectory(AppPaths.Root);
      // Replaces the whole file with UTF-8 that has no byte order mark; Realtime, including its
      // ApiKey, is stored in the same file.
      File.WriteAllText(AppPaths.Config, Json.Write(this), new UTF8Encoding(false));
    }
  }

  sealed class RealtimeInfo {
    public string Url { get; set; }
    public string ApiKey { get; set; }
    public string Topic { get; set; }
    public string GroupId { get; set; }
  }

  sealed class ProductInfo {
    public string Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string UpdatedAt { get; set; }
  }

  sealed class BindReply {
    public string DeviceId { get; set; }
    public string Token { get; set; }
    public string DeviceName { get; set; }
    public string GroupId { get; set; }
    public string GroupName { get; set; }
    public RealtimeInfo Realtime { get; set; }
  }
  sealed class SnapshotReply {
    public string Date { get; set; }
    public string DeviceName { get; set; }
    public string GroupId { get; set; }
    public string GroupName { get; set; }
    public List<ProductInfo> Products { get; set; }
    public string ServerTime { get; set; }
    public RealtimeInfo Realtime { get; set; }
  }

  static class Json {
    /// <summary>
    /// Replies longer than 1024 * 1024 characters make Deserialize throw, and the caller receives
    /// that exception.
    /// </summary>
    static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
    public static string Write(object value) { return Serializer.Serialize(value); }
    public static T Read<T>(string value) { return Serializer.Deserialize<T>(value); }
  }

  static class DisplayApi {
    /// <summary>
    /// Blocks until the reply arrives, with connecting and reading each capped at 20 seconds; the
    /// callers shown run it inside Task.Run.
    /// </summary>
    public static T Post<T>(string url, object body) {
      var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
      request.Method = "POST";
      request.ContentType = "application/json; charset=utf-8";
      request.Accept = "application/json";
      request.Timeout = 20000;
      request.ReadWriteTimeout = 20000;
      byte[] payload = Encoding.UTF8.GetBytes(Json.Write(body));
      request.ContentLength = payload.Length;
      // The body is written outside the try, so a connection failure here throws a raw
      // WebException rather than the wrapped InvalidOperationException.
      using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
      try {
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
          return Json.Read<T>(reader.ReadToEnd());
        }
      } catch (System.Net.WebException error) {
        string message = error.Message;
        try {
          using (var response = error.Response)
          using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
            var value = Json.Read<Dictionary<string, object>>(reader.ReadToEnd());
            if (value != null && value.ContainsKey("message")) message = Convert.ToString(value["message"]);
          }
        } catch { }
        // The WebException stays available as InnerException; FetchSnapshot matches on this
        // message text.
        throw new InvalidOperationException(message, error);
      }
    }
  }

  /// <summary>
  /// Posts a bind action with the entered code; on success BoundConfig holds the new binding,
  /// already saved, and DialogResult is OK.
  /// </summary>
  sealed class BindingForm : Form {
    readonly TextBox codeBox, serverBox;
    readonly Label status;
    readonly Button bindButton;
    public AppConfig BoundConfig { get; private set; }
    public BindingForm(AppConfig existing) {
      Text = "上班名單顯示器 - 電腦綁定";
      Font = new Font("Microsoft JhengHei UI", 11f);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(470, 285);
      BackColor = Color.FromArgb(250, 250, 248);
      var title = new Label { Text = "綁定這台螢幕", Font = new Font(Font.FontFamily, 20f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 20) };
      var hint = new Label { Text = "請輸入閣主在權限設定產生的 6 位數綁定碼", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(27, 64) };
      codeBox = new TextBox { Font = new Font("Consolas", 23f, FontStyle.Bold), MaxLength = 6, TextAlign = HorizontalAlignment.Center, Location = new Point(28, 98), Size = new Size(414, 48) };
      // Blocks typed non-digits but lets control keys such as Backspace through; pasted text
      // bypasses this filter, so BindClick checks the length again.
      codeBox.KeyPress += delegate(object sender, KeyPressEventArgs e) { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
      // Hidden, yet it supplies the URL used for binding: the existing ServerUrl when set,
      // otherwise the default.
      serverBox = new TextBox { Text = existing != null && !string.IsNullOrWhiteSpace(existing.ServerUrl) ? existing.ServerUrl : AppPaths.DefaultServer, Location = new Point(28, 158), Size = new Size(414, 31), Visible = false };
      bindButton = new Button { Text = "綁定並開始顯示", Location = new Point(28, 158), Size = new Size(414, 44), BackColor = Color.FromArgb(235, 102, 0), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font(Font.FontFamily, 13f, FontStyle.Bold) };
      bindButton.FlatAppearance.BorderSize = 0;
      bindButton.Click += BindClick;
      status = new Label { Text = "", ForeColor = Color.Firebrick, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(28, 215), Size = new Size(414, 42) };
      Controls.AddRange(new Control[] { title, hint, codeBox, serverBox, bindButton, status });
      AcceptButton = bindButton;
    }
    /// <summary>
    /// Being async keeps the UI responsive during the blocking Post; disabling the button and code
    /// box stops a second bind from starting meanwhile.
    /// </summary>
    async void BindClick(object sender, EventArgs e) {
      string code = codeBox.Text.Trim();
      if (code.Length != 6) { status.Text = "請輸入完整的 6 位數綁定碼"; return; }
      bindButton.Enabled = false; codeBox.Enabled = false; status.ForeColor = Color.DimGray; status.Text = "正在綁定...";
      try {
        BindReply reply = await Task.Run(delegate {
          return DisplayApi.Post<BindReply>(serverBox.Text.Trim(), new { action = "bind", code = code });
        });
        // Built from scratch, so only the server URL and the fields in the reply carry into the
        // new binding.
        BoundConfig = new AppConfig {
          ServerUrl = serverBox.Text.Trim(), DeviceId = reply.DeviceId, Token = reply.Token,
          DeviceName = reply.DeviceName, GroupId = reply.GroupId, GroupName = reply.GroupName,
          Realtime = reply.Realtime
        };
        BoundConfig.Save();
        DialogResult = DialogResult.OK;
        Close();
      } catch (Exception error) {
        // The message is the server's text when DisplayApi found one; the code is selected so it
        // can be retyped at once.
        status.ForeColor = Color.Firebrick; status.Text = error.Message;
        bindButton.Enabled = true; codeBox.Enabled = true; codeBox.SelectAll(); codeBox.Focus();
      }
    }
  }

  /// <summary>
  /// config is the single instance that background fetches and Rebind both write into. fetching is
  /// 0 or 1 and stops snapshot requests from overlapping, and userHidden records the tray toggle.
  /// </summary>
  sealed class DisplayContext : ApplicationContext {
    readonly AppConfig config;
    readonly OverlayForm overlay;
    readonly NotifyIcon tray;
    RealtimeClient realtime;
    string realtimeGroupId;
    int fetching;
    bool userHidden;
    public DisplayContext(AppConfig config) {
      this.config = config;
      overlay = new OverlayForm(); overlay.Show();
      // The framework rejects NotifyIcon text longer than 63 characters, so a 70-character label
      // is cut to its first 63.
      tray = new NotifyIcon { Icon = SystemIcons.Information, Visible = true, Text = ShortText("上班名單｜" + (config.GroupName ?? "已綁定"), 63) };
      var menu = new ContextMenuStrip();
      // FetchSnapshot updates this item by position (index 0), so inserting items above it would
      // change which item gets the group name.
      menu.Items.Add("目前組別：" + (config.GroupName ?? "讀取中"), null, delegate { });
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("暫時隱藏／顯示", null, delegate { ToggleVisible(); });
      menu.Items.Add("立即更新", null, delegate { FetchSnapshot(); });
      menu.Items.Add("重新綁定電腦", null, delegate { Rebind(); });
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("關閉顯示器", null, delegate { Exit(); });
      tray.ContextMenuStrip = menu;
      tray.DoubleClick += delegate { ToggleVisible(); };
      // Realtime starts from the saved info before the first fetch, so it runs even when that
      // snapshot request fails.
      StartRealtime(config.Realtime);
      FetchSnapshot();
    }
    static string ShortText(string value, int max) { return !string.IsNullOrEmpty(value) && value.Length > max ? value.Substring(0, max) : value; }
    void StartRealtime(RealtimeInfo info) {
      // Incomplete info leaves any existing client running and realtimeGroupId unchanged; complete
      // info disposes the old client before creating the new one.
      if (info == null || string.IsNullOrWhiteSpace(info.Url) || string.IsNullOrWhiteSpace(info.ApiKey) || string.IsNullOrWhiteSpace(info.GroupId)) return;
      if (realtime != null) realtime.Dispose();
      realtimeGroupId = info.GroupId;
      realtime = new RealtimeClient(info);
      // A notification only triggers a full refetch, and one arriving while a fetch is running is
      // dropped rather than queued.
      realtime.Changed += delegate { FetchSnapshot(); };
      realtime.Start();
    }
    void FetchSnapshot() {
      // Exchange sets the flag and returns its old value in one step, so only the caller that
      // flips it from 0 to 1 proceeds.
      if (Interlocked.Exchange(ref fetching, 1) == 1) return;
      Task.Run(delegate {
        string token = config.Token;
        try {
          SnapshotReply reply = DisplayApi.Post<SnapshotReply>(config.ServerUrl, new { action = "snapshot", deviceId = config.DeviceId, token = token });
          // A reply for a binding that a rebind has replaced meanwhile is dropped; finally fetches
          // again for the new binding, whose own fetch the flag turned away.
          if (token != config.Token) return;
          config.GroupId = reply.GroupId;
          config.GroupName = reply.GroupName;
          config.DeviceName = reply.DeviceName;
          config.Realtime = reply.Realtime;
          // Persists the server's group, name and realtime info, so the next launch starts
          // realtime from the latest values.
          config.Save();
          // The UI is updated on the overlay's thread, because this code runs on a pool thread.
          overlay.BeginInvoke(new MethodInvoker(delegate {
            // Compared case-insensitively. If the current group is g1 and the reply has no
            // Realtime, null differs from g1, but StartRealtime ignores null and the old client
            // keeps running.
            if (!string.Equals(realtimeGroupId, reply.Realtime != null ? reply.Realtime.GroupId : null, StringComparison.OrdinalIgnoreCase)) StartRealtime(reply.Realtime);
            overlay.SetProducts(reply.Products ?? new List<ProductInfo>());
            // An empty or missing list hides the overlay even when the user has not hidden it.
            overlay.Visible = !userHidden && reply.Products != null && reply.Products.Count > 0;
            tray.Text = ShortText("上班名單｜" + (reply.GroupName ?? "已綁定"), 63);
            tray.ContextMenuStrip.Items[0].Text = "目前組別：" + (reply.GroupName ?? "已綁定");
          }));
        } catch (Exception error) {
          tray.Text = ShortText("上班名單｜連線中斷", 63);
          // Messages saying the device is unbound or disabled hide the overlay; other failures
          // leave the last list on screen.
          if (error.Message.Contains("尚未綁定") || error.Message.Contains("已被停用")) overlay.BeginInvoke(new MethodInvoker(delegate { overlay.Hide(); }));
        } finally { Interlocked.Exchange(ref fetching, 0); if (token != config.Token) FetchSnapshot(); }
      });
    }
    /// <summary>
    /// Showing it again still needs at least one product.
    /// </summary>
    void ToggleVisible() { userHidden = !userHidden; overlay.Visible = !userHidden && overlay.ProductCount > 0; }
    /// <summary>
    /// The new binding is copied into the existing config object field by field, because fetches
    /// hold that same object and compare its Token.
    /// </summary>
    void Rebind() {
      using (var dialog = new BindingForm(config)) {
        if (dialog.ShowDialog() != DialogResult.OK || dialog.BoundConfig == null) return;
        config.ServerUrl = dialog.BoundConfig.ServerUrl; config.DeviceId = dialog.BoundConfig.DeviceId; config.Token = dialog.BoundConfig.Token;
        config.DeviceName = dialog.BoundConfig.DeviceName; config.GroupId = dialog.BoundConfig.GroupId; config.GroupName = dialog.BoundConfig.GroupName;
        config.Realtime = dialog.BoundConfig.Realtime;
        config.Save(); StartRealtime(config.Realtime); FetchSnapshot();
      }
    }
    /// <summary>
    /// Hiding the tray icon before disposing it removes it from the notification area before
    /// ExitThread ends the message loop.
    /// </summary>
    void Exit() {
      if (realtime != null) realtime.Dispose();
      tray.Visible = false; tray.Dispose(); overlay.Close(); ExitThread();
    }
    protected override void Dispose(bool disposing) {
      if (disposing) { if (realtime != null) realtime.Dispose(); tray.Dispose(); overlay.Dispose(); }
      base.Dispose(disposing);
    }
  }

  /// <summary>
  /// Shows the overlay with eight fixed sample names without reading the config or using the
  /// network; it closes only from its tray menu.
  /// </summary>
  sealed class PreviewContext : ApplicationContext {
    readonly OverlayForm overlay;
    readonly NotifyIcon tray;
    public PreviewContext() {
      overlay = new OverlayForm();
      overlay.SetProducts(new List<ProductInfo> { new ProductInfo{Name="小安"}, new ProductInfo{Name="小晴"}, new ProductInfo{Name="小芸"}, new ProductInfo{Name="小雯"}, new ProductInfo{Name="小綠"}, new ProductInfo{Name="小橘"}, new ProductInfo{Name="小藍"}, new ProductInfo{Name="小紫"} });
      overlay.Show();
      tray = new NotifyIcon { Icon = SystemIcons.Information, Visible = true, Text = "上班名單預覽" };
      var menu = new ContextMenuStrip(); menu.Items.Add("關閉預覽", null, delegate { tray.Visible = false; overlay.Close(); ExitThread(); }); tray.ContextMenuStrip = menu;
    }
  }
}
