/*
 * Wraps a pcsc-lite context handle and the native calls made with it. SCardContext owns the
 * handle: Establish drops any old handle before making a new one, Release and Dispose free a valid
 * handle and reset it to zero, and IsValid only tests for non-zero. Listing readers and querying
 * one reader's state go through PCSCLite, whose Check turns any non-zero return into a
 * PCSCException.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib
{
    /// <summary>
    /// A PC/SC resource manager context, over pcsc-lite.
    /// </summary>
    public class SCardContext : IDisposable
    {
        internal IntPtr Handle { get; private set; }

        internal bool IsValid => Handle != IntPtr.Zero;

        public void Establish(SCardScope scope)
        {
            Release();
            PCSCLite.Check(PCSCLite.SCardEstablishContext((IntPtr)scope, IntPtr.Zero, IntPtr.Zero, out IntPtr handle));
            Handle = handle;
        }

        public void Release()
        {
            if (IsValid)
                PCSCLite.SCardReleaseContext(Handle);
            // Zeroed even if the native release fails, so a later Release or Dispose makes no
            // second call.
            Handle = IntPtr.Zero;
        }

        /// <summary>
        /// The connected readers' names; an empty array when there is none.
        /// </summary>
        public string[] GetReaders()
        {
            IntPtr length = IntPtr.Zero;
            // With no buffer, this first call only reports the size the name list needs.
            IntPtr rc = PCSCLite.SCardListReaders(Handle, null, null, ref length);
            // pcsc-lite reports no readers as this error rather than as an empty list, so it
            // becomes an empty array before Check would throw.
            if (PCSCLite.Error(rc) == SCardError.NoReadersAvailable)
                return new string[0];
            PCSCLite.Check(rc);
            byte[] names = new byte[length.ToInt64()];
            PCSCLite.Check(PCSCLite.SCardListReaders(Handle, null, names, ref length));
            // Names come NUL-terminated with a closing NUL, so "A\0B\0\0" splits into "A" and "B".
            return Encoding.UTF8.GetString(names, 0, (int)length.ToInt64()).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public SCardReaderState GetReaderStatus(string readerName)
        {
            PCSCLite.ReaderState[] states = { new PCSCLite.ReaderState { Reader = readerName, Atr = new byte[PCSCLite.MaxAtrSize] } };
            // With a zero timeout and CurrentState left Unaware, the call returns at once with the
            // reader's present state and ATR.
            PCSCLite.Check(PCSCLite.SCardGetStatusChange(Handle, IntPtr.Zero, states, (IntPtr)1));
            return new SCardReaderState { EventState = states[0].State, Atr = states[0].AtrBytes };
        }

        public void Dispose()
        {
            Release();
        }
    }

    /// <summary>
    /// pcsc-lite's calls. Its DWORD and LONG are C long, so they are IntPtr-sized here.
    /// </summary>
    internal static class PCSCLite
    {
        private const string Lib = "libpcsclite.so.1";
        /// <summary>
        /// Matches pcsc-lite's MAX_ATR_SIZE, which sets the fixed ATR array in ReaderState.
        /// </summary>
        public const int MaxAtrSize = 33;

        /// <summary>
        /// Field order and IntPtr widths must match pcsc-lite's reader-state struct, which the
        /// native calls read and write in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ReaderState
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string Reader;
            public IntPtr UserData;
            public IntPtr CurrentState;
            public IntPtr EventState;
            public IntPtr AtrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAtrSize)]
            public byte[] Atr;

            /// <summary>
            /// The event state without the change counter that pcsc-lite keeps in the upper bits.
            /// </summary>
            public SCRState State => (SCRState)(EventState.ToInt64() & 0xFFFF);

            /// <summary>
            /// Only the AtrLength bytes that pcsc-lite filled in are kept out of the 33-byte
            /// buffer.
            /// </summary>
            public byte[] AtrBytes => Atr.Take((int)AtrLength.ToInt64()).ToArray();
        }

        [DllImport(Lib)]
        public static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport(Lib)]
        public static extern IntPtr SCardReleaseContext(IntPtr context);

        [DllImport(Lib)]
        public static extern IntPtr SCardListReaders(IntPtr context, string groups, byte[] readers, ref IntPtr length);

        [DllImport(Lib)]
        public static extern IntPtr SCardGetStatusChange(IntPtr context, IntPtr timeout, [In, Out] ReaderState[] states, IntPtr count);

        [DllImport(Lib)]
        public static extern IntPtr SCardCancel(IntPtr context);

        public static SCardError Error(IntPtr rc)
        {
            // Casting through uint keeps the low 32 bits, so 0x8010000C matches the enum whether
            // it comes back as is or sign-extended by a 32-bit IntPtr.
            return (SCardError)(uint)rc.ToInt64();
        }

        public static void Check(IntPtr rc)
        {
            if (rc != IntPtr.Zero)
                throw new PCSCException(Error(rc));
        }
    }
}
