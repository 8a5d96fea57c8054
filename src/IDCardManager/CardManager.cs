/*
 * Turns PC/SC reader events into the manager's own card events and reads a card into
 * SmartcardData. InitializesSCReaderLibrary has to run before EnableSmartcardEvents, because the
 * monitor is built on Context and takes its reader list from it. Monitor events reach
 * OnCardInserted with the reader name and the ATR as hex text, or reach OnCardRemovedEvent with
 * the reader name. A read replaces SmartcardData, authenticates through QR_GCC_IDC, copies the
 * sections the flags ask for and then disconnects; a failure returns false and leaves the reason
 * in ErrorDescription.
 */
using System;
using GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib;
using GALBENO.SELRODEX.Smartcard.Data;
using GALBENO.SELRODEX.Smartcard.IDCardManager.COM;
using QR_GCC_IDCFW;

namespace GALBENO.SELRODEX.Smartcard.IDCardManager
{
    /// <summary>
    /// Raises card events for every connected reader and reads a known card into SmartcardData.
    /// </summary>
    public class CardManager
    {
        /// <summary>
        /// Set by InitializesSCReaderLibrary; EnableSmartcardEvents passes it to the monitor and
        /// asks it for the reader names, so it must be set first.
        /// </summary>
        private SCardContext Context;
        /// <summary>
        /// Created anew by each EnableSmartcardEvents call.
        /// </summary>
        private SCardMonitor Monitor;

        public event CardInsertedEventHandler OnCardInserted;
        public event OnCardRemovedEventHandler OnCardRemovedEvent;

        public bool ToIncludePersonalInfo { get; set; }
        public bool ToIncludeEmploymentInfo { get; set; }
        public bool ToIncludeAddressInfo { get; set; }
        public bool ToIncludePassportInfo { get; set; }
        public bool ToIncludeDisabilityInfo { get; set; }
        public bool ToIncludePhoto { get; set; }
        public bool ToIncludeSignature { get; set; }
        public bool ToIncludeBiometricSupportInfo { get; set; }

        /// <summary>
        /// The last read's result, never null: a failed read leaves its reason in ErrorDescription.
        /// </summary>
        public SmartcardData SmartcardData { get; private set; } = new SmartcardData();

        public void InitializesSCReaderLibrary()
        {
            Context = new SCardContext();
            Context.Establish(SCardScope.System);
        }

        /// <summary>
        /// Watches every connected reader: a card already in a reader, and each card inserted
        /// later, raises OnCardInserted; a removal raises OnCardRemovedEvent.
        /// </summary>
        public void EnableSmartcardEvents()
        {
            Monitor = new SCardMonitor(Context, SCardScope.System, false);
            // Initialized reports each reader's state when monitoring starts, which catches a card
            // that is already present; readers that are empty then wait for CardInserted.
            Monitor.Initialized += (sender, e) => { if (e.State.HasFlag(SCRState.Present)) CardInserted(e); };
            Monitor.CardInserted += (sender, e) => CardInserted(e);
            Monitor.CardRemoved += (sender, e) => OnCardRemovedEvent?.Invoke(e.ReaderName);
            // Only the readers connected at this moment are passed in; a reader plugged in later
            // is not in this list.
            Monitor.Start(Context.GetReaders());
        }

        private void CardInserted(CardStatusEventArgs e)
        {
            // The ATR bytes become upper-case hex text, so {0x3B, 0x02, 0x14, 0x50} gives
            // "3B021450".
            OnCardInserted?.Invoke(e.ReaderName, SCardHelper.ConvertToString(e.Atr, 0, e.Atr.Length));
        }

        /// <summary>
        /// Reads the card with QR_GCC_IDC. The card has no address, employment, passport,
        /// disability, signature or biometric section, so those flags read nothing.
        /// </summary>
        public bool ReadKnownInsertedCardFromReader(string readerName, string atr)
        {
            // Replaced before any card access, so a failed read never shows the previous card's
            // fields.
            SmartcardData = new SmartcardData();
            try
            {
                QR_GCC_IDC Card = new QR_GCC_IDC();
                bool Authenticated = Card.QRAuthenticateandConnect();
                // The inner try makes QRDisconnect run after the connect attempt in every case: on
                // the early return for a failed authentication and on an exception from either
                // read.
                try
                {
                    if (!Authenticated)
                    {
                        SmartcardData.ErrorDescription = "The card could not be authenticated";
                        return false;
                    }
                    if (ToIncludePersonalInfo)
                    {
                        BgrphData Data = Card.QRReadBgrphData();
                        SmartcardData.IdNumber = Data.QID_En;
                        SmartcardData.CardSerialNumber = Data.CSN;
                        SmartcardData.EnglishFullName = Data.Name_En;
                        SmartcardData.ArabicFullName = Data.Name_Ar;
                        SmartcardData.NationalityEnglish = Data.Nationality_En;
                        SmartcardData.NationalityArabic = Data.Nationality_Ar;
                        SmartcardData.DateOfBirth = Data.DateOfBirth;
                        SmartcardData.CardExpiryDate = Data.DateOfExpiry;
                        SmartcardData.PlaceOfBirthEnglish = Data.PlaceOfBirth_En;
                        SmartcardData.PlaceOfBirthArabic = Data.PlaceOfBirth_Ar;
                        SmartcardData.Sex = Data.Sex;
                    }
                    // The portrait is read by a call of its own, so it can be read without the
                    // biographical data and the other way round.
                    if (ToIncludePhoto)
                        SmartcardData.Photo = Card.QRReadPortrait();
                }
                finally
                {
                    Card.QRDisconnect();
                }
                // Reached only after the finally block has disconnected.
                return true;
            }
            catch (Exception Ex)
            {
                // Exceptions from construction, authentication, reading or disconnecting all end
                // here; fields copied before the failure stay in SmartcardData.
                SmartcardData.ErrorDescription = Ex.Message;
                return false;
            }
        }
    }
}
