// Replacement for SuperWebSocket / SuperSocket 1.6 as GenetecVideoManager uses them, on WebSocketSharp.
// This file: the SuperSocket.SocketBase / .Config / .SocketEngine types the service configures and starts.
using System;

namespace SuperSocket.SocketBase
{
    /// <summary>A server that a bootstrap starts.</summary>
    public interface IWorkItem
    {
        string Name { get; }
        bool Start();
        void Stop();
    }

    /// <summary>Starts a set of work items.</summary>
    public interface IBootstrap
    {
        bool Start();
    }

    public enum SocketMode { Tcp, Udp }

    /// <summary>Why a session ended.</summary>
    public enum CloseReason
    {
        Unknown,
        ServerShutdown,
        ClientClosing,
        ServerClosing,
        ApplicationError,
        SocketError,
        ProtocolError,
        InternalError,
    }
}

namespace SuperSocket.SocketBase.Config
{
    public class RootConfig
    {
        public bool DisablePerformanceDataCollector { get; set; }
    }

    public class CertificateConfig
    {
        /// <summary>Path of a .pfx file, relative to the AppDomain base directory unless absolute.</summary>
        public string FilePath { get; set; }
        public string Password { get; set; }
    }

    public class ServerConfig
    {
        public string Name { get; set; }
        /// <summary>"Any" (or empty) for all interfaces, else an IP address.</summary>
        public string Ip { get; set; }
        public int Port { get; set; }
        public SocketMode Mode { get; set; } = SocketMode.Tcp;
        /// <summary>Connections past this number are closed at once; 0 or less means no limit.</summary>
        public int MaxConnectionNumber { get; set; } = 100;
        /// <summary>"None" (or empty) for plain connections, else the SslProtocols name(s) allowed ("Tls12", "Tls11, Tls12") for TLS with <see cref="Certificate"/>.</summary>
        public string Security { get; set; }
        public CertificateConfig Certificate { get; set; }
    }
}

namespace SuperSocket.SocketEngine
{
    using SuperSocket.SocketBase;
    using SuperSocket.SocketBase.Config;

    /// <summary>Starts each of its work items; a work item that already runs is left as it is.</summary>
    public class DefaultBootstrap : IBootstrap
    {
        private readonly IWorkItem[] items;

        public DefaultBootstrap(RootConfig rootConfig, IWorkItem[] items)
        {
            this.RootConfig = rootConfig;
            this.items = items ?? new IWorkItem[0];
        }

        public RootConfig RootConfig { get; }

        /// <summary>True when every work item runs afterwards.</summary>
        public bool Start()
        {
            bool all = true;
            foreach (var item in this.items)
            {
                all &= item != null && item.Start();
            }

            return all;
        }

        public void Stop()
        {
            foreach (var item in this.items)
            {
                item?.Stop();
            }
        }
    }
}
