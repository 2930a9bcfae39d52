// Stand-in for SuperWebSocket's WebSocketServer and WebSocketSession, as the WCM service calls
// them. The WebSocket protocol (ws and wss) is handed on to websocket-sharp.
using System;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SuperWebSocket
{
    /// <summary>
    /// A WebSocket server on the address and port of its ServerConfig, serving the path "/".
    /// </summary>
    public class WebSocketServer
    {
        private ServerConfig _config;
        private WebSocketSharp.Server.WebSocketServer _server;
        private volatile bool _stopping;

        public event SessionHandler<WebSocketSession> NewSessionConnected;
        public event SessionHandler<WebSocketSession, string> NewMessageReceived;
        public event SessionHandler<WebSocketSession, CloseReason> SessionClosed;

        /// <summary>
        /// Only keeps config and always returns true, ignoring rootConfig. SuperSocket's Setup
        /// checks the configuration and returns false when it cannot be used, so here a bad Ip or
        /// certificate shows only when Start throws.
        /// </summary>
        public bool Setup(RootConfig rootConfig, ServerConfig config)
        {
            _config = config;
            return true;
        }

        internal void Start()
        {
            IPAddress address = _config.Ip == "Any" ? IPAddress.Any : IPAddress.Parse(_config.Ip);
            bool secure = _config.Security == "Tls";
            _server = new WebSocketSharp.Server.WebSocketServer(address, _config.Port, secure);
            if (secure)
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _config.Certificate.FilePath);
                _server.SslConfiguration.ServerCertificate = new X509Certificate2(path, _config.Certificate.Password);
                // websocket-sharp offers only TLS 1.0 unless told otherwise.
                _server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            }
            // SuperWebSocket negotiates no extension (permessage-deflate): its clients get plain frames.
            _server.AddWebSocketService<WebSocketSession>("/", session =>
            {
                session.Server = this;
                session.IgnoreExtensions = true;
            });
            _stopping = false;
            _server.Start();
        }

        internal void Stop()
        {
            _stopping = true;
            _server.Stop();
        }

        internal bool Accepts(int sessionCount)
        {
            return _config.MaxConnectionNumber <= 0 || sessionCount <= _config.MaxConnectionNumber;
        }

        internal void OnConnected(WebSocketSession session)
        {
            NewSessionConnected?.Invoke(session);
        }

        internal void OnMessage(WebSocketSession session, string message)
        {
            NewMessageReceived?.Invoke(session, message);
        }

        internal void OnClosed(WebSocketSession session, ushort code)
        {
            CloseReason reason = _stopping ? CloseReason.ServerShutdown
                : code == (ushort)CloseStatusCode.Abnormal ? CloseReason.SocketError
                : CloseReason.ClientClosing;
            SessionClosed?.Invoke(session, reason);
        }
    }

    /// <summary>
    /// One client connection.
    /// </summary>
    public class WebSocketSession : WebSocketBehavior
    {
        internal WebSocketServer Server;
        private bool _accepted;

        /// <summary>
        /// The client's address and port.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Sends a text frame to the client.
        /// </summary>
        public new void Send(string message)
        {
            base.Send(message);
        }

        protected override void OnOpen()
        {
            RemoteEndPoint = Context.UserEndPoint;
            if (!Server.Accepts(Sessions.Count))
            {
                Context.WebSocket.Close(CloseStatusCode.PolicyViolation);
                return;
            }
            _accepted = true;
            Server.OnConnected(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Binary frames are dropped here, while SuperWebSocket hands them on through its
            // NewDataReceived event, which this stub lacks.
            if (e.IsText)
                Server.OnMessage(this, e.Data);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            if (_accepted)
                Server.OnClosed(this, e.Code);
        }
    }
}
