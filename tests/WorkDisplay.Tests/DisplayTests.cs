/*
 * Drives the display end to end against a local report server. Each test binds through the real
 * BindingForm and runs a DisplayContext on the shared UI thread. It then watches the overlay and
 * tray by reflection while the server's data file is edited or the server restarts. All tests
 * share one server fixture, so each waits on counts taken before its own action and undoes its
 * data edits in finally blocks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WorkDisplay.Tests {
  // Bind, the list, live updates, the tray menu and refusals against the running stand-in,
  // through BindingForm and DisplayContext as Program.Main joins them.
  public class DisplayTests : IClassFixture<StandInServer> {
    /// <summary>
    /// The group id is appended to this prefix, as with "group-2" in the rebind test.
    /// </summary>
    const string Topic = "realtime:public:report_display_signals:group_id=eq.";
    readonly StandInServer server;
    public DisplayTests(StandInServer server) { this.server = server; }

    // A running display; disposing it clicks 關閉顯示器, which must end its message loop.
    sealed class Running : IDisposable {
      public DisplayContext Display; public Task Loop; public OverlayForm Overlay; public NotifyIcon Tray;
      public bool Visible { get { return Ui.Get(Overlay, delegate { return Overlay.Visible; }); } }
      public string Names { get { return Ui.Get(Overlay, delegate { return Ui.Field<Label>(Overlay, "names").Text; }); } }
      public void Click(string text) { Ui.Click(Overlay, Tray, text); }
      /// <summary>
      /// Wait returns false if the message loop has not returned within 10 seconds, which fails the
      /// test.
      /// </summary>
      public void Dispose() { Click("關閉顯示器"); Assert.True(Loop.Wait(10000)); }
    }

    static void Enter(BindingForm form, string code) {
      Ui.On(form, delegate { Ui.Field<TextBox>(form, "codeBox").Text = code; Ui.Field<Button>(form, "bindButton").PerformClick(); });
    }
    static BindingForm OpenBinding(Func<BindingForm> find) {
      BindingForm form = null;
      // The dialog counts as open only once its handle exists and it is visible; before that,
      // Invoke on it would fail.
      Ui.Until(delegate { form = find(); return form != null && form.IsHandleCreated && form.Visible; }, "the binding dialog");
      return form;
    }
    // The binding dialog as Program.Main shows it for an unbound config; before gets the open
    // dialog first.
    AppConfig Bind(string code, Action<BindingForm> before = null) {
      BindingForm form = null; DialogResult result = DialogResult.None;
      // The form is created inside the queued loop so it belongs to the UI thread; ShowDialog
      // blocks that thread until the dialog closes, and only then does the loop task end.
      var loop = Ui.Loop(delegate { form = new BindingForm(new AppConfig { ServerUrl = server.Url }); result = form.ShowDialog(); });
      OpenBinding(delegate { return form; });
      if (before != null) before(form);
      Enter(form, code);
      Assert.True(loop.Wait(20000));
      Assert.Equal(DialogResult.OK, result);
      return form.BoundConfig;
    }
    // Starts the display and waits until its overlay shows the group's list and its Realtime
    // channel has joined.
    Running Start(AppConfig config) {
      // Joins are counted first because earlier tests on the same server already logged joins for
      // this topic; only a count above this one proves a new join.
      int joins = server.Count("joined " + config.Realtime.Topic);
      var running = new Running();
      // DisplayContext is built inside the loop so its forms are created on the UI thread that
      // Ui.Get and Ui.Click invoke on.
      running.Loop = Ui.Loop(delegate { running.Display = new DisplayContext(config); Application.Run(running.Display); });
      Ui.Until(delegate { return running.Display != null; }, "the display to start");
      running.Overlay = Ui.Field<OverlayForm>(running.Display, "overlay"); running.Tray = Ui.Field<NotifyIcon>(running.Display, "tray");
      Ui.Until(delegate { return running.Visible && server.Count("joined " + config.Realtime.Topic) > joins; }, "the list and the join");
      return running;
    }

    [Fact]
    public void BindRejectsShortAndRefusedCodesThenSavesAGoodOne() {
      AppConfig bound = Bind("123456", delegate(BindingForm form) {
        Func<string> status = delegate { return Ui.Get(form, delegate { return Ui.Field<Label>(form, "status").Text; }); };
        Enter(form, "123");
        Assert.Equal("請輸入完整的 6 位數綁定碼", status());
        Enter(form, "000000");
        // Waiting for the button to be enabled again, and not only for the message, ensures the
        // refused request has finished before the good code is entered.
        Ui.Until(delegate { return status() == "綁定碼錯誤或已過期" && Ui.Get(form, delegate { return Ui.Field<Button>(form, "bindButton").Enabled; }); }, "the server's refusal");
      });
      AppConfig saved = AppConfig.Load();
      Assert.Equal("device-1", saved.DeviceId);
      Assert.Equal(bound.Token, saved.Token);
      Assert.Equal(server.Url, saved.ServerUrl);
    }

    [Fact]
    public void DisplayShowsTheGroupsListAndFollowsItsChanges() {
      using (var running = Start(Bind("123456"))) {
        Assert.Equal(string.Join(Environment.NewLine, "小安", "小晴", "小芸"), running.Names);
        Assert.Equal("上班名單｜一館", running.Tray.Text);
        Assert.Equal("目前組別：一館", Ui.Get(running.Overlay, delegate { return running.Tray.ContextMenuStrip.Items[0].Text; }));
        Assert.Equal("一館", AppConfig.Load().GroupName);
        try {
          server.Edit("\"小晴\"", "\"小明\"");
          Ui.Until(delegate { return running.Names.Contains("小明"); }, "the live change");
        } finally { server.Edit("\"小明\"", "\"小晴\""); }
      }
    }

    [Fact]
    public void RealtimeSignalsAfterAReconnectButNotOnTheFirstJoin() {
      // Binding straight through DisplayApi yields the Realtime settings without any window.
      RealtimeInfo info = DisplayApi.Post<BindReply>(server.Url, new { action = "bind", code = "123456" }).Realtime;
      int joins = server.Count("joined " + info.Topic), changes = 0;
      using (var client = new RealtimeClient(info)) {
        client.Changed += delegate { Interlocked.Increment(ref changes); };
        client.Start();
        Ui.Until(delegate { return server.Count("joined " + info.Topic) > joins; }, "the first join");
        server.Restart();
        Ui.Until(delegate { return server.Count("joined " + info.Topic) > joins + 1; }, "the join after the reconnect");
        // A join signal on the first connect would already have raised changes to 1, so after the
        // reconnect it would reach 2 and this wait would time out.
        Ui.Until(delegate { return changes == 1; }, "the signal after the reconnect");
      }
    }

    [Fact]
    public void TrayMenuTogglesRefreshesAndKeepsTheListWhenTheServerIsDown() {
      using (var running = Start(Bind("123456"))) {
        running.Click("暫時隱藏／顯示");
        Ui.Until(delegate { return !running.Visible; }, "the overlay to hide");
        running.Click("暫時隱藏／顯示");
        Ui.Until(delegate { return running.Visible; }, "the overlay to show");
        // A port that was just free most likely has nothing listening, so the manual refresh fails
        // and the tray reports the broken connection.
        Ui.Field<AppConfig>(running.Display, "config").ServerUrl = "http://127.0.0.1:" + Repo.FreePort() + "/";
        running.Click("立即更新");
        Ui.Until(delegate { return running.Tray.Text == "上班名單｜連線中斷"; }, "the broken connection");
        Assert.True(running.Visible);
        // The three names loaded before the failure are still counted.
        Assert.Equal(3, running.Overlay.ProductCount);
      }
    }

    [Fact]
    public void DisabledOrElsewhereBoundDeviceHidesTheOverlay() {
      // Edit is a plain text replace, so these strings must match data.json exactly; if they do
      // not, nothing changes and the wait times out.
      const string enabled = "\"code\": \"123456\", \"disabled\": false", disabled = "\"code\": \"123456\", \"disabled\": true";
      using (var running = Start(Bind("123456"))) {
        try {
          server.Edit(enabled, disabled);
          Ui.Until(delegate { return !running.Visible; }, "the disabled device to hide");
        } finally { server.Edit(disabled, enabled); }
        Ui.Until(delegate { return running.Visible; }, "the enabled device to show");
        // A second bind with the same code, made outside the running display, leaves its device no
        // longer bound, so the refresh below hides the overlay.
        DisplayApi.Post<BindReply>(server.Url, new { action = "bind", code = "123456" });
        running.Click("立即更新");
        Ui.Until(delegate { return !running.Visible; }, "the unbound device to hide");
      }
    }

    [Fact]
    public void RebindFromTheTrayMenuSwitchesToTheNewGroup() {
      using (var running = Start(Bind("123456"))) {
        int joins = server.Count("joined " + Topic + "group-2");
        running.Click("重新綁定電腦");
        // Click uses BeginInvoke so the modal dialog the menu item opens can run; the dialog is
        // then looked up in Application.OpenForms on the UI thread.
        Enter(OpenBinding(delegate { return Ui.Get(running.Overlay, delegate { return Application.OpenForms.OfType<BindingForm>().FirstOrDefault(); }); }), "654321");
        Ui.Until(delegate { return running.Names == "小綠" && server.Count("joined " + Topic + "group-2") > joins; }, "the new binding's list and join");
        Assert.Equal("device-2", AppConfig.Load().DeviceId);
      }
    }
  }
}
