// Stand-in for the card-validation server, a server that can't be had here: a Hessian service
// over HttpListener that answers checkServiceHealth, getServiceVersion, verifyCardStatus and
// verifyCardStatusEx from a card-list file.
//
//   mono BIDValidationServer.exe URL CARDLIST      e.g. http://127.0.0.1:18080/BIDValidation cards.txt
//
// It answers at every path of the URL's host and port. The card list has a line
// "SERIALNUMBER IDNUMBER STATUS" for each card; lines starting with # are comments.
// A card that the list lacks gets the status CARD_NOT_FOUND.
using System;
using System.IO;
using System.Linq;
using System.Net;
using hessiancsharp.io;

namespace BIDValidationServer
{
    static class Program
    {
        public const string Version = "BIDValidationServer 1.0";
        public const string NotFound = "CARD_NOT_FOUND";

        static void Main(string[] args)
        {
            string[][] cards = File.ReadAllLines(args[1]).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            Uri url = new Uri(args[0]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"{url.Scheme}://{url.Authority}/");
            listener.Start();
            Console.WriteLine("Listening on {0}", url);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                MemoryStream reply = new MemoryStream();
                try
                {
                    object[] call = HessianWire.ReadCall(context.Request.InputStream, out string method);
                    Console.WriteLine("{0}({1})", method, string.Join(", ", call));
                    switch (method)
                    {
                        case "checkServiceHealth":
                            HessianWire.WriteReply(reply, true);
                            break;
                        case "getServiceVersion":
                            HessianWire.WriteReply(reply, Version);
                            break;
                        case "verifyCardStatus":
                        case "verifyCardStatusEx":
                            string[] card = cards.FirstOrDefault(c => c[0] == (string)call[0] && (call.Length < 2 || c[1] == (string)call[1]));
                            HessianWire.WriteReply(reply, card == null ? NotFound : card[2]);
                            break;
                        default:
                            HessianWire.WriteFault(reply, "NoSuchMethodException", $"The service has no method {method}");
                            break;
                    }
                }
                catch (CHessianException ex)
                {
                    HessianWire.WriteFault(reply, "ProtocolException", ex.Message);
                }
                context.Response.ContentType = "application/x-hessian";
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply.ToArray(), 0, (int)reply.Length);
                context.Response.Close();
            }
        }
    }
}
