// Replacement for Fleck, which no registry here serves: the members that SCardReadWebSocketServer
// calls, handing on to WebSocketSharp-netstandard. The location's path is the one path served.
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;
    }

    public interface IWebSocketConnectionInfo
    {
        string Origin { get; }
    }

    public interface IWebSocketConnection
    {
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        void Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        private readonly Uri location;
        private WebSocketSharp.Server.WebSocketServer server;

        /// <summary>
        /// Used for wss:// locations.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            bool secure = location.Scheme == "wss";
            server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(location.Host), location.Port, secure);
            if (secure)
            {
                server.SslConfiguration.ServerCertificate = Certificate;
                // Let the system pick the protocol, as Fleck does; WebSocketSharp's default is TLS 1.0 only.
                server.SslConfiguration.EnabledSslProtocols = SslProtocols.None;
            }
            // Info, Warn and Error all map to WebSocketSharp's Error here, so only errors are
            // logged, whereas Fleck at Info also logs information and warnings.
            server.Log.Level = FleckLog.Level == LogLevel.Debug ? WebSocketSharp.LogLevel.Debug : WebSocketSharp.LogLevel.Error;
            server.AddWebSocketService<Connection>(location.AbsolutePath, connection => config(connection));
            server.Start();
        }

        public void Dispose()
        {
            server?.Stop();
        }

        private class Connection : WebSocketBehavior, IWebSocketConnection, IWebSocketConnectionInfo
        {
            IWebSocketConnectionInfo IWebSocketConnection.ConnectionInfo => this;
            string IWebSocketConnectionInfo.Origin => Context.Origin;

            private Action onOpen = () => { }, onClose = () => { };
            private Action<string> onMessage = message => { };

            Action IWebSocketConnection.OnOpen { get => onOpen; set => onOpen = value; }
            Action IWebSocketConnection.OnClose { get => onClose; set => onClose = value; }
            Action<string> IWebSocketConnection.OnMessage { get => onMessage; set => onMessage = value; }

            protected override void OnOpen()
            {
                onOpen();
            }

            protected override void OnClose(CloseEventArgs e)
            {
                onClose();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                onMessage(e.Data);
            }

            /// <summary>
            /// Returns nothing and gives no sign of a dropped message, where Fleck's Send returns a
            /// Task that faults when the connection is not available.
            /// </summary>
            void IWebSocketConnection.Send(string message)
            {
                if (State == WebSocketState.Open)
                    Send(message);
            }

            public void Close()
            {
                if (State == WebSocketState.Open)
                    Sessions.CloseSession(ID);
            }
        }
    }
}
