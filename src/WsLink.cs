/*
 * One WebSocket connection to the relay. Connect opens it or throws; Start begins a receive thread
 * that hands each whole message to OnMessage. Send queues from any thread and one send thread
 * writes the queue in order, so Pending tells how many bytes still wait. OnClosed runs once,
 * whichever side or failure ends the link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace VeldaFen
{
    internal sealed class WsLink
    {
        public Action<byte[], bool> OnMessage;
        public Action OnClosed;
        /// <summary>
        /// The send thread writes to this socket and the receive thread reads from it.
        /// </summary>
        private readonly ClientWebSocket ws = new ClientWebSocket();
        private readonly Queue<KeyValuePair<byte[], bool>> queue = new Queue<KeyValuePair<byte[], bool>>();
        /// <summary>
        /// Counts bytes queued or still being sent; it goes down only after a send completes and is
        /// reset to 0 on Close.
        /// </summary>
        private long pending;
        /// <summary>
        /// 0 while open and 1 after Close; changed only through Interlocked, so Close runs its body
        /// once.
        /// </summary>
        private int closed;

        public bool Closed { get { return closed != 0; } }
        public long Pending { get { return Interlocked.Read(ref pending); } }

        public static WsLink Connect(string url, int timeoutMs)
        {
            var l = new WsLink();
            // If the token cancels after timeoutMs or the connect fails, the socket is disposed
            // and the inner exception is thrown instead of the AggregateException.
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                try { l.ws.ConnectAsync(new Uri(url), cts.Token).Wait(); }
                catch (AggregateException e) { l.ws.Dispose(); throw e.InnerException; }
            }
            // The send thread starts at once. Receiving waits for Start, so OnMessage can be set
            // first.
            new Thread(l.SendLoop) { IsBackground = true, Name = "ws send" }.Start();
            return l;
        }

        public void Start()
        {
            new Thread(ReceiveLoop) { IsBackground = true, Name = "ws receive" }.Start();
        }

        private void ReceiveLoop()
        {
            var buf = new byte[65536];
            var msg = new MemoryStream();
            try
            {
                while (!Closed)
                {
                    WebSocketReceiveResult r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    // Fragments collect in msg until EndOfMessage. A 150 KB message therefore
                    // takes at least three 64 KB reads, and its text flag comes from the last
                    // fragment.
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    byte[] data = msg.ToArray();
                    msg.SetLength(0);
                    Action<byte[], bool> h = OnMessage;
                    if (h != null) h(data, r.MessageType == WebSocketMessageType.Text);
                }
            }
            catch (Exception e) { if (!Closed) Log.Write("ws 받기 " + e.GetBaseException().Message); }
            Close();
        }

        private void SendLoop()
        {
            try
            {
                for (;;)
                {
                    KeyValuePair<byte[], bool> m;
                    lock (queue)
                    {
                        while (queue.Count == 0 && !Closed) Monitor.Wait(queue);
                        if (Closed) return;
                        m = queue.Dequeue();
                    }
                    ws.SendAsync(new ArraySegment<byte>(m.Key), m.Value ? WebSocketMessageType.Text : WebSocketMessageType.Binary,
                        true, CancellationToken.None).Wait();
                    // The decrement happens after the send completes, so the message in flight
                    // still counts toward Pending.
                    Interlocked.Add(ref pending, -m.Key.Length);
                }
            }
            catch (Exception e) { if (!Closed) Log.Write("ws 보내기 " + e.GetBaseException().Message); }
            Close();
        }

        public void Send(byte[] data, bool text)
        {
            lock (queue)
            {
                // After Close, sends are silently dropped and the byte count stays at 0.
                if (Closed) return;
                queue.Enqueue(new KeyValuePair<byte[], bool>(data, text));
                Interlocked.Add(ref pending, data.Length);
                Monitor.Pulse(queue);
            }
        }

        public void SendText(string s) { Send(Encoding.UTF8.GetBytes(s), true); }

        public void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            lock (queue) { queue.Clear(); Interlocked.Exchange(ref pending, 0); Monitor.PulseAll(queue); }
            // The closing handshake waits at most one second on a pool thread, so the caller is
            // not held; the socket is disposed afterwards.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000); } catch { }
                ws.Dispose();
            });
            // OnClosed runs on whichever thread first calls Close: the receive thread, the send
            // thread or an outside caller.
            Action c = OnClosed;
            if (c != null) c();
        }
    }
}
