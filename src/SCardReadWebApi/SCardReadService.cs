/*
 * Runs the local endpoints that pages use to reach the card reader. On start it reads ports and
 * allowed origins from app settings. It then starts an EmbedIO REST server on localhost and a
 * plain WebSocket server. A secure WebSocket server starts only if a certificate file is present.
 * Finally it launches an update check on its own thread. On stop it disposes or closes whichever
 * servers were created and shuts the logger down; each field is checked for null because a failed
 * or partial start can leave some of them unset.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Unosquare.Labs.EmbedIO.Log;

namespace galbeno.gov.selrodex.smartcard.SCardReadWebApi
{
    class SCardReadService : ServiceBase
    {
        public Unosquare.Labs.EmbedIO.WebServer RESTfullserver;
        private static readonly ILog Log = Logger.For<SCardReadService>();

        SCardReadWebSocketServer WebSocketServer;
        /// <summary>
        /// Second instance of the same socket server class, for the wss URL; it stays null when the
        /// certificate file is missing.
        /// </summary>
        SCardReadWebSocketServer WebSocketSecureServer;
        Thread tSoftwareUpdate;
        private IContainer components;

        public SCardReadService()
        {
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            // StartServer runs synchronously, so a configuration error thrown from it fails
            // OnStart, and the update thread is then never created.
            StartServer();
            // The update check waits for an external process to exit, so it runs on its own thread
            // to keep OnStart from blocking.
            tSoftwareUpdate = new Thread(() => { CheckServiceUpdate(); });
            tSoftwareUpdate.Start();
        }
        protected override void OnStop()
        {
            StopServer();
        }

        private void StopServer()
        {
            if (RESTfullserver != null)
            {
                RESTfullserver.Dispose();
                Log.InfoFormat("RESTfullserver Stopped");
            }
            if (WebSocketServer != null)
            {
                WebSocketServer.Close();
                Log.InfoFormat("WebSocketServer Stopped");
            }

            if (WebSocketSecureServer != null)
            {
                WebSocketSecureServer.Close();
                Log.InfoFormat("WebSocketSecureServer Stopped");
            }
            // The logger is shut down last so the stop messages above are still written.
            Logger.Shutdown();
        }

        private void StartServer()
        {
            Log.InfoFormat("Server Initialization...");

            // A missing key makes Trim throw and a non-numeric value makes Convert.ToInt32 throw;
            // neither is caught in this method.
            int RESTfullHttpPORT = Convert.ToInt32(ConfigurationSettings.AppSettings.Get("RESTfullHttpPORT").Trim());
            int WSPORT = Convert.ToInt32(ConfigurationSettings.AppSettings.Get("wsPORT").Trim());
            int WSSPORT = Convert.ToInt32(ConfigurationSettings.AppSettings.Get("wssPORT").Trim());

            string RESTfullURL = $"http://localhost:{RESTfullHttpPORT}/";
            string serverSocketHandlerUrl = $"ws://127.0.0.1:{WSPORT}/SCardRead";
            string serverSocketSecureHandlerUrl = $"wss://127.0.0.1:{WSSPORT}/SCardRead";

            // mono-service gives a base directory with no separator at its end.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ssl\\wss.pfx");
            Log.InfoFormat("RESTfull Server URL :{0}", RESTfullURL);
            Log.InfoFormat("WebSockets Server URL :{0}", serverSocketHandlerUrl);
            Log.InfoFormat("WebSockets Secure Server URL :{0}", serverSocketSecureHandlerUrl);

            RESTfullserver = new Unosquare.Labs.EmbedIO.WebServer(RESTfullURL);
            RESTfullserver.RegisterModule(new Unosquare.Labs.EmbedIO.Modules.LocalSessionModule());
            // AllowedOrigins is passed here as one comma-separated string, while the socket server
            // splits the same setting into a list; a missing setting throws before the REST server
            // is run.
            RESTfullserver.RegisterModule(new Unosquare.Labs.EmbedIO.Modules.CorsModule(ConfigurationSettings.AppSettings.Get("AllowedOrigins").Trim(), "*", "*"));
            RestApi.Setup(RESTfullserver);
            try
            {
                // RunAsync is not awaited, so this try only sees exceptions thrown before the task
                // is returned.
                RESTfullserver.RunAsync();
                Log.InfoFormat("RestApi Server started");
            }
            catch (Exception exception)
            {
                Log.ErrorFormat("Error at RestApi Server Start : {0}", exception.Message);
            }

            // The plain socket server starts before the certificate is checked, so ws is available
            // without a certificate; an exception from it also skips the secure server.
            try
            {
                WebSocketServer = new SCardReadWebSocketServer(serverSocketHandlerUrl);
                WebSocketServer.Start();
                Log.InfoFormat("WebSocketServer Server started");

                if (File.Exists(path))
                {
                    WebSocketSecureServer = new SCardReadWebSocketServer(serverSocketSecureHandlerUrl, path);
                    WebSocketSecureServer.Start();
                    Log.InfoFormat("WebSocketSecureServer Server started");
                }
                else
                {
                    Log.InfoFormat("WebSocketSecureServer not Started!!!! wss SSL certificate not found : {0}", path);
                }

            }
            catch (Exception exception)
            {
                Log.ErrorFormat("Error at WebSocketServer Server Start : {0}", exception.Message);
            }

        }
        /// <summary>
        /// Runs the updater executable in check-only mode and waits for its exit code. Exit code 2
        /// starts it again with /fromservice, without waiting for that run to finish. Exit code 1
        /// is logged as a failed check, and any other code as no update. Every exception, including
        /// a missing executable, is logged and swallowed, so the thread simply ends.
        /// </summary>
        private void CheckServiceUpdate()
        {
            try
            {
                ProcessStartInfo p = new ProcessStartInfo();
                p.Arguments = " /quickcheck /justcheck /noerr";
                p.FileName = $"{AppDomain.CurrentDomain.BaseDirectory}{@"\wyUpdate.exe"}";
                Log.DebugFormat("FileName : {0}", p.FileName);
                p.WindowStyle = ProcessWindowStyle.Hidden;
                p.CreateNoWindow = true;
                int result = 0;
                using (Process exeProcess = Process.Start(p))
                {
                    exeProcess.WaitForExit();
                    result = exeProcess.ExitCode;
                }
                if (result == 2)
                {
                    Log.InfoFormat("New update avialble for download");
                    // Reuses the same start info with only the arguments changed, so the second
                    // launch is also hidden and windowless.
                    p.Arguments = " /fromservice";
                    Process.Start(p);
                    Log.InfoFormat("New update process started.....");
                }
                else if (result == 1)
                {
                    Log.InfoFormat("Error in Software update check");
                }
                else
                {
                    Log.InfoFormat("No Updates Avialble");
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error in update service : {0}", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the same service name that the installer registers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "SCardReadService";
        }
    }
}
