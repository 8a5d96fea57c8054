// Stand-in for the GemCard library, which no registry here serves: only the members that
// QR_GCC_IDCFW calls, written from those calls, over pcsc-lite (libpcsclite.so.1).
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GemCard
{
    public enum SHARE
    {
        Shared = 2
    }

    public enum PROTOCOL
    {
        T0 = 1
    }

    public enum DISCONNECT
    {
        Leave = 0
    }

    /// <summary>
    /// Goes out as CLA INS P1 P2, then Lc and the data when there is data, then Le when it is not 0.
    /// </summary>
    public class APDUCommand
    {
        private readonly byte[] bytes;

        public APDUCommand(byte cla, byte ins, byte p1, byte p2, byte[] data, byte le)
        {
            int dataLength = data == null ? 0 : data.Length;
            bytes = new byte[4 + (dataLength > 0 ? 1 + dataLength : 0) + (le != 0 ? 1 : 0)];
            bytes[0] = cla; bytes[1] = ins; bytes[2] = p1; bytes[3] = p2;
            if (dataLength > 0)
            {
                bytes[4] = (byte)dataLength;
                Array.Copy(data, 0, bytes, 5, dataLength);
            }
            if (le != 0)
                bytes[bytes.Length - 1] = le;
        }

        internal byte[] ToArray()
        {
            return bytes;
        }
    }

    public class APDUResponse
    {
        public byte[] Data { get; private set; }
        public byte SW1 { get; private set; }
        public byte SW2 { get; private set; }
        public int Status => SW1 * 256 + SW2;

        internal APDUResponse(byte[] response, int length)
        {
            Data = new byte[length - 2];
            Array.Copy(response, Data, length - 2);
            SW1 = response[length - 2];
            SW2 = response[length - 1];
        }
    }

    /// <summary>
    /// One card connection. The PC/SC context is made here and released by Disconnect.
    /// </summary>
    public class CardNative
    {
        private IntPtr context, card, protocol;

        public CardNative()
        {
            Check("SCardEstablishContext", SCardEstablishContext((IntPtr)2, IntPtr.Zero, IntPtr.Zero, out context));
        }

        public string[] ListReaders()
        {
            IntPtr length = IntPtr.Zero;
            Check("SCardListReaders", SCardListReaders(context, null, null, ref length));
            byte[] names = new byte[length.ToInt64()];
            Check("SCardListReaders", SCardListReaders(context, null, names, ref length));
            return Encoding.UTF8.GetString(names, 0, (int)length.ToInt64()).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Connect(string reader, SHARE share, PROTOCOL preferred)
        {
            Check("SCardConnect", SCardConnect(context, reader, (IntPtr)share, (IntPtr)preferred, out card, out protocol));
        }

        public void BeginTransaction()
        {
            Check("SCardBeginTransaction", SCardBeginTransaction(card));
        }

        public void EndTransaction(DISCONNECT disposition)
        {
            Check("SCardEndTransaction", SCardEndTransaction(card, (IntPtr)disposition));
        }

        public APDUResponse Transmit(APDUCommand command)
        {
            byte[] apdu = command.ToArray();
            byte[] response = new byte[258];
            IntPtr length = (IntPtr)response.Length;
            IoRequest request = new IoRequest { Protocol = protocol, Length = (IntPtr)Marshal.SizeOf(typeof(IoRequest)) };
            Check("SCardTransmit", SCardTransmit(card, ref request, apdu, (IntPtr)apdu.Length, IntPtr.Zero, response, ref length));
            return new APDUResponse(response, (int)length.ToInt64());
        }

        public void Disconnect(DISCONNECT disposition)
        {
            Check("SCardDisconnect", SCardDisconnect(card, (IntPtr)disposition));
            SCardReleaseContext(context);
        }

        private static void Check(string call, IntPtr rc)
        {
            if (rc != IntPtr.Zero)
                throw new Exception($"{call} failed: 0x{rc.ToInt64():X8}");
        }

        // pcsc-lite's DWORD and LONG are C long: IntPtr-sized.
        [StructLayout(LayoutKind.Sequential)]
        private struct IoRequest
        {
            public IntPtr Protocol;
            public IntPtr Length;
        }

        private const string Lib = "libpcsclite.so.1";

        [DllImport(Lib)]
        private static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport(Lib)]
        private static extern IntPtr SCardReleaseContext(IntPtr context);

        [DllImport(Lib)]
        private static extern IntPtr SCardListReaders(IntPtr context, string groups, byte[] readers, ref IntPtr length);

        [DllImport(Lib)]
        private static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr share, IntPtr preferred, out IntPtr card, out IntPtr active);

        [DllImport(Lib)]
        private static extern IntPtr SCardBeginTransaction(IntPtr card);

        [DllImport(Lib)]
        private static extern IntPtr SCardEndTransaction(IntPtr card, IntPtr disposition);

        [DllImport(Lib)]
        private static extern IntPtr SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] send, IntPtr sendLength, IntPtr recvPci, byte[] receive, ref IntPtr receiveLength);

        [DllImport(Lib)]
        private static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);
    }
}
