/*
 * Callbacks for a card inserted, with its ATR string, and for a card removed, each keyed by reader
 * name.
 */
namespace GALBENO.SELRODEX.Smartcard.IDCardManager.COM
{
    public delegate void CardInsertedEventHandler(string readerName, string insertedCardATR);

    public delegate void OnCardRemovedEventHandler(string readerName);
}
