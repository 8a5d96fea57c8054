// Stand-in for the ID card, a device: a virtual card for the vpcd reader driver
// (vsmartcard-vpcd in pcscd). The card is in the reader while this program is connected to vpcd
// and is removed when it ends (Ctrl-C, SIGTERM). It answers the commands that QR_GCC_IDCFW sends.
//
//   mono VirtualCard.exe CARDFILE [PORT]      PORT 35963 (default) is reader 0, 35964 reader 1
//
// The card file holds a line "TAG VALUE" for each field: TAG a hex byte, VALUE UTF-8 text,
// "hex:" and hex digits (BCD dates), or "file:" and a file beside the card file. The fields belong
// to the generic container (object 0000) until a line "object ID" (hex, 0001 the photo) starts
// another object. Lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace VirtualCard
{
    static class Program
    {
        static readonly byte[] Atr = { 0x3B, 0x02, 0x14, 0x50 };
        static readonly byte[][] Applications = { new byte[] { 0xA0, 0x00, 0x00, 0x01, 0x16, 0x00, 0x00 }, new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x84, 0x00, 0x00 } };

        // Each object's buffer 1 (tag/length table) and buffer 2 (values).
        static readonly Dictionary<int, byte[][]> objects = new Dictionary<int, byte[][]>();
        static byte[][] selected;
        static byte[] pending;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: VirtualCard.exe CARDFILE [PORT]");
                return 2;
            }
            Load(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 35963;
            using (TcpClient client = new TcpClient("127.0.0.1", port) { NoDelay = true })
            {
                NetworkStream stream = client.GetStream();
                Console.WriteLine("Card inserted (vpcd port {0})", port);
                byte[] header;
                while ((header = Read(stream, 2)) != null)
                {
                    byte[] message = Read(stream, header[0] << 8 | header[1]);
                    if (message == null)
                        break;
                    // A one-byte message is a control: 0 off, 1 on, 2 reset, 4 the ATR.
                    byte[] answer = message.Length == 1 ? (message[0] == 4 ? Atr : null) : Process(message);
                    if (answer != null)
                    {
                        // One write, so that vpcd reads the length and the payload together.
                        byte[] reply = new[] { (byte)(answer.Length >> 8), (byte)answer.Length }.Concat(answer).ToArray();
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            return 0;
        }

        static byte[] Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(buffer, done, count - done)) == 0)
                    return null;
            return buffer;
        }

        static void Load(string cardFile)
        {
            Dictionary<int, List<KeyValuePair<byte, byte[]>>> fields = new Dictionary<int, List<KeyValuePair<byte, byte[]>>>();
            int objectId = 0;
            foreach (string raw in File.ReadAllLines(cardFile))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                int space = line.IndexOf(' ');
                string key = space < 0 ? line : line.Substring(0, space), value = space < 0 ? "" : line.Substring(space + 1).Trim();
                if (key == "object")
                {
                    objectId = Convert.ToInt32(value, 16);
                    continue;
                }
                byte[] bytes = value.StartsWith("hex:") ? Hex(value.Substring(4))
                    : value.StartsWith("file:") ? File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cardFile)), value.Substring(5)))
                    : Encoding.UTF8.GetBytes(value);
                if (!fields.ContainsKey(objectId))
                    fields[objectId] = new List<KeyValuePair<byte, byte[]>>();
                fields[objectId].Add(new KeyValuePair<byte, byte[]>(Convert.ToByte(key, 16), bytes));
            }
            foreach (var entry in fields)
            {
                List<byte> table = new List<byte>(), values = new List<byte>();
                foreach (var field in entry.Value)
                {
                    table.Add(field.Key);
                    int length = field.Value.Length;
                    // A length of 255 or more is FF, then two bytes low first.
                    table.AddRange(length < 255 ? new[] { (byte)length } : new byte[] { 0xFF, (byte)length, (byte)(length >> 8) });
                    values.AddRange(field.Value);
                }
                objects[entry.Key] = new[] { Prefixed(table), Prefixed(values) };
            }
        }

        // A buffer starts with its length, the two bytes counted, low byte first.
        static byte[] Prefixed(List<byte> content)
        {
            int length = content.Count + 2;
            return new[] { (byte)length, (byte)(length >> 8) }.Concat(content).ToArray();
        }

        static byte[] Hex(string text)
        {
            text = text.Replace(" ", "");
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
        }

        static byte[] Status(byte[] data, int sw)
        {
            return data.Concat(new[] { (byte)(sw >> 8), (byte)sw }).ToArray();
        }

        static byte[] Process(byte[] apdu)
        {
            byte ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            byte[] data = apdu.Length > 5 ? apdu.Skip(5).Take(apdu[4]).ToArray() : new byte[0];
            byte[] none = new byte[0];
            switch (ins)
            {
                case 0xA4 when p1 == 0x04:
                    return Status(none, Applications.Any(a => a.SequenceEqual(data)) ? 0x9000 : 0x6A82);
                case 0xA4 when p1 == 0x02 && data.Length == 2:
                    return Status(none, objects.TryGetValue(data[0] << 8 | data[1], out selected) ? 0x9000 : 0x6A82);
                case 0x52 when data.Length == 2:
                    // READ BUFFER: P1 P2 the offset, data the buffer (1 or 2) and the count.
                    int offset = p1 << 8 | p2, count = data[1];
                    if (selected == null || data[0] < 1 || data[0] > 2 || offset + count > selected[data[0] - 1].Length)
                        return Status(none, 0x6B00);
                    return Status(selected[data[0] - 1].Skip(offset).Take(count).ToArray(), 0x9000);
                case 0x74:
                    // The challenge: its answer waits for GET RESPONSE.
                    using (SHA1 sha = SHA1.Create())
                        pending = sha.ComputeHash(data);
                    return Status(none, 0x6100 | pending.Length);
                case 0xC0 when pending != null:
                    byte[] answer = pending;
                    pending = null;
                    return Status(answer, 0x9000);
                default:
                    return Status(none, 0x6D00);
            }
        }
    }
}
