/*
 * Each class is one message shape; MessageType names the shape, and CardData is typed object so
 * any card record serializes under it.
 */
namespace galbeno.gov.selrodex.smartcard.SCardReadWebApi
{
    // The messages that SCardReadWebSocketServer sends, as JSON.

    public class CardEventJSON
    {
        public string MessageType { get; set; }
        public string EventName { get; set; }
        public string ReaderName { get; set; }
    }

    public class ErrorJSON
    {
        public string MessageType { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class ReadersJSON
    {
        public string MessageType { get; set; }
        public string[] ReaderNames { get; set; }
    }

    public class CardDataJSON
    {
        public string MessageType { get; set; }
        public object CardData { get; set; }
    }
}
