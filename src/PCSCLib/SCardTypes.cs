/*
 * Enums for PC/SC scope, protocol, ISO 7816 APDU case and reader-state flags, plus the snapshot
 * that GetReaderStatus returns.
 */
using System;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib
{
    public enum SCardScope
    {
        User = 0,
        Terminal = 1,
        System = 2
    }

    public enum SCardProtocol
    {
        Unset = 0,
        T0 = 1,
        T1 = 2,
        Raw = 4,
        /// <summary>
        /// Value 3, letting the reader use either protocol.
        /// </summary>
        Any = T0 | T1
    }

    public enum IsoCase
    {
        Case1,
        Case2Short,
        Case3Short,
        Case4Short,
        Case2Extended,
        Case3Extended,
        Case4Extended
    }

    /// <summary>
    /// A reader's state flags, with pcsc-lite's values.
    /// </summary>
    [Flags]
    public enum SCRState
    {
        Unaware = 0x0000,
        Ignore = 0x0001,
        Changed = 0x0002,
        Unknown = 0x0004,
        Unavailable = 0x0008,
        Empty = 0x0010,
        Present = 0x0020,
        AtrMatch = 0x0040,
        Exclusive = 0x0080,
        InUse = 0x0100,
        Mute = 0x0200,
        Unpowered = 0x0400
    }

    public class SCardReaderState
    {
        /// <summary>
        /// Keeps Changed, InUse and Exclusive set, unlike CardStatusEventArgs.State; only the
        /// change counter is masked off.
        /// </summary>
        public SCRState EventState { get; internal set; }

        public byte[] Atr { get; internal set; }
    }
}
