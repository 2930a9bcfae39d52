// Stand-in for the SuperSocket 1.6 types that the WCM service calls (SuperSocket.SocketBase,
// SuperSocket.SocketBase.Config, SuperSocket.SocketEngine). The NuGet registry here does not serve
// SuperSocket; the WebSocket work is handed on to websocket-sharp (SuperWebSocket.cs).
using System.Collections.Generic;
using SuperWebSocket;

namespace SuperSocket.SocketBase
{
    /// <summary>
    /// Handles a session event.
    /// </summary>
    public delegate void SessionHandler<TSession>(TSession session);

    /// <summary>
    /// Handles a session event that carries a value.
    /// </summary>
    public delegate void SessionHandler<TSession, TParam>(TSession session, TParam value);

    /// <summary>
    /// Why a session was closed.
    /// </summary>
    public enum CloseReason
    {
        ClientClosing,
        ServerShutdown,
        SocketError
    }

    /// <summary>
    /// Transport of a server.
    /// </summary>
    public enum SocketMode
    {
        Tcp
    }

    /// <summary>
    /// Starts and stops a set of servers.
    /// </summary>
    public interface IBootstrap
    {
        void Start();
        void Stop();
    }
}

namespace SuperSocket.SocketBase.Config
{
    /// <summary>
    /// Settings shared by all servers.
    /// </summary>
    public class RootConfig
    {
        public bool DisablePerformanceDataCollector { get; set; }
    }

    /// <summary>
    /// Settings of one server.
    /// </summary>
    public class ServerConfig
    {
        public string Name { get; set; }
        /// <summary>
        /// "Any" for every IPv4 address, else an address.
        /// </summary>
        public string Ip { get; set; }
        public int Port { get; set; }
        public SocketMode Mode { get; set; }
        public int MaxConnectionNumber { get; set; }
        /// <summary>
        /// "Tls" serves wss with Certificate; empty serves plain ws.
        /// </summary>
        public string Security { get; set; }
        public CertificateConfig Certificate { get; set; }
    }

    /// <summary>
    /// A certificate file (.pfx) and its password.
    /// </summary>
    public class CertificateConfig
    {
        public string FilePath { get; set; }
        public string Password { get; set; }
    }
}

namespace SuperSocket.SocketEngine
{
    using SuperSocket.SocketBase;
    using SuperSocket.SocketBase.Config;

    /// <summary>
    /// Starts every server with its own setup, and stops them.
    /// </summary>
    public class DefaultBootstrap : IBootstrap
    {
        private readonly List<WebSocketServer> _servers;

        public DefaultBootstrap(RootConfig rootConfig, IEnumerable<WebSocketServer> servers)
        {
            _servers = new List<WebSocketServer>(servers);
        }

        public void Start()
        {
            foreach (WebSocketServer server in _servers)
                server.Start();
        }

        public void Stop()
        {
            foreach (WebSocketServer server in _servers)
                server.Stop();
        }
    }
}
