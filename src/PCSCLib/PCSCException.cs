/*
 * Turns a PC/SC return code into an exception with a readable message. SCardError holds the codes
 * as uint, so a native result can be cast straight to it. PCSCException keeps the code and takes
 * its message from Describe, which words the common reader and card cases and gives any other code
 * as its enum name and eight-digit hex.
 */
using System;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib
{
    /// <summary>
    /// PC/SC return codes, with pcsc-lite's values.
    /// </summary>
    public enum SCardError : uint
    {
        Success = 0,
        InternalError = 0x80100001,
        Cancelled = 0x80100002,
        InvalidHandle = 0x80100003,
        InvalidParameter = 0x80100004,
        NoMemory = 0x80100006,
        InsufficientBuffer = 0x80100008,
        UnknownReader = 0x80100009,
        Timeout = 0x8010000A,
        SharingViolation = 0x8010000B,
        NoSmartcard = 0x8010000C,
        ProtocolMismatch = 0x8010000F,
        NotReady = 0x80100010,
        InvalidValue = 0x80100011,
        NoService = 0x8010001D,
        ServiceStopped = 0x8010001E,
        NoReadersAvailable = 0x8010002E,
        UnsupportedCard = 0x80100065,
        UnresponsiveCard = 0x80100066,
        UnpoweredCard = 0x80100067,
        ResetCard = 0x80100068,
        RemovedCard = 0x80100069
    }

    public class PCSCException : Exception
    {
        /// <summary>
        /// Lets a catch test the code, such as RemovedCard, instead of the message text.
        /// </summary>
        public SCardError SCardError { get; private set; }

        public PCSCException(SCardError error)
            : base(Describe(error))
        {
            SCardError = error;
        }

        private static string Describe(SCardError error)
        {
            switch (error)
            {
                case SCardError.RemovedCard: return "The smart card has been removed from the reader.";
                case SCardError.NoSmartcard: return "There is no smart card in the reader.";
                case SCardError.NoReadersAvailable: return "No smart card reader is connected.";
                case SCardError.UnknownReader: return "The reader name is not known.";
                case SCardError.NoService: return "The smart card service (pcscd) is not running.";
                case SCardError.Cancelled: return "The action was cancelled.";
                // A code named in the enum shows its name, so Timeout gives "PC/SC error Timeout
                // (0x8010000A)."; a code outside the enum shows as a decimal number instead of a
                // name.
                default: return $"PC/SC error {error} (0x{(uint)error:X8}).";
            }
        }
    }
}
