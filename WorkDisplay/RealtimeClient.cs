/*
 * Keeps a WebSocket subscription to a Supabase Realtime channel open and raises Changed when a row
 * change for the configured group arrives, or when the channel is joined again after a reconnect.
 * Start launches a background loop. The loop connects, sends a phx_join carrying a
 * postgres_changes filter, and runs a heartbeat task beside its receive loop. After a close or any
 * error it waits five seconds and reconnects. Incoming frames are reassembled into text and
 * classified by two static parsers, which RunSelfTests checks against sample messages. Dispose
 * cancels the token that both loops observe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WorkDisplay
{
    // Phoenix-compatible Supabase Realtime listener for one display-signal row.
    internal sealed class RealtimeClient : IDisposable
    {
        private readonly RealtimeInfo info;
        /// <summary>
        /// Created by Start; Dispose cancels it and clears it.
        /// </summary>
        private CancellationTokenSource cancel;
        /// <summary>
        /// Raised from the background loop, so handlers run on a thread-pool thread rather than the
        /// caller's thread.
        /// </summary>
        public event Action Changed;

        public RealtimeClient(RealtimeInfo info)
        {
            this.info = info;
        }

        public void Start()
        {
            cancel = new CancellationTokenSource();
            // The returned task is not observed, so Run handles its own exceptions through its
            // catch blocks.
            Task.Run(() => Run(cancel.Token));
        }

        private async Task Run(CancellationToken token)
        {
            // Declared outside the reconnect loop, so it survives reconnects. The first join reply
            // only sets it. Every later join reply raises Changed, letting the consumer refresh
            // anything missed while disconnected.
            bool joined = false;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (ClientWebSocket socket = new ClientWebSocket())
                    {
                        // The API key is escaped into the query string. vsn=1.0.0 selects the
                        // Phoenix JSON object message format that the dictionaries below follow.
                        Uri url = new Uri(info.Url + "?apikey=" + Uri.EscapeDataString(info.ApiKey) + "&vsn=1.0.0");
                        await socket.ConnectAsync(url, token);
                        Dictionary<string, object> join = new Dictionary<string, object>();
                        join["topic"] = info.Topic;
                        join["event"] = "phx_join";
                        // Subscribes to every event type on public.report_display_signals, limited
                        // to rows whose group_id equals info.GroupId. The API key is also sent as
                        // access_token.
                        join["payload"] = new Dictionary<string, object>
                        {
                            { "config", new Dictionary<string, object>
                                {
                                    { "broadcast", new Dictionary<string, object> { { "self", false } } },
                                    { "presence", new Dictionary<string, object> { { "key", "" } } },
                                    { "postgres_changes", new object[] {
                                        new Dictionary<string, object>
                                        {
                                            { "event", "*" },
                                            { "schema", "public" },
                                            { "table", "report_display_signals" },
                                            { "filter", "group_id=eq." + info.GroupId }
                                        }
                                    } }
                                }
                            },
                            { "access_token", info.ApiKey }
                        };
                        // Both refs are the constant "1" on every connection. Nothing below
                        // matches replies by ref: IsJoinReplyMessage checks only event, topic and
                        // status.
                        join["ref"] = "1";
                        join["join_ref"] = "1";
                        await Send(socket, Json.Write(join), token);
                        // Reused for every read. Messages larger than 32768 bytes arrive over
                        // several reads, which ReceiveText joins.
                        byte[] buffer = new byte[32768];
                        // Linked to the outer token, so heartbeats stop when Dispose cancels it or
                        // when this connection's receive loop ends.
                        using (CancellationTokenSource heartbeatCancel = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            Task heartbeats = SendHeartbeats(socket, heartbeatCancel.Token);
                            try
                            {
                                // The loop ends on a Close frame, on cancellation, or when
                                // ReceiveAsync throws. The outer catch absorbs that exception.
                                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                                {
                                    string text = await ReceiveText(socket, buffer, token);
                                    if (text == null)
                                    {
                                        break;
                                    }
                                    // A heartbeat reply has topic "phoenix", so the topic check
                                    // keeps it from being counted as a join.
                                    if (IsJoinReplyMessage(text, info.Topic))
                                    {
                                        if (joined)
                                        {
                                            // The handler is copied to a local first, so a handler
                                            // removed between the null check and the call cannot
                                            // cause a null invocation.
                                            Action ready = Changed;
                                            if (ready != null) ready();
                                        }
                                        joined = true;
                                    }
                                    else if (IsSignalChangeMessage(text, info.GroupId))
                                    {
                                        Action changed = Changed;
                                        if (changed != null) changed();
                                    }
                                }
                            }
                            finally
                            {
                                // Runs even when receiving throws, so the heartbeat task never
                                // outlives its socket's receive loop.
                                heartbeatCancel.Cancel();
                            }
                            // Reached only after a normal loop exit. It waits for the heartbeat
                            // task before the using block disposes the socket, and discards the
                            // cancellation exception from its Delay.
                            try { await heartbeats; } catch { }
                        }
                    }
                }
                catch
                {
                }
                // A five-second pause before reconnecting, after either a clean close or an error.
                // If the token is cancelled, Delay throws, the catch absorbs it, and the while
                // condition ends Run.
                try
                {
                    await Task.Delay(5000, token);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sends a Phoenix heartbeat on topic "phoenix" every 25 seconds. It returns quietly once
        /// the socket is no longer Open. Cancellation surfaces as an exception from Delay, which
        /// Run discards.
        /// </summary>
        private static async Task SendHeartbeats(ClientWebSocket socket, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(25000, token);
                if (socket.State != WebSocketState.Open)
                {
                    return;
                }
                await Send(socket, "{\"topic\":\"phoenix\",\"event\":\"heartbeat\",\"payload\":{},\"ref\":\"hb\"}", token);
            }
        }

        /// <summary>
        /// Appends text frames to the stream until EndOfMessage, then decodes the whole message as
        /// UTF-8. For example, a 70000-byte message takes at least three reads of up to 32768
        /// bytes. A Close frame returns null, which ends Run's receive loop. Binary frames are
        /// skipped and their bytes are not appended.
        /// </summary>
        private static async Task<string> ReceiveText(ClientWebSocket socket, byte[] buffer, CancellationToken token)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }
                    if (result.MessageType != WebSocketMessageType.Text)
                    {
                        continue;
                    }
                    ms.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        return Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Walks event → payload → data → record → group_id. The event name must match exactly,
        /// while group_id is compared case-insensitively. A missing level or a value that is not an
        /// object gives false. Any exception, including one from Json.Read on malformed text, also
        /// gives false.
        /// </summary>
        internal static bool IsSignalChangeMessage(string text, string groupId)
        {
            try
            {
                Dictionary<string, object> message = Json.Read<Dictionary<string, object>>(text);
                object eventName;
                if (!message.TryGetValue("event", out eventName) || !string.Equals(Convert.ToString(eventName), "postgres_changes", StringComparison.Ordinal))
                {
                    return false;
                }
                object payloadValue;
                Dictionary<string, object> payload = message.TryGetValue("payload", out payloadValue) ? payloadValue as Dictionary<string, object> : null;
                object dataValue;
                Dictionary<string, object> data = payload != null && payload.TryGetValue("data", out dataValue) ? dataValue as Dictionary<string, object> : null;
                object recordValue;
                Dictionary<string, object> record = data != null && data.TryGetValue("record", out recordValue) ? recordValue as Dictionary<string, object> : null;
                object recordGroupId;
                return record != null && record.TryGetValue("group_id", out recordGroupId)
                    && string.Equals(Convert.ToString(recordGroupId), groupId, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires an exact event name of "phx_reply" and an exact topic match, plus
        /// payload.status equal to "ok" in any case. A reply with status "error" returns false, so
        /// it neither sets joined nor raises Changed.
        /// </summary>
        internal static bool IsJoinReplyMessage(string text, string topic)
        {
            try
            {
                Dictionary<string, object> message = Json.Read<Dictionary<string, object>>(text);
                object eventName;
                object messageTopic;
                if (!message.TryGetValue("event", out eventName) || !string.Equals(Convert.ToString(eventName), "phx_reply", StringComparison.Ordinal)
                    || !message.TryGetValue("topic", out messageTopic) || !string.Equals(Convert.ToString(messageTopic), topic, StringComparison.Ordinal))
                {
                    return false;
                }
                object payloadValue;
                Dictionary<string, object> payload = message.TryGetValue("payload", out payloadValue) ? payloadValue as Dictionary<string, object> : null;
                object status;
                return payload != null && payload.TryGetValue("status", out status) && string.Equals(Convert.ToString(status), "ok", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only if all six checks hold. A reply without status and a heartbeat reply
        /// are not changes. A group-1 record matches while a group-2 record does not. The join
        /// reply matches its exact topic but not a longer one.
        /// </summary>
        internal static bool RunSelfTests()
        {
            string replyWithoutStatus = "{\"event\":\"phx_reply\",\"payload\":{\"response\":{\"postgres_changes\":[{\"id\":1}]}}}";
            string heartbeat = "{\"event\":\"phx_reply\",\"payload\":{\"status\":\"ok\"},\"ref\":\"hb\"}";
            string change = "{\"event\":\"postgres_changes\",\"payload\":{\"data\":{\"record\":{\"group_id\":\"group-1\",\"version\":2}}}}";
            string otherGroup = "{\"event\":\"postgres_changes\",\"payload\":{\"data\":{\"record\":{\"group_id\":\"group-2\",\"version\":2}}}}";
            string joinReply = "{\"topic\":\"realtime:public:report_display_signals:group_id=eq.group-1\",\"event\":\"phx_reply\",\"payload\":{\"status\":\"ok\"}}";
            return !IsSignalChangeMessage(replyWithoutStatus, "group-1")
                && !IsSignalChangeMessage(heartbeat, "group-1")
                && IsSignalChangeMessage(change, "group-1")
                && !IsSignalChangeMessage(otherGroup, "group-1")
                && IsJoinReplyMessage(joinReply, "realtime:public:report_display_signals:group_id=eq.group-1")
                && !IsJoinReplyMessage(joinReply, "realtime:public:report_display_signals:group_id=eq.group-1-other");
        }

        /// <summary>
        /// Sends the whole string as one final text frame, so the receiver gets it as a single
        /// message.
        /// </summary>
        private static Task Send(ClientWebSocket socket, string text, CancellationToken token)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
        }

        /// <summary>
        /// Cancelling the token interrupts pending connects, receives and delays, so Run's loop
        /// exits. Clearing the field makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (cancel != null)
            {
                cancel.Cancel();
                cancel.Dispose();
                cancel = null;
            }
        }
    }
}
