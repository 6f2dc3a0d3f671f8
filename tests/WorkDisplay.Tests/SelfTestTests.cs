/*
 * Runs the built display with --self-test and checks that it exits with 0 within a minute. Also
 * feeds hand-built Realtime frames to RealtimeClient's two static filters.
 */
using System.Diagnostics;
using Xunit;

namespace WorkDisplay.Tests {
  public class SelfTestTests {
    const string Topic = "realtime:public:report_display_signals:group_id=eq.group-1";

    [Fact]
    public void SelfTestSwitchExitsZero() {
      using (var process = Process.Start(new ProcessStartInfo(Repo.DisplayExe, "--self-test") { UseShellExecute = false })) {
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(0, process.ExitCode);
      }
    }

    [Fact]
    public void OnlyAnOkJoinReplyOfTheOwnTopicAndAChangeOfTheOwnGroupCount() {
      // A join reply counts only for phx_reply with status ok on the given topic; an error status,
      // a phx_close and text that is not JSON all return false without throwing.
      Assert.False(RealtimeClient.IsJoinReplyMessage("{\"topic\":\"" + Topic + "\",\"event\":\"phx_reply\",\"payload\":{\"status\":\"error\"}}", Topic));
      Assert.False(RealtimeClient.IsJoinReplyMessage("{\"topic\":\"" + Topic + "\",\"event\":\"phx_close\",\"payload\":{\"status\":\"ok\"}}", Topic));
      Assert.False(RealtimeClient.IsJoinReplyMessage("not json", Topic));
      // The group id matches regardless of case, and only a postgres_changes event whose new
      // record carries the group counts; an old_record alone or a broadcast does not.
      Assert.True(RealtimeClient.IsSignalChangeMessage("{\"event\":\"postgres_changes\",\"payload\":{\"data\":{\"record\":{\"group_id\":\"GROUP-1\"}}}}", "group-1"));
      Assert.False(RealtimeClient.IsSignalChangeMessage("{\"event\":\"postgres_changes\",\"payload\":{\"data\":{\"old_record\":{\"group_id\":\"group-1\"}}}}", "group-1"));
      Assert.False(RealtimeClient.IsSignalChangeMessage("{\"event\":\"broadcast\",\"payload\":{\"data\":{\"record\":{\"group_id\":\"group-1\"}}}}", "group-1"));
    }
  }
}
