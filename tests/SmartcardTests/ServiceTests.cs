/*
 * Integration tests that run SCardReadWebApi under mono-service and check it from outside:
 * WebSocket on port 9081, the same over TLS on 9443, and REST over HTTP on 9080. Each test gets
 * its service from StartService and disposes it through a using block. The Client class turns the
 * socket's event-driven messages into calls that return the next reply, so the tests can assert on
 * the JSON answers in order. The tests cover card reads, card detection events, origin filtering
 * and error replies.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace SmartcardTests
{
    public class ServiceTests
    {
        /// <summary>
        /// SCardReadWebApi started as the README says, with ssl/wss.pfx made beside it.
        /// </summary>
        private static RunningProgram StartService()
        {
            if (!File.Exists(Path.Combine(InsertedCard.Dir, "ssl", "wss.pfx")))
                Process.Start(new ProcessStartInfo("sh", "-c \"mkdir -p ssl && openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -keyout ssl/key.pem -out ssl/cert.pem && openssl pkcs12 -export -legacy -passout pass: -inkey ssl/key.pem -in ssl/cert.pem -out ssl/wss.pfx\"") { UseShellExecute = false, WorkingDirectory = InsertedCard.Dir }).WaitForExit();
            // A killed service leaves its lock file behind, and mono-service won't start beside one.
            File.Delete(Path.Combine(InsertedCard.Dir, "service.lock"));
            RunningProgram service = new RunningProgram("mono-service", "--no-daemon -l:service.lock SCardReadWebApi.exe", null, "MONO_IOMAP=all");
            // Blocks until the service logs that it has started, so no test connects before the
            // listeners are up.
            service.WaitFor("WebSocketSecureServer Server started");
            return service;
        }

        /// <summary>
        /// One WebSocket connection whose incoming messages are queued so the test thread can take
        /// them one by one, in arrival order.
        /// </summary>
        private sealed class Client : IDisposable
        {
            private readonly WebSocket socket;
            /// <summary>
            /// Filled from the socket's event handler and drained on the test thread; the blocking
            /// collection carries the messages across those threads.
            /// </summary>
            private readonly BlockingCollection<string> messages = new BlockingCollection<string>();

            public Client(string url, string origin = null)
            {
                socket = new WebSocket(url) { Origin = origin };
                if (url.StartsWith("wss"))
                {
                    // Any server certificate is accepted because the service's pfx is self-signed;
                    // only TLS 1.2 is offered.
                    socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                }
                // The handler is attached before Connect so the server's greeting can't be missed.
                socket.OnMessage += (sender, e) => messages.Add(e.Data);
                socket.Connect();
                // Takes the greeting here, so the first Next or Ask returns the reply to the first
                // command.
                Assert.Equal("Connected to WebSockets Server!", Next());
            }

            public string Next()
            {
                // Waits up to 30000 ms, then fails the test with "no answer" instead of hanging.
                Assert.True(messages.TryTake(out string message, 30000), "no answer");
                return message;
            }

            /// <summary>
            /// Pairs a command with whatever message arrives next, so it is only used when no
            /// unsolicited event is due.
            /// </summary>
            public JObject Ask(string command)
            {
                socket.Send(command);
                return JObject.Parse(Next());
            }

            public void Dispose() => socket.Close();
        }

        /// <summary>
        /// A reply with an error status throws WebException, which the check after Terminate
        /// depends on.
        /// </summary>
        private static string Get(string path) => new WebClient().DownloadString("http://localhost:9080" + path);

        [Fact]
        public void WebSocketCommandsReadAndWatchTheCard()
        {
            using (SCardReadTests.StartValidationServer())
            using (RunningProgram service = StartService())
            {
                using (InsertedCard card = new InsertedCard())
                using (Client client = new Client("ws://127.0.0.1:9081/SCardRead"))
                {
                    Assert.Equal("{\"MessageType\":\"Data\",\"ReaderNames\":[\"Virtual PCD 00 00\",\"Virtual PCD 00 01\"]}", client.Ask("GETREADERNAMES").ToString(Newtonsoft.Json.Formatting.None));
                    // No argument, an index and a reader name must all reach the same card.
                    foreach (string command in new[] { "ReadCard", "ReadCard 0", "ReadCard Virtual PCD 00 00" })
                    {
                        JObject answer = client.Ask(command);
                        Assert.Equal("Data", (string)answer["MessageType"]);
                        Assert.Equal("MOHAMMED ALI", (string)answer["CardData"]["EnglishFullName"]);
                    }
                    // The options are JSON after the command; with XML output, CardData holds the
                    // document as one string.
                    string xml = (string)client.Ask("ReadCard {\"OutputFormat\":\"XML\",\"ValidateCard\":true}")["CardData"];
                    Assert.Contains("<Key>CardVerificationStatus</Key><Value>ACTIVE</Value>", xml);

                    // Once the monitor runs, events arrive unasked, so the following steps read
                    // them with Next rather than Ask.
                    Assert.Equal("CardMonitorStarted", (string)client.Ask("RUNCARDDETECTION 0")["EventName"]);
                    card.Dispose();
                    Assert.Equal("CardRemoved", (string)JObject.Parse(client.Next())["EventName"]);
                    // Inserting a card and then leaving the using block should produce
                    // CardInserted followed by CardRemoved.
                    using (new InsertedCard())
                        Assert.Equal("CardInserted", (string)JObject.Parse(client.Next())["EventName"]);
                    Assert.Equal("CardRemoved", (string)JObject.Parse(client.Next())["EventName"]);
                    Assert.Equal("CardMonitorCancelled", (string)client.Ask("CANCELCARDDETECTION")["EventName"]);
                }
                using (Client client = new Client("wss://127.0.0.1:9443/SCardRead"))
                    Assert.Equal(2, ((JArray)client.Ask("GETREADERNAMES")["ReaderNames"]).Count);

                // After Terminate, the WebSocket port must refuse connections and the REST port
                // must fail.
                service.Terminate();
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9081));
                Assert.Throws<WebException>(() => Get("/api/readernames"));
            }
        }

        [Fact]
        public void RestRoutesAnswerReaderNamesAndCardData()
        {
            using (StartService())
            using (new InsertedCard("card2.txt"))
            {
                Assert.Equal("[\"Virtual PCD 00 00\",\"Virtual PCD 00 01\"]", Get("/api/readernames"));
                JObject card = JObject.Parse(Get("/api/readcard"));
                Assert.Equal("29063400456", (string)card["IdNumber"]);
                // The Photo field is base64; it is decoded and compared byte for byte with the
                // expected image.
                Assert.Equal(File.ReadAllBytes(InsertedCard.File("photo2.jpg")), Convert.FromBase64String((string)card["Photo"]));
            }
        }

        [Fact]
        public void OnlyTheAllowedOriginIsAnswered()
        {
            using (StartService())
            {
                foreach (string origin in new[] { "http://localhost", "http://example.com" })
                {
                    WebClient web = new WebClient();
                    web.Headers["Origin"] = origin;
                    web.DownloadString("http://localhost:9080/api/readernames");
                    // Both requests succeed, but only the allowed origin is echoed back; for the
                    // other origin the header is absent, so it reads as null.
                    Assert.Equal(origin == "http://localhost" ? origin : null, web.ResponseHeaders["Access-Control-Allow-Origin"]);
                }
                // The allowed origin connects, and the Client constructor asserts the greeting.
                using (new Client("ws://127.0.0.1:9081/SCardRead", "http://localhost"))
                using (WebSocket other = new WebSocket("ws://127.0.0.1:9081/SCardRead") { Origin = "http://example.com" })
                {
                    ManualResetEventSlim closed = new ManualResetEventSlim();
                    other.OnClose += (sender, e) => closed.Set();
                    other.Connect();
                    Assert.True(closed.Wait(10000));
                }
            }
        }

        [Fact]
        public void ErrorsAreAnsweredAsErrors()
        {
            using (StartService())
            using (Client client = new Client("ws://127.0.0.1:9081/SCardRead"))
            {
                // No card is inserted in this test, so every read must fail with this text.
                const string NoCard = "The smart card has been removed from the reader.";
                // Comparing whole objects means the error reply carries exactly these two
                // properties.
                Assert.Equal(new JObject { ["MessageType"] = "Error", ["ErrorDescription"] = NoCard }, client.Ask("ReadCard"));
                Assert.Equal("Invalid Request", (string)client.Ask("HELLO")["ErrorDescription"]);
                Assert.Equal("No monitor event found", (string)client.Ask("CANCELCARDDETECTION")["ErrorDescription"]);
                // The REST error comes back as a JSON body; Get would throw on an error status, so
                // the status must count as success.
                Assert.Equal(NoCard, (string)JObject.Parse(Get("/api/readcard"))["ErrorDescription"]);
            }
        }
    }
}
