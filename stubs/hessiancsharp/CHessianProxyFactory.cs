// Replacement for hessiancsharp, which no registry here serves: CHessianProxyFactory.Create and
// CHessianException, as BIDCSNValidationClient calls them, making real Hessian 1.0 calls over
// HTTP POST. HessianWire holds the encoding, which stubs/BIDValidationServer shares.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Text;
using hessiancsharp.io;

namespace hessiancsharp.io
{
    [Serializable]
    public class CHessianException : Exception
    {
        public CHessianException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        // The remoting proxy hands exceptions on serialized.
        protected CHessianException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// The Hessian 1.0 values that the calls use: null, booleans, ints and strings; a call, a
    /// reply and a fault.
    /// </summary>
    public static class HessianWire
    {
        public static void WriteCall(Stream stream, string method, object[] args)
        {
            stream.Write(new byte[] { (byte)'c', 1, 0, (byte)'m' }, 0, 4);
            WriteChars(stream, method);
            foreach (object arg in args)
                WriteValue(stream, arg);
            stream.WriteByte((byte)'z');
        }

        public static object[] ReadCall(Stream stream, out string method)
        {
            Expect(stream, 'c');
            stream.ReadByte();
            stream.ReadByte();
            Expect(stream, 'm');
            method = ReadChars(stream, ReadLength(stream));
            var args = new System.Collections.Generic.List<object>();
            for (int tag; (tag = stream.ReadByte()) != 'z';)
                args.Add(ReadValue(stream, tag));
            return args.ToArray();
        }

        public static void WriteReply(Stream stream, object value)
        {
            stream.Write(new byte[] { (byte)'r', 1, 0 }, 0, 3);
            WriteValue(stream, value);
            stream.WriteByte((byte)'z');
        }

        public static void WriteFault(Stream stream, string code, string message)
        {
            stream.Write(new byte[] { (byte)'r', 1, 0, (byte)'f' }, 0, 4);
            foreach (string text in new[] { "code", code, "message", message })
                WriteValue(stream, text);
            stream.WriteByte((byte)'z');
        }

        /// <summary>
        /// The reply's value; a fault throws CHessianException with its message.
        /// </summary>
        public static object ReadReply(Stream stream)
        {
            Expect(stream, 'r');
            stream.ReadByte();
            stream.ReadByte();
            int tag = stream.ReadByte();
            if (tag != 'f')
                return ReadValue(stream, tag);
            string message = "Hessian fault";
            for (int next; (next = stream.ReadByte()) != 'z';)
            {
                string key = (string)ReadValue(stream, next);
                object value = ReadValue(stream, stream.ReadByte());
                if (key == "message")
                    message = (string)value;
            }
            throw new CHessianException(message);
        }

        /// <summary>
        /// In this stub, any value that is not null, bool or int is cast to string, so other
        /// argument types throw InvalidCastException. hessiancsharp also serializes other types
        /// such as longs, doubles, lists, maps and objects.
        /// </summary>
        private static void WriteValue(Stream stream, object value)
        {
            if (value == null)
                stream.WriteByte((byte)'N');
            else if (value is bool flag)
                stream.WriteByte((byte)(flag ? 'T' : 'F'));
            else if (value is int number)
                stream.Write(new byte[] { (byte)'I', (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number }, 0, 5);
            else
            {
                string text = (string)value;
                stream.WriteByte((byte)'S');
                WriteChars(stream, text);
            }
        }

        private static object ReadValue(Stream stream, int tag)
        {
            switch (tag)
            {
                case 'N': return null;
                case 'T': return true;
                case 'F': return false;
                case 'I': return ReadLength(stream) << 16 | ReadLength(stream);
                case 'S': return ReadChars(stream, ReadLength(stream));
                // Here, tags for other Hessian types, such as longs, doubles, lists and maps, end
                // the read with CHessianException, while hessiancsharp decodes them.
                default: throw new CHessianException($"Unexpected Hessian tag '{(char)tag}'");
            }
        }

        // A length counts characters, and goes before them in two bytes, high first.
        private static void WriteChars(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(new[] { (byte)(text.Length >> 8), (byte)text.Length }, 0, 2);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static int ReadLength(Stream stream)
        {
            return ReadByte(stream) << 8 | ReadByte(stream);
        }

        private static string ReadChars(Stream stream, int length)
        {
            MemoryStream bytes = new MemoryStream();
            for (int i = 0; i < length; i++)
            {
                int first = ReadByte(stream);
                bytes.WriteByte((byte)first);
                for (int more = first < 0x80 ? 0 : first < 0xE0 ? 1 : 2; more > 0; more--)
                    bytes.WriteByte((byte)ReadByte(stream));
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static int ReadByte(Stream stream)
        {
            int value = stream.ReadByte();
            if (value < 0)
                throw new CHessianException("The Hessian message ended early");
            return value;
        }

        private static void Expect(Stream stream, char tag)
        {
            if (ReadByte(stream) != tag)
                throw new CHessianException($"Expected Hessian tag '{tag}'");
        }
    }
}

namespace hessiancsharp.client
{
    public class CHessianProxyFactory
    {
        /// <summary>
        /// A proxy of the interface type whose calls go to the Hessian service at url.
        /// </summary>
        public object Create(Type type, string url)
        {
            return new HessianProxy(type, url).GetTransparentProxy();
        }

        private class HessianProxy : RealProxy
        {
            private readonly string url;

            public HessianProxy(Type type, string url)
                : base(type)
            {
                this.url = url;
            }

            public override IMessage Invoke(IMessage message)
            {
                IMethodCallMessage call = (IMethodCallMessage)message;
                try
                {
                    return new ReturnMessage(Call(call.MethodName, call.InArgs), null, 0, call.LogicalCallContext, call);
                }
                catch (Exception ex)
                {
                    return new ReturnMessage(ex, call);
                }
            }

            private object Call(string method, object[] args)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-hessian";
                try
                {
                    using (Stream body = request.GetRequestStream())
                        HessianWire.WriteCall(body, method, args);
                    using (WebResponse response = request.GetResponse())
                    using (Stream reply = response.GetResponseStream())
                        return HessianWire.ReadReply(reply);
                }
                catch (WebException ex)
                {
                    throw new CHessianException(ex.Message, ex);
                }
            }
        }
    }
}
