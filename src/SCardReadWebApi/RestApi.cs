using System.Net;
using System.Text;
using GALBENO.GOV.SELRODEX.Smartcard.SDK.SCardRead;
using Newtonsoft.Json;
using Unosquare.Labs.EmbedIO;

namespace galbeno.gov.selrodex.smartcard.SCardReadWebApi
{
    /// <summary>
    /// The REST side of the service, answering as JSON: GET /api/readernames, the connected
    /// readers' names, and GET /api/readcard, the card in the first reader as SmartcardData
    /// (ErrorDescription set when the read fails).
    /// </summary>
    public static class RestApi
    {
        public static void Setup(WebServer server)
        {
            server.RegisterModule(new RestModule());
        }

        private class RestModule : WebModuleBase
        {
            public RestModule()
            {
                AddHandler("/api/readernames", HttpVerbs.Get, context => Answer(context, new SCardMonitorClass().GetReaderNames()));
                AddHandler("/api/readcard", HttpVerbs.Get, context =>
                {
                    SCardMonitorClass Monitor = new SCardMonitorClass();
                    Monitor.ReadSmartcard(new SCardReadOptions { OutputFormat = "JSON" });
                    return Answer(context, Monitor.SCData);
                });
            }
        }

        private static bool Answer(HttpListenerContext context, object value)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            return true;
        }
    }
}
