/*
 * Runs PreviewContext in its own message loop on the shared UI thread. Checks that its overlay
 * shows eight fixed names and is visible, and that the tray item 關閉預覽 ends the loop within ten
 * seconds.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace WorkDisplay.Tests {
  public class PreviewTests {
    [Fact]
    public void PreviewListsEightNamesAndItsMenuItemEndsTheProgram() {
      PreviewContext preview = null;
      var loop = Ui.Loop(delegate { preview = new PreviewContext(); Application.Run(preview); });
      Ui.Until(delegate { return preview != null; }, "the preview to start");
      var overlay = Ui.Field<OverlayForm>(preview, "overlay");
      Assert.Equal(8, overlay.ProductCount);
      Assert.Equal(string.Join(Environment.NewLine, "小安", "小晴", "小芸", "小雯", "小綠", "小橘", "小藍", "小紫"), Ui.Get(overlay, delegate { return Ui.Field<Label>(overlay, "names").Text; }));
      Assert.True(Ui.Get(overlay, delegate { return overlay.Visible; }));
      Ui.Click(overlay, Ui.Field<NotifyIcon>(preview, "tray"), "關閉預覽");
      Assert.True(loop.Wait(10000));
    }
  }
}
