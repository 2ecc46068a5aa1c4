// Replacement for SuperWebSocket / SuperSocket 1.6 as GenetecVideoManager uses them, on WebSocketSharp.
// This file: SuperWebSocket.WebSocketServer and WebSocketSession, served by WebSocketSharp.Server.WebSocketServer.
using System;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using WebSocketSharp;
using WebSocketSharp.Server;
using WsServer = WebSocketSharp.Server.WebSocketServer;

namespace SuperWebSocket
{
    public delegate void SessionHandler(WebSocketSession session);
    public delegate void SessionHandler<TParam>(WebSocketSession session, TParam value);

    /// <summary>A WebSocket server on the Ip and Port of its ServerConfig, answering on the path "/"; idle sessions stay open.</summary>
    public class WebSocketServer : IWorkItem
    {
        private readonly object sync = new object();
        private ServerConfig config;
        private WsServer server;
        private int sessionCount;

        public event SessionHandler NewSessionConnected;
        public event SessionHandler<string> NewMessageReceived;
        public event SessionHandler<CloseReason> SessionClosed;

        public string Name => this.config?.Name;

        public ServerConfig Config => this.config;

        public bool IsRunning { get { lock (this.sync) { return this.server != null; } } }

        public bool Setup(RootConfig rootConfig, ServerConfig config)
        {
            if (config == null || config.Port <= 0 || config.Port > 65535 || config.Mode != SocketMode.Tcp)
            {
                return false;
            }

            this.config = config;
            return true;
        }

        /// <summary>Starts listening; does nothing when already running. False (and a Trace line) when not set up or the start failed.</summary>
        public bool Start()
        {
            lock (this.sync)
            {
                if (this.server != null) return true;
                if (this.config == null) return false;

                try
                {
                    var address = string.IsNullOrEmpty(this.config.Ip) || this.config.Ip.Equals("Any", StringComparison.OrdinalIgnoreCase)
                        ? IPAddress.Any
                        : IPAddress.Parse(this.config.Ip);
                    var security = this.config.Security ?? string.Empty;
                    bool secure = security.Length > 0 && !security.Equals("None", StringComparison.OrdinalIgnoreCase);

                    var server = new WsServer(address, this.config.Port, secure);
                    // SuperWebSocket closes no idle session unless its config asks (ClearIdleSession), and this one has no
                    // such setting: no ping sweep. A closed or broken connection still ends in OnClose.
                    server.KeepClean = false;
                    server.Log.Output = (data, file) => System.Diagnostics.Trace.WriteLine("WebSocketSharp: " + data.Message);
                    if (secure)
                    {
                        var certificate = this.config.Certificate ?? throw new InvalidOperationException("Tls needs a certificate");
                        var path = Path.IsPathRooted(certificate.FilePath)
                            ? certificate.FilePath
                            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, certificate.FilePath);
                        server.SslConfiguration.ServerCertificate = new X509Certificate2(path, certificate.Password);
                        server.SslConfiguration.EnabledSslProtocols = (SslProtocols)Enum.Parse(typeof(SslProtocols), security, true);
                    }

                    // Only handshakes for "/" reach a session here: WebSocketSharp refuses any
                    // other path, while SuperWebSocket accepts a handshake on any path.
                    server.AddWebSocketService<Behavior>("/", b => b.Attach(this, server));
                    server.Start();
                    this.server = server;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("SuperWebSocket: start failed: " + ex);
                    return false;
                }

                return true;
            }
        }

        /// <summary>Closes every session (SessionClosed with ServerShutdown) and stops listening.</summary>
        public void Stop()
        {
            WsServer server;
            lock (this.sync)
            {
                server = this.server;
                this.server = null;
            }

            server?.Stop(CloseStatusCode.Away, "server shutdown");
        }

        private bool IsStopping(WsServer server)
        {
            lock (this.sync) return this.server != server;
        }

        private void Raise(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("SuperWebSocket: event handler failed: " + ex);
            }
        }

        /// <summary>One connection; maps WebSocketSharp's callbacks onto the server's events.</summary>
        private sealed class Behavior : WebSocketBehavior
        {
            private WebSocketServer owner;
            private WsServer server;
            private WebSocketSession session;

            public void Attach(WebSocketServer owner, WsServer server)
            {
                this.owner = owner;
                this.server = server;
                this.IgnoreExtensions = true;
            }

            protected override void OnOpen()
            {
                int max = this.owner.config.MaxConnectionNumber;
                if (Interlocked.Increment(ref this.owner.sessionCount) > max && max > 0)
                {
                    Interlocked.Decrement(ref this.owner.sessionCount);
                    this.Context.WebSocket.Close(CloseStatusCode.PolicyViolation, "too many connections");
                    return;
                }

                this.session = new WebSocketSession(this.Context.WebSocket);
                this.owner.Raise(() => this.owner.NewSessionConnected?.Invoke(this.session));
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // Binary messages are dropped here, since this stub has no NewDataReceived event;
                // SuperWebSocket raises NewDataReceived with the bytes of a binary message.
                if (this.session != null && e.IsText)
                {
                    this.owner.Raise(() => this.owner.NewMessageReceived?.Invoke(this.session, e.Data));
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                var session = Interlocked.Exchange(ref this.session, null);
                if (session == null) return;

                Interlocked.Decrement(ref this.owner.sessionCount);
                CloseReason reason;
                if (this.owner.IsStopping(this.server)) reason = CloseReason.ServerShutdown;
                else if (e.Code == (ushort)CloseStatusCode.Normal || e.Code == (ushort)CloseStatusCode.Away || e.Code == (ushort)CloseStatusCode.NoStatus) reason = CloseReason.ClientClosing;
                else if (e.Code == (ushort)CloseStatusCode.Abnormal) reason = CloseReason.SocketError;
                else if (e.Code == (ushort)CloseStatusCode.ProtocolError) reason = CloseReason.ProtocolError;
                else if (e.Code == (ushort)CloseStatusCode.ServerError) reason = CloseReason.InternalError;
                else reason = CloseReason.Unknown;
                this.owner.Raise(() => this.owner.SessionClosed?.Invoke(session, reason));
            }
        }
    }

    /// <summary>One connected client.</summary>
    public class WebSocketSession
    {
        private static long lastId;
        private readonly WebSocket socket;
        private readonly object sendLock = new object();

        internal WebSocketSession(WebSocket socket)
        {
            this.socket = socket;
            this.SessionID = Interlocked.Increment(ref lastId).ToString("D") + "-" + Guid.NewGuid().ToString("N");
        }

        public string SessionID { get; }

        public bool Connected => this.socket.ReadyState == WebSocketState.Open;

        /// <summary>Sends a text message; callers on several threads may send at once.</summary>
        public void Send(string message)
        {
            lock (this.sendLock)
            {
                this.socket.Send(message);
            }
        }
    }
}
