using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WorkDisplay.Tests {
  // Jobs 3 to 7 against the running stand-in, through BindingForm and DisplayContext as
  // Program.Main joins them.
  public class DisplayTests : IClassFixture<StandInServer> {
    const string Group1 = "group_id=eq.group-1", Group2 = "group_id=eq.group-2";
    readonly StandInServer server;
    public DisplayTests(StandInServer server) { this.server = server; }

    sealed class Running {
      public DisplayContext Display; public Task Loop; public OverlayForm Overlay; public NotifyIcon Tray;
      public bool Visible { get { return Ui.Get(Overlay, delegate { return Overlay.Visible; }); } }
      public string Names { get { return Ui.Get(Overlay, delegate { return Ui.Field<Label>(Overlay, "names").Text; }); } }
      public void Click(string text) { Ui.Click(Overlay, Tray, text); }
      public void Close() { Click("關閉顯示器"); Assert.True(Loop.Wait(10000)); }
    }

    static void Enter(BindingForm form, string code) {
      Ui.On(form, delegate { Ui.Field<TextBox>(form, "codeBox").Text = code; Ui.Field<Button>(form, "bindButton").PerformClick(); });
    }
    static string Status(BindingForm form) { return Ui.Get(form, delegate { return Ui.Field<Label>(form, "status").Text; }); }
    static BindingForm OpenBinding(Func<BindingForm> find) {
      BindingForm form = null;
      Ui.Until(delegate { form = find(); return form != null && form.IsHandleCreated && form.Visible; }, "the binding dialog");
      return form;
    }
    AppConfig Bind(string code) {
      BindingForm form = null; DialogResult result = DialogResult.None;
      var loop = Ui.Loop(delegate { form = new BindingForm(new AppConfig { ServerUrl = server.Url }); result = form.ShowDialog(); });
      Enter(OpenBinding(delegate { return form; }), code);
      Assert.True(loop.Wait(20000));
      Assert.Equal(DialogResult.OK, result);
      return form.BoundConfig;
    }
    // Starts the display and waits until its overlay shows the group's list and its Realtime
    // channel has joined.
    Running Start(AppConfig config, string filter) {
      int joins = server.Count("joined realtime:public:report_display_signals:" + filter);
      var running = new Running();
      running.Loop = Ui.Loop(delegate { running.Display = new DisplayContext(config); Application.Run(running.Display); });
      Ui.Until(delegate { return running.Display != null; }, "the display to start");
      running.Overlay = Ui.Field<OverlayForm>(running.Display, "overlay"); running.Tray = Ui.Field<NotifyIcon>(running.Display, "tray");
      Ui.Until(delegate { return running.Visible && server.Count("joined realtime:public:report_display_signals:" + filter) > joins; }, "the list and the join");
      return running;
    }

    [Fact]
    public void BindRejectsShortAndRefusedCodesThenSavesAGoodOne() {
      BindingForm form = null; DialogResult result = DialogResult.None;
      var loop = Ui.Loop(delegate { form = new BindingForm(new AppConfig { ServerUrl = server.Url }); result = form.ShowDialog(); });
      OpenBinding(delegate { return form; });
      Enter(form, "123");
      Assert.Equal("請輸入完整的 6 位數綁定碼", Status(form));
      Enter(form, "000000");
      Ui.Until(delegate { return Status(form) == "綁定碼錯誤或已過期" && Ui.Get(form, delegate { return Ui.Field<Button>(form, "bindButton").Enabled; }); }, "the server's refusal");
      Enter(form, "123456");
      Assert.True(loop.Wait(20000));
      Assert.Equal(DialogResult.OK, result);
      AppConfig saved = AppConfig.Load();
      Assert.Equal("device-1", saved.DeviceId);
      Assert.Equal(form.BoundConfig.Token, saved.Token);
      Assert.Equal(server.Url, saved.ServerUrl);
    }

    [Fact]
    public void DisplayShowsTheGroupsListAndFollowsItsChanges() {
      var running = Start(Bind("123456"), Group1);
      try {
        Assert.Equal(string.Join(Environment.NewLine, "小安", "小晴", "小芸"), running.Names);
        Assert.Equal("上班名單｜一館", running.Tray.Text);
        Assert.Equal("目前組別：一館", Ui.Get(running.Overlay, delegate { return running.Tray.ContextMenuStrip.Items[0].Text; }));
        Assert.Equal("一館", AppConfig.Load().GroupName);
        server.Edit("\"小晴\"", "\"小明\"");
        Ui.Until(delegate { return running.Names.Contains("小明"); }, "the live change");
        running.Close();
      } finally { server.Edit("\"小明\"", "\"小晴\""); }
    }

    [Fact]
    public void RealtimeSignalsAfterAReconnectButNotOnTheFirstJoin() {
      RealtimeInfo info = DisplayApi.Post<BindReply>(server.Url, new { action = "bind", code = "123456" }).Realtime;
      string joined = "joined " + info.Topic;
      int joins = server.Count(joined), changes = 0;
      using (var client = new RealtimeClient(info)) {
        client.Changed += delegate { Interlocked.Increment(ref changes); };
        client.Start();
        Ui.Until(delegate { return server.Count(joined) > joins; }, "the first join");
        server.Restart();
        Ui.Until(delegate { return server.Count(joined) > joins + 1; }, "the join after the reconnect");
        Ui.Until(delegate { return changes == 1; }, "the signal after the reconnect");
      }
    }

    [Fact]
    public void TrayMenuTogglesRefreshesAndKeepsTheListWhenTheServerIsDown() {
      var running = Start(Bind("123456"), Group1);
      running.Click("暫時隱藏／顯示");
      Ui.Until(delegate { return !running.Visible; }, "the overlay to hide");
      running.Click("暫時隱藏／顯示");
      Ui.Until(delegate { return running.Visible; }, "the overlay to show");
      Ui.Field<AppConfig>(running.Display, "config").ServerUrl = "http://127.0.0.1:" + Repo.FreePort() + "/";
      running.Click("立即更新");
      Ui.Until(delegate { return running.Tray.Text == "上班名單｜連線中斷"; }, "the broken connection");
      Assert.True(running.Visible);
      Assert.Equal(3, running.Overlay.ProductCount);
      running.Close();
    }

    [Fact]
    public void DisabledOrElsewhereBoundDeviceHidesTheOverlay() {
      var running = Start(Bind("123456"), Group1);
      const string enabled = "\"groupId\": \"group-1\", \"code\": \"123456\", \"disabled\": false", disabled = "\"groupId\": \"group-1\", \"code\": \"123456\", \"disabled\": true";
      try {
        server.Edit(enabled, disabled);
        Ui.Until(delegate { return !running.Visible; }, "the disabled device to hide");
        server.Edit(disabled, enabled);
        Ui.Until(delegate { return running.Visible; }, "the enabled device to show");
        DisplayApi.Post<BindReply>(server.Url, new { action = "bind", code = "123456" });
        running.Click("立即更新");
        Ui.Until(delegate { return !running.Visible; }, "the unbound device to hide");
        running.Close();
      } finally { server.Edit(disabled, enabled); }
    }

    [Fact]
    public void RebindFromTheTrayMenuSwitchesToTheNewGroup() {
      var running = Start(Bind("123456"), Group1);
      int joins = server.Count("joined realtime:public:report_display_signals:" + Group2);
      running.Click("重新綁定電腦");
      Enter(OpenBinding(delegate { return Ui.Get(running.Overlay, delegate { return Application.OpenForms.OfType<BindingForm>().FirstOrDefault(); }); }), "654321");
      Ui.Until(delegate { return running.Names == "小綠" && server.Count("joined realtime:public:report_display_signals:" + Group2) > joins; }, "the new binding's list");
      Assert.Equal("device-2", AppConfig.Load().DeviceId);
      try {
        server.Edit("\"小綠\"", "\"小橘\"");
        Ui.Until(delegate { return running.Names == "小橘"; }, "the new group's live change");
        running.Close();
      } finally { server.Edit("\"小橘\"", "\"小綠\""); }
    }
  }
}
