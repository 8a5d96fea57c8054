/*
 * Abstract base for a command unit that holds its ISO case and card protocol, with subclasses
 * supplying the bytes the explicit byte[] cast returns.
 */
using System.Linq;
using GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib.ISO14443B
{
    public abstract class Apdu
    {
        public IsoCase Case { get; protected set; }

        public SCardProtocol Protocol { get; protected set; }

        public static explicit operator byte[](Apdu apdu) => apdu.ToArray();

        public abstract byte[] ToArray();

        public abstract bool IsValid { get; }
    }
}
