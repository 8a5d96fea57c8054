/*
 * Reads smartcards over PC/SC in two ways. Start picks one reader by index or name and runs a card
 * monitor whose insertion and initialization events trigger a read.
 * ReadSmartcard(SCardReadOptions) reads the card already in the chosen reader on demand. Both
 * paths read through a CardManager, store its result in SCData, and send each outcome through
 * OnSCardProgressReport tagged "Event", "Data" or "Error", together with the caller's
 * WebSocketContext. Every reader list or status query opens and releases its own short-lived
 * SCardContext, and a monitor-driven read closes the monitor when it finishes, so Start must be
 * called again before another card is read automatically.
 */
using log4net;
using Newtonsoft.Json;
using GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib;
using GALBENO.GOV.SELRODEX.Smartcard.SDK.SCardRead.Validation;
using GALBENO.SELRODEX.Smartcard.Data;
using GALBENO.SELRODEX.Smartcard.IDCardManager;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.SCardRead
{
    public class SCardMonitorClass
    {
        /// <summary>
        /// EventType is "Event", "Data" or "Error". EventString names the occurrence
        /// (CardMonitorStarted, CardInserted, CardRemoved, CardMonitorCancelled, ReadCard,
        /// GetReaderNames) or is empty. Arguments is a reader name, message, SmartcardData, XML
        /// string or reader array, depending on the report. WebSocketContext is handed back
        /// unchanged.
        /// </summary>
        public delegate void SCardReportEventHandler(string EventType, string EventString, object Arguments, object WebSocketContext);

        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Generic text used both as SCData.ErrorDescription and as the reported message when a
        /// read fails without a more specific reason.
        /// </summary>
        private static string UNEXPECTED_ERROR = "Unexpected error occurred during card reading";

        /// <summary>
        /// Holds the result of the most recent read, even a failed one; in
        /// ReadSmartcard(SCardReadOptions) the error paths store the manager's data with
        /// ErrorDescription filled in.
        /// </summary>
        public SmartcardData SCData;

        /// <summary>
        /// Stop and Close cancel and dispose the monitor but leave this reference set, so Start
        /// checks its Monitoring flag rather than null alone.
        /// </summary>
        private SCardMonitor CardMonitor;
        /// <summary>
        /// The on-demand ReadSmartcard replaces these options with its argument, and Start and
        /// GetReaderNameFromOption may rewrite ReaderIndex from -1 to 0.
        /// </summary>
        public SCardReadOptions CardReadOptions;

        /// <summary>
        /// When false, insertion and initialization are only reported or logged and no read is
        /// attempted.
        /// </summary>
        public bool ReadCardAfterDetection = true;

        public event SCardReportEventHandler OnSCardProgressReport;

        /// <summary>
        /// Opaque value passed back with every report; this class never reads it.
        /// </summary>
        public object WebSocketContext;

        public SCardMonitorClass()
        {
            CardReadOptions = new SCardReadOptions();
        }

        public SCardMonitorClass(SCardReadOptions tCardReadOptions)
        {
            CardReadOptions = tCardReadOptions;
        }

        /// <summary>
        /// Start watching the card readers for Cards
        /// </summary>
        public void Start()
        {
            try
            {
                if (CardMonitor != null && CardMonitor.Monitoring)
                {
                    // Reported without ReturnErrorData, whose Close would end the running monitor.
                    if (OnSCardProgressReport != null)
                        OnSCardProgressReport("Error", "", "Card monitoring service is already runing", WebSocketContext);
                    return;
                }

                // Only one reader is ever monitored; the slot stays null until a reader is chosen,
                // which the name-search check below relies on.
                string[] ReadersToWatch = new string[1];

                //Select the reader
                string[] ReaderList;
                // Index -1 with a blank name means no choice and maps to the first reader. With
                // index -1 and a name, the name search is used; any index of 0 or more wins over a
                // name.
                if (CardReadOptions.ReaderIndex.Equals((short)-1) && String.IsNullOrEmpty(CardReadOptions.ReaderName.Trim()))
                {
                    log.InfoFormat("No ReaderIndex & Name specified, system will consider default reader");
                    CardReadOptions.ReaderIndex = 0;
                }

                ReaderList = null;
                // Throwaway system-scope context used only to list readers; the monitor gets its
                // own context below.
                using (SCardContext Context = new SCardContext())
                {
                    Context.Establish(SCardScope.System);
                    ReaderList = Context.GetReaders();
                    Context.Release();
                }

                if (CardReadOptions.ReaderIndex >= 0)
                {
                    if (ReaderList.Length.Equals(0))
                    {
                        log.InfoFormat("Smartcard reader is not connected");
                        ReturnErrorData("Smartcard reader is not connected");
                        return;
                    }

                    // Example: with two readers, an index of 2 or more fails here; unlike
                    // GetReaderNameFromOption, Start does not fall back to the first reader.
                    if (CardReadOptions.ReaderIndex > ReaderList.Length - 1)
                    {
                        log.InfoFormat("Invalid Smartcard reader index specified");
                        ReturnErrorData("Invalid Smartcard reader index specified");
                        return;
                    }

                    ReadersToWatch[0] = ReaderList[CardReadOptions.ReaderIndex].Trim();
                }
                else
                {
                    foreach (string sReader in ReaderList)
                    {
                        // Both sides are trimmed and compared exactly, case included; the stored
                        // name is the untrimmed list entry.
                        if (sReader.Trim().Equals(CardReadOptions.ReaderName.Trim()))
                        {
                            ReadersToWatch[0] = sReader;
                            break;
                        }
                    }
                    // Still null means no connected reader matched the name.
                    if (String.IsNullOrEmpty(ReadersToWatch[0]))
                    {
                        log.InfoFormat("Specified reader is not connected");
                        ReturnErrorData("Specified reader is not connected");
                        return;
                    }
                }

                // Monitor the reader for card changes
                CardMonitor = new SCardMonitor(new SCardContext(), SCardScope.System, true);
                CardMonitor.CardInserted += new CardInsertedEvent(CardMonitor_CardInserted);
                CardMonitor.Initialized += new CardInitializedEvent(CardMonitor_Initialized);
                CardMonitor.CardRemoved += new CardRemovedEvent(CardMonitor_CardRemoved);
                CardMonitor.Start(ReadersToWatch);
                log.InfoFormat("Started monitoring readers : {0}", String.Join(",", ReadersToWatch));

                if (OnSCardProgressReport != null)
                    OnSCardProgressReport("Event", "CardMonitorStarted", String.Join(",", ReadersToWatch), WebSocketContext);
            }
            catch (Exception Ex)
            {
                log.ErrorFormat("Error in reader Monitoring : {0}", Ex);
                ReturnErrorData(Ex.Message);
            }
        }

        private void CardMonitor_CardRemoved(object sender, CardStatusEventArgs e)
        {
            log.InfoFormat("CardMonitor_CardRemoved : {0}", e.ReaderName);

            if (OnSCardProgressReport != null)
                OnSCardProgressReport("Event", "CardRemoved", e.ReaderName.Trim(), WebSocketContext);
        }

        /// <summary>
        /// Every error report made here also closes the monitor, so a failure in Start or in an
        /// event-driven read ends monitoring.
        /// </summary>
        private void ReturnErrorData(string ErrorDesc)
        {
            if (OnSCardProgressReport != null)
                OnSCardProgressReport("Error", "", ErrorDesc, WebSocketContext);

            Close();
        }

        /// <summary>
        /// Stop Watching the card Readers for Card change
        /// </summary>
        public void Stop()
        {
            log.InfoFormat("Stop Card Monitor");

            if (CardMonitor != null)
            {
                // Names are captured before Cancel and Dispose so the cancellation report can
                // still list them; a null list is reported as an empty string.
                string[] MonitorReader = CardMonitor.ReaderNames;
                CardMonitor.Cancel();
                CardMonitor.Dispose();
                if (OnSCardProgressReport != null)
                    OnSCardProgressReport("Event", "CardMonitorCancelled", String.Join(",", MonitorReader ?? new string[] { }), WebSocketContext);
            }
            else
            {
                // Calling Stop before any Start reports an error instead of an event.
                if (OnSCardProgressReport != null)
                    OnSCardProgressReport("Error", "CardMonitorCancelled", "No monitor event found", WebSocketContext);
            }
        }

        /// <summary>
        /// Release the SCardMonitor
        /// </summary>
        public void Close()
        {
            log.InfoFormat("Closing");

            // Without a monitor Close does nothing and, unlike Stop, sends no report.
            if (CardMonitor != null)
            {
                CardMonitor.Cancel();
                CardMonitor.Dispose();
            }
        }

        /// <summary>
        /// Read the card present in the card reader
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReadSmartcard(object sender, CardStatusEventArgs e)
        {
            // Monitor-driven read: every data group except biometric support is included, whatever
            // CardReadOptions requests.
            CardManager Manager = new CardManager();

            Manager.ToIncludeAddressInfo = true;
            Manager.ToIncludeEmploymentInfo = true;
            Manager.ToIncludePassportInfo = true;
            Manager.ToIncludePersonalInfo = true;
            Manager.ToIncludePhoto = true;
            Manager.ToIncludeSignature = true;
            Manager.ToIncludeDisabilityInfo = true;
            Manager.ToIncludeBiometricSupportInfo = false;
            // The ATR comes from the event as bytes and is converted to the string form
            // CardManager takes, so no extra status query is needed.
            bool Result = Manager.ReadKnownInsertedCardFromReader(e.ReaderName, SCardHelper.ConvertToString(e.Atr, 0, e.Atr.Length));
            // A failed read reports an error and closes the monitor, yet SCData below still takes
            // the manager's data.
            if (!Result)
            {
                log.ErrorFormat("Error in Readcard : {0}", Result);
                ReturnErrorData("Error in Reading Smartcard");
            }
            SCData = Manager.SmartcardData;
            if (Result && OnSCardProgressReport != null)
                OnSCardProgressReport("Data", "ReadCard", SCData, WebSocketContext);
            // Closes the monitor after every read, successful or not, so each Start serves one
            // card.
            Close();
        }

        /// <summary>
        /// Chooses the reader for on-demand reads. A non-empty ReaderName is returned trimmed
        /// without checking that it is connected; otherwise index -1 becomes 0 and an index past
        /// the end falls back to the first reader. Example: readers [A, B] with index 5 returns A.
        /// Failures other than PCSCException come back as a generic Exception, whose message the
        /// caller reports.
        /// </summary>
        private string GetReaderNameFromOption()
        {
            try
            {
                log.DebugFormat("CardReadOptions={0}", JsonConvert.SerializeObject(CardReadOptions, Newtonsoft.Json.Formatting.Indented));
                if (!String.IsNullOrEmpty(CardReadOptions.ReaderName))
                    return CardReadOptions.ReaderName.Trim();

                if (CardReadOptions.ReaderIndex.Equals((short)-1))
                {
                    CardReadOptions.ReaderIndex = 0;
                }

                string[] ReaderList = null;
                using (SCardContext Context = new SCardContext())
                {
                    Context.Establish(SCardScope.System);
                    ReaderList = Context.GetReaders();
                    Context.Release();
                }
                // No readers is raised as a PC/SC error so the caller reports it like any other
                // reader error.
                if (ReaderList.Length.Equals(0))
                    throw new PCSCException(SCardError.NoReadersAvailable);

                if (CardReadOptions.ReaderIndex >= ReaderList.Length)
                    return ReaderList[0];

                return ReaderList[CardReadOptions.ReaderIndex];
            }
            catch (PCSCException Ex)
            {
                log.Error(Ex);
                throw new PCSCException(Ex.SCardError);
            }
            catch (Exception Ex)
            {
                log.Error(Ex);
                throw new Exception("Unexpected error occurred during operation");
            }
        }

        public string GetSCDataXMLString()
        {
            XmlDocument XMLDoc = new XmlDocument();
            // Serializes by SCData's runtime type, so SCData must have been set by an earlier
            // read.
            XmlSerializer SerializerObj = new XmlSerializer(SCData.GetType());

            using (MemoryStream Stream = new MemoryStream())
            {
                SerializerObj.Serialize(Stream, SCData);
                // Rewinds so XmlDocument.Load reads the serialized bytes from the start; at the
                // end position it would find no content.
                Stream.Position = 0;

                XMLDoc.Load(Stream);
                return XMLDoc.InnerXml;
            }
        }
        /// <summary>
        /// This function is used to read the card when application is started with 
        /// cardmonitorfunction not run.
        /// </summary>
        /// <param name="ReadOptions"></param>
        public void ReadSmartcard(SCardReadOptions ReadOptions)
        {
            CardManager Manager = new CardManager();

            // The caller's options object is stored and the defaults below are written into it, so
            // the caller sees those changes.
            CardReadOptions = ReadOptions;
            // An options object that requests no data group is treated as a request for a full
            // read.
            if (!ReadOptions.ReadCardInfo && !ReadOptions.ReadPersonalInfo && !ReadOptions.ReadBiometrics
                && !ReadOptions.ReadAddressDetails && !ReadOptions.ReadEmploymentInfo && !ReadOptions.ReadImmigrationDetails
                && !ReadOptions.ReadTrafficDetails)
            {
                ReadOptions.ReadCardInfo = true;
                ReadOptions.ReadPersonalInfo = true;
                ReadOptions.ReadBiometrics = true;
                ReadOptions.ReadAddressDetails = true;
                ReadOptions.ReadEmploymentInfo = true;
                ReadOptions.ReadImmigrationDetails = true;
                ReadOptions.ReadTrafficDetails = true;
            }

            Manager.ToIncludeAddressInfo = ReadOptions.ReadAddressDetails;
            Manager.ToIncludeEmploymentInfo = ReadOptions.ReadEmploymentInfo;
            Manager.ToIncludePassportInfo = ReadOptions.ReadImmigrationDetails;
            Manager.ToIncludePersonalInfo = ReadOptions.ReadPersonalInfo;
            // ReadBiometrics drives both photo and signature, and ReadImmigrationDetails drives
            // both passport and disability data; ReadCardInfo and ReadTrafficDetails set no
            // manager flag here.
            Manager.ToIncludePhoto = ReadOptions.ReadBiometrics;
            Manager.ToIncludeSignature = ReadOptions.ReadBiometrics;
            Manager.ToIncludeDisabilityInfo = ReadOptions.ReadImmigrationDetails;
            Manager.ToIncludeBiometricSupportInfo = false;

            string ReaderName = string.Empty;
            // Each failure below logs, stores the manager's data with ErrorDescription in SCData,
            // reports through ReturnErrorData, which also closes any monitor, and stops.
            try
            {
                ReaderName = GetReaderNameFromOption();
                log.InfoFormat("Selected reader : {0}", ReaderName);
            }
            catch (PCSCException Ex)
            {
                log.ErrorFormat("Error in Readcard : {0}", Ex);
                Manager.SmartcardData.ErrorDescription = Ex.Message;
                SCData = Manager.SmartcardData;
                ReturnErrorData(Ex.Message);
                return;
            }
            catch (Exception Ex)
            {
                log.ErrorFormat("Error in Readcard : {0}", Ex);
                Manager.SmartcardData.ErrorDescription = Ex.Message;
                SCData = Manager.SmartcardData;
                ReturnErrorData(Ex.Message);
                return;
            }

            string ATR = string.Empty;
            try
            {
                // A card-less reader surfaces as a RemovedCard PCSCException; other errors make
                // GetATR return null, which the blank check below catches.
                ATR = GetATR(ReaderName);
            }
            catch (PCSCException Ex)
            {
                log.ErrorFormat("Error in ATR : {0}", Ex);
                Manager.SmartcardData.ErrorDescription = Ex.Message;
                SCData = Manager.SmartcardData;
                ReturnErrorData(Ex.Message);
                return;
            }
            catch (Exception Ex)
            {
                log.ErrorFormat("Error in ATR : {0}", Ex);
                Manager.SmartcardData.ErrorDescription = Ex.Message;
                SCData = Manager.SmartcardData;
                ReturnErrorData(Ex.Message);
                return;
            }

            // The generic description is stored in SCData, but the reported text is a different
            // message.
            if (string.IsNullOrWhiteSpace(ATR))
            {
                log.ErrorFormat("Error in ATR : Empty");
                Manager.SmartcardData.ErrorDescription = UNEXPECTED_ERROR;
                SCData = Manager.SmartcardData;
                ReturnErrorData("Error in Reading Card");
                return;
            }
            //Read the card in the card reader
            try
            {
                bool Result = Manager.ReadKnownInsertedCardFromReader(ReaderName, ATR);
                SCData = Manager.SmartcardData;
                //Add Card Validation details also to the result here.
                if (ReadOptions.ValidateCard)
                {
                    // Validation runs whether or not Result is true; its status string is added to
                    // MiscellaneousTextData under CardVerificationStatus, and any exception it
                    // raises goes to the catch below.
                    string ValidationResult = GetCardActiveStatus(SCData.CardSerialNumber, SCData.IdNumber);
                    SCData.MiscellaneousTextData.Add("CardVerificationStatus", ValidationResult);
                }

                // Without a subscriber nothing is reported, but SCData still holds the outcome.
                if (OnSCardProgressReport != null)
                {
                    if (Result)
                    {
                        // Only the exact trimmed value "XML" sends the serialized string; any
                        // other value sends the SmartcardData object.
                        if (ReadOptions.OutputFormat.Trim().Equals("XML"))
                        {
                            if (OnSCardProgressReport != null)
                                OnSCardProgressReport("Data", "ReadCard", GetSCDataXMLString(), WebSocketContext);
                        }
                        else
                        {
                            if (OnSCardProgressReport != null)
                                OnSCardProgressReport("Data", "ReadCard", SCData, WebSocketContext);
                        }
                    }
                    else
                    {
                        Manager.SmartcardData.ErrorDescription = UNEXPECTED_ERROR;
                        SCData = Manager.SmartcardData;
                        if (OnSCardProgressReport != null)
                            OnSCardProgressReport("Error", "ReadCard", UNEXPECTED_ERROR, WebSocketContext);
                    }
                }
            }
            catch (Exception Ex)
            {
                // Failures here are reported directly rather than through ReturnErrorData, so a
                // running monitor is not closed.
                log.ErrorFormat("Error in Readcard : {0}", Ex);
                Manager.SmartcardData.ErrorDescription = UNEXPECTED_ERROR;
                SCData = Manager.SmartcardData;
                if (OnSCardProgressReport != null)
                    OnSCardProgressReport("Error", "", UNEXPECTED_ERROR, WebSocketContext);
                return;
            }
        }

        /// <summary>
        /// Function to Card Verification from the BID server and return the card verification status.
        /// option is give to do this in the card reader library
        /// </summary>
        /// <param name="CardSerialNo"></param>
        /// <param name="CPRNo"></param>
        /// <returns></returns>
        private string GetCardActiveStatus(string CardSerialNo, string CPRNo)
        {
            // The server address comes from the CardValidationServerAddress app setting, and a new
            // client is built for each call. If the client returns null, Trim throws and
            // ReadSmartcard's catch reports the generic error.
            BIDCSNValidationClient ValidationClient = new BIDCSNValidationClient(ConfigurationSettings.AppSettings.Get("CardValidationServerAddress").Trim());
            return ValidationClient.VerifyCardStatusEx(CardSerialNo, CPRNo).Trim();
        }

        /// <summary>
        /// Return the ATR of the smartcard inserted in the Reader Selected.
        /// </summary>
        /// <param name="ReaderName"></param>
        /// <returns></returns>
        private string GetATR(string ReaderName)
        {
            try
            {
                SCardReaderState readerState;
                using (SCardContext connection = new SCardContext())
                {
                    connection.Establish(SCardScope.System);
                    readerState = connection.GetReaderStatus(ReaderName);
                    connection.Release();
                }
                // Empty is a bit flag within EventState, so it is tested with a mask.
                if ((readerState.EventState & SCRState.Empty) == SCRState.Empty)
                {
                    log.ErrorFormat("Card Not present in reader: {0}", ReaderName);
                    throw new PCSCException(SCardError.RemovedCard);
                }
                // A null Atr becomes an empty byte array, giving an empty string that
                // ReadSmartcard treats as a read error.
                byte[] atr = readerState.Atr ?? new byte[0];
                return SCardHelper.ConvertToString(atr, 0, atr.Length);
            }
            catch (PCSCException Ex)
            {
                log.ErrorFormat("PCSCException in GetATR({0}): {1}", ReaderName, Ex.Message);
                // PC/SC errors are rethrown with only their error code kept; any other error
                // yields null instead of an exception.
                throw new PCSCException(Ex.SCardError);
            }
            catch (Exception Ex)
            {
                log.ErrorFormat("Error in GetATR({0}): {1}", ReaderName, Ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the connected Readers
        /// </summary>
        /// <returns></returns>
        public string[] GetReaderNames()
        {
            // PC/SC failures while listing are not caught here and reach the caller.
            string[] ReaderList = null;
            using (SCardContext Context = new SCardContext())
            {
                Context.Establish(SCardScope.System);
                ReaderList = Context.GetReaders();
                Context.Release();
            }
            if (OnSCardProgressReport != null)
                OnSCardProgressReport("Data", "GetReaderNames", ReaderList, WebSocketContext);

            return ReaderList;
        }
        /// <summary>
        /// Event function triggered when a card is present in the reader defined
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CardMonitor_CardInserted(object sender, CardStatusEventArgs e)
        {
            log.InfoFormat("CardMonitor_CardInserted : {0}", e.ReaderName);
            // Insertion is reported before any read, so subscribers see CardInserted ahead of the
            // ReadCard result.
            if (OnSCardProgressReport != null)
                OnSCardProgressReport("Event", "CardInserted", e.ReaderName.Trim(), WebSocketContext);

            if (ReadCardAfterDetection == true)
                ReadSmartcard(sender, e);
        }

        /// <summary>
        /// Event function triggered when a card is present in the reader
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CardMonitor_Initialized(object sender, CardStatusEventArgs e)
        {
            log.InfoFormat("CardMonitor_Initialized : {0} {1}", e.ReaderName, e.State);
            // If the state seen on initialization includes Present, the card already in the reader
            // is read as if just inserted; otherwise only the log entry is made.
            if ((e.State & SCRState.Present) == SCRState.Present)
            {
                if (ReadCardAfterDetection == true)
                    ReadSmartcard(sender, e);
            }
        }

        /// <summary>
        /// Destructor to release the object
        /// </summary>
        ~SCardMonitorClass()
        {
            // Runs Close so an abandoned instance still cancels and disposes its monitor.
            Close();
        }
    }
}
