/*
 * Serves card-reading commands over Fleck WebSockets. Each connection gets its own
 * SCardMonitorClass, held in a concurrent dictionary keyed by that connection. Start wires each
 * socket's callbacks: opening checks the origin and creates the monitor, messages are parsed as
 * space-separated commands and forwarded to that monitor, and closing releases it. Monitor reports
 * come back through one handler that serializes them to JSON. It sends them to the given socket,
 * or to every connected socket when none is given. Close releases all monitors and disposes the
 * server.
 */
using GALBENO.GOV.SELRODEX.Smartcard.SDK.SCardRead;
using Fleck;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace galbeno.gov.selrodex.smartcard.SCardReadWebApi
{
    public class SCardReadWebSocketServer
    {
        private static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Read once, when the class is first used; entries are split on commas and trimmed, so "a,
        /// b" gives "a" and "b". A missing setting makes the static initializer throw, which fails
        /// every construction.
        /// </summary>
        private static readonly string[] AllowedOrigins = ConfigurationSettings.AppSettings.Get("AllowedOrigins").Split(',').Select(o => o.Trim()).ToArray();

        /// <summary>
        /// One monitor per connection: NewClientConnect adds the entry and ConnectionClosed removes
        /// it.
        /// </summary>
        private readonly ConcurrentDictionary<IWebSocketConnection, SCardMonitorClass> allSockets;
        private WebSocketServer server;

        public SCardReadWebSocketServer(string ServerUrl)
        {
            // FleckLog.Level is static, so every construction sets it for all servers in the
            // process.
            FleckLog.Level = Fleck.LogLevel.Debug;
            allSockets = new ConcurrentDictionary<IWebSocketConnection, SCardMonitorClass>();
            server = new WebSocketServer(ServerUrl);
        }

        public SCardReadWebSocketServer(string ServerUrl, String X509Certificate)
        {
            FleckLog.Level = Fleck.LogLevel.Debug;
            allSockets = new ConcurrentDictionary<IWebSocketConnection, SCardMonitorClass>();
            server = new WebSocketServer(ServerUrl);
            // The argument is a file path, which is loaded as a PFX without a password; Fleck
            // needs this certificate to accept wss connections.
            server.Certificate = new X509Certificate2(X509Certificate);
        }

        public void Start()
        {
            // Fleck calls this lambda once per new connection, so each socket gets its own three
            // handlers bound to itself.
            server.Start(socket =>
            {
                socket.OnOpen = () => NewClientConnect(socket);
                socket.OnClose = () => ConnectionClosed(socket);
                socket.OnMessage = message => NewMessageReceived(socket, message);
            });
        }

        private void NewClientConnect(IWebSocketConnection socket)
        {
            Log.DebugFormat("OnClientConnected");
            // A browser names the page's origin; pages of other sites get no connection.
            string origin = socket.ConnectionInfo.Origin;
            // A connection without an Origin header is accepted; a present origin must match a
            // configured entry exactly, including scheme and port.
            if (!String.IsNullOrEmpty(origin) && !AllowedOrigins.Contains(origin))
            {
                socket.Close();
                return;
            }
            try
            {
                SCardMonitorClass SCardMonitorClassObj = new SCardMonitorClass();
                SCardMonitorClassObj.WebSocketContext = socket;
                SCardMonitorClassObj.ReadCardAfterDetection = false;
                // All monitors report to the same handler, whose last parameter picks the socket
                // to reply to; null broadcasts.
                SCardMonitorClassObj.OnSCardProgressReport += SCardMonitor_OnSCardProgressReport;
                // Assigning through the indexer replaces any existing entry for this socket
                // instead of throwing.
                allSockets[socket] = SCardMonitorClassObj;
                socket.Send($"Connected to WebSockets Server!");
            }
            catch (Exception e)
            {
                Log.ErrorFormat("OnClientConnected Error : {0}", e);
                socket.Send($"Error at connection :{e.Message}");
            }
        }

        private void NewMessageReceived(IWebSocketConnection socket, string receivedString)
        {
            // The indexer throws if no entry was added for this socket, as after a failed monitor
            // creation.
            var currentMonitor = allSockets[socket];
            Log.InfoFormat("OnMessageReceived : {0}", receivedString);
            // Commands are split on single spaces: "RunCardDetection 1" gives ["RunCardDetection",
            // "1"].
            string[] parameters = receivedString.Split(' ');

            if (parameters.Length > 0)
            {
                // The command word is matched without regard to case, after upper-casing it in the
                // current culture.
                switch (parameters[0].ToUpper().Trim())
                {
                    case "RUNCARDDETECTION":
                        try
                        {
                            if (parameters.Length >= 2)
                            {
                                // A numeric argument sets the reader index and any other text sets
                                // the reader name; "1.5" passes IsNumeric, but Convert.ToInt16
                                // then throws, and the catch below reports it as an Error message.
                                if (IsNumeric(parameters[1].Trim()))
                                {
                                    currentMonitor.CardReadOptions.ReaderIndex = Convert.ToInt16(parameters[1].Trim());
                                }
                                else
                                {
                                    currentMonitor.CardReadOptions.ReaderName = parameters[1].Trim();
                                }
                            }
                            // With no argument, Start uses whatever reader options this monitor
                            // already holds.
                            currentMonitor.Start();
                            Log.InfoFormat("Start Card Detection started");

                        }
                        catch (Exception e)
                        {
                            Log.ErrorFormat("Error in RUNCARDDETECTION: {0}", e);
                            SCardMonitor_OnSCardProgressReport("Error", "", e.Message, socket);
                        }
                        break;
                    case "CANCELCARDDETECTION":
                        try
                        {
                            currentMonitor.Stop();
                            Log.InfoFormat("Card Detection cancelled");
                        }
                        catch (Exception e)
                        {
                            Log.ErrorFormat("Error in CANCELCARDDETECTION: {0}", e);
                            SCardMonitor_OnSCardProgressReport("Error", "", e.Message, socket);
                        }
                        break;
                    case "GETREADERNAMES":
                        try
                        {
                            currentMonitor.GetReaderNames();
                            Log.InfoFormat("GetReaderNames called");
                        }
                        catch (Exception e)
                        {
                            Log.ErrorFormat("Error in GetReaderNames: {0}", e);
                            SCardMonitor_OnSCardProgressReport("Error", "", e.Message, socket);
                        }
                        break;
                    default:
                        // ReadCard carries a free-form argument, so it is recognised by prefix
                        // instead of by the first word.
                        if (receivedString.Trim().ToLower().StartsWith("readcard"))
                        {

                            Log.InfoFormat("ReadCard received");
                            // The argument is everything after the first eight characters:
                            // "ReadCard 2" gives "2" and "ReadCard My Reader" gives "My Reader".
                            string settingsString = receivedString.Substring("ReadCard".Length, receivedString.Length - "ReadCard".Length).Trim();
                            SCardReadOptions settings = new SCardReadOptions();
                            settings.OutputFormat = "JSON";
                            if (settingsString.Equals(""))
                            {
                                Log.InfoFormat("No Reader and config specified, we will take 0 index by default");
                                settings.ReaderIndex = 0;
                            }
                            else
                            {
                                if (IsNumeric(settingsString))
                                {
                                    Log.InfoFormat("Reader Index Specified : {0}", settingsString);
                                    // "ReadCard 2" selects reader 2; a decimal such as "2.5"
                                    // passes IsNumeric, but Int16.Parse throws on it.
                                    settings.ReaderIndex = Int16.Parse(settingsString);
                                }
                                else
                                {
                                    try
                                    {
                                        // A JSON object replaces the settings built above, so the
                                        // JSON OutputFormat set there does not carry over.
                                        settings = JsonConvert.DeserializeObject<SCardReadOptions>(settingsString);
                                        Log.InfoFormat("SCardReadOptions received : {0}", settingsString);
                                    }
                                    catch (Exception)
                                    {
                                        // Text that is neither a number nor valid JSON is taken as
                                        // a reader name, so a name with spaces such as "My Reader
                                        // 0" still works.
                                        Log.InfoFormat("Reader Name received : {0}", settingsString);
                                        settings.ReaderIndex = -1;
                                        settings.ReaderName = settingsString;
                                    }
                                }
                            }
                            currentMonitor.ReadSmartcard(settings);
                        }
                        else
                        {
                            SCardMonitor_OnSCardProgressReport("Error", "", "Invalid Request", socket);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Float parsing in the current culture also accepts decimals and exponents such as "1e3",
        /// which callers then parse as 16-bit integers.
        /// </summary>
        private bool IsNumeric(string s)
        {
            float output;
            return float.TryParse(s, out output);
        }

        private void ConnectionClosed(IWebSocketConnection socket)
        {
            // currentMonitor stays null when there is no entry, as for a connection closed by the
            // origin check, so Close is called only on a real monitor.
            allSockets.TryGetValue(socket, out SCardMonitorClass currentMonitor);
            if (currentMonitor != null)
            {
                currentMonitor.Close();
            }
            // Removal comes after the monitor is closed; TryRemove does nothing if the key is
            // already gone.
            allSockets.TryRemove(socket, out currentMonitor);
            socket.Close();
            Log.Info("Connection Closed");
        }

        /// <summary>
        /// Builds a JSON message from EventType. Event and Error carry Arguments as text. Data
        /// carries a reader-name array for GetReaderNames, or the card data object for ReadCard.
        /// Any other type or Data name leaves the message empty, and that empty string is still
        /// sent.
        /// </summary>
        private void SCardMonitor_OnSCardProgressReport(string EventType, string EventString, object Arguments, object WebSocketContext)
        {
            string SerializedString = string.Empty;
            switch (EventType.Trim())
            {
                case "Event":
                    SerializedString = JsonConvert.SerializeObject(new CardEventJSON() { MessageType = EventType, EventName = EventString, ReaderName = Arguments.ToString() });
                    break;
                case "Error":
                    SerializedString = JsonConvert.SerializeObject(new ErrorJSON() { MessageType = EventType, ErrorDescription = Arguments.ToString() });
                    break;
                case "Data":
                    if (EventString.Equals("GetReaderNames"))
                    {
                        // Arguments must be a string array here, or the cast throws.
                        SerializedString = JsonConvert.SerializeObject(new ReadersJSON() { MessageType = EventType, ReaderNames = (string[])Arguments });
                    }
                    else if (EventString.Equals("ReadCard"))
                    {
                        SerializedString = JsonConvert.SerializeObject(new CardDataJSON() { MessageType = EventType, CardData = Arguments });
                    }
                    break;
            }
            Log.DebugFormat("SCardMonitor_OnSCardProgressReport JSON: {0}", SerializedString);
            if (WebSocketContext != null)
            {
                ((IWebSocketConnection)WebSocketContext).Send(SerializedString);
                Log.InfoFormat("Message has been sent!");
            }
            else
            {
                // Broadcasts to every connection currently in the dictionary, including any whose
                // monitor is not running.
                foreach (IWebSocketConnection socket in allSockets.Keys)
                {
                    socket.Send(SerializedString);
                }
                Log.InfoFormat("Message has been sent to all sockets!");
            }
        }
        public void Close()
        {
            // Monitors are closed before the server is disposed; the dictionary entries are left
            // in place.
            foreach (SCardMonitorClass monitor in allSockets.Values)
                monitor.Close();
            server.Dispose();
        }
    }
}
