using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace TorvaNex
{
    // Sends one change to a controller object; report gets the outcome ("ok" or why not).
    internal delegate void IcSend(string objnam, string paramsJson, Action<string> report);

    // Sends one change to a light circuit; the outcome comes back through the feed.
    internal delegate void IcLightSend(string objnam, string paramsJson);

    // The connection to the IntelliCenter's JSON API, a WebSocket (wss when secure). It
    // connects on a background thread and connects again after a pause whenever the
    // connection fails or drops, until Stop.
    internal sealed class IcStream
    {
        private const int RetrySeconds = 5;

        private readonly Uri _uri;
        private readonly Action<string> _onMessage;
        private readonly Action<string> _onStatus;
        private readonly Action _onConnected;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly object _sendLock = new object();
        private ClientWebSocket _ws;

        public IcStream(string host, int port, bool secure, Action<string> onMessage, Action<string> onStatus, Action onConnected)
        {
            _uri = new Uri((secure ? "wss://" : "ws://") + host + ":" + port + "/");
            _onMessage = onMessage;
            _onStatus = onStatus;
            _onConnected = onConnected;
        }

        public void Start()
        {
            Thread t = new Thread(Run);
            t.IsBackground = true;
            t.Name = "IcStream " + _uri;
            t.Start();
        }

        // Sends one text message; dropped while not connected.
        public void Send(string json)
        {
            ClientWebSocket ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open) return;
            byte[] data = Encoding.UTF8.GetBytes(json);
            // A WebSocket takes one send at a time.
            lock (_sendLock)
            {
                try { ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, _stop.Token).GetAwaiter().GetResult(); }
                catch (Exception) { }
            }
        }

        public void Stop()
        {
            _stop.Cancel();
            ClientWebSocket ws = _ws;
            if (ws != null) { try { ws.Abort(); } catch (Exception) { } }
        }

        private void Run()
        {
            while (!_stop.IsCancellationRequested)
            {
                ClientWebSocket ws = new ClientWebSocket();
                string why;
                try
                {
                    ws.ConnectAsync(_uri, _stop.Token).GetAwaiter().GetResult();
                    _ws = ws;
                    _onStatus("Connected");
                    _onConnected();
                    why = Receive(ws);
                }
                catch (Exception ex) { why = ex.GetBaseException().Message; }
                finally { _ws = null; ws.Dispose(); }
                if (_stop.IsCancellationRequested) return;
                _onStatus(why);
                _stop.Token.WaitHandle.WaitOne(RetrySeconds * 1000);
            }
        }

        // Hands on each text message as it arrives whole; returns why the connection ended.
        private string Receive(ClientWebSocket ws)
        {
            byte[] buffer = new byte[16384];
            MemoryStream message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r = ws.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token).GetAwaiter().GetResult();
                if (r.MessageType == WebSocketMessageType.Close) return "Closed by the controller";
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Text && !_stop.IsCancellationRequested)
                    _onMessage(Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
            }
        }
    }
}
