/*
 * Opens a session with an identity card and reads its portrait and personal data.
 * QRAuthenticateandConnect must run first: it sets the shared connection cc by trying each reader
 * in turn, selects an application on the card and sends a random 64-letter challenge, and the
 * status of the follow-up response decides the result. The read methods pass cc to Photo and
 * Field, which select an object and parse its tag-length list, and QRDisconnect releases it.
 */
using System;

using System.Security.Cryptography;
using System.Text;
using GemCard;

namespace QR_GCC_IDCFW
{
    public class QR_GCC_IDC
    {
        /// <summary>
        /// Only QRAuthenticateandConnect assigns this, so the read and disconnect methods called
        /// before it act on a null reference.
        /// </summary>
        CardNative cc;
        #region Public Methods

        public QR_GCC_IDC()
        {
        }

        /// <summary>
        /// this methos starts a communication session with an IDC
        /// </summary>
        /// <returns></returns>
        public bool QRAuthenticateandConnect()
        {
            bool isAuthSuccessed = true;
            // i indexes ReaderList and only moves forward; a reader whose Connect throws is
            // skipped, but a throw from the last reader reaches the caller.
            int i = 0;
            bool isConnectionSuccessful = false;
            cc = new CardNative();
            #region Connecting to the proper reader logic
            //copy the list of available readers names into  a local array
            String[] ReaderList = cc.ListReaders();
            String reader;
            //loop until connected to a proper card reader
            while (i < ReaderList.Length & !isConnectionSuccessful)
            {
                reader = ReaderList[i];
                try
                {
                    cc.Connect(reader, SHARE.Shared, PROTOCOL.T0);
                    i++;
                    isConnectionSuccessful = true;
                }
                catch (NullReferenceException) { if (i == ReaderList.Length - 1) { isAuthSuccessed = false; throw; } else i++; }
                catch (Exception) { if (i == ReaderList.Length - 1) { isAuthSuccessed = false; throw; } else i++; }
            }
            #endregion
            try
            {
                cc.BeginTransaction();
                // ISO 7816 SELECT by name (INS A4, P1 04) with a fixed identifier; its reply is
                // not checked.
                APDUCommand cmd = new APDUCommand(0x00, 0xA4, 0x04, 0x00, new byte[7] { 0xA0, 0x00, 0x00, 0x00, 0x84, 0x00, 0x00 }, 7);
                cc.Transmit(cmd);

                cc.EndTransaction(DISCONNECT.Leave);
                // Letters only, so the ASCII bytes sent below are exactly 64, matching the
                // declared length.
                string sChallenge = RandomString(64, true);
                cc.BeginTransaction();
                APDUCommand cmd1 = new APDUCommand(0xB0, 0x74, 0x00, 0x00, System.Text.Encoding.ASCII.GetBytes(sChallenge), 64);
                APDUResponse resp1 = cc.Transmit(cmd1);
                // GET RESPONSE (INS C0) for the byte count the card gave in SW2; only a final
                // status of 0x9000 keeps the result true.
                APDUCommand cmd2 = new APDUCommand(0x00, 0xC0, 0x00, 0x00, null, resp1.SW2);
                APDUResponse resp2 = cc.Transmit(cmd2);
                cc.EndTransaction(DISCONNECT.Leave);
                if (resp2.Status != 0x9000)
                    isAuthSuccessed = false;
            }
            catch (NullReferenceException) { isAuthSuccessed = false; throw; }
            catch (Exception) { isAuthSuccessed = false;throw; }
            return isAuthSuccessed;
        }
        public void QRDisconnect()
        {
            try
            {
                cc.Disconnect(DISCONNECT.Leave);
            }
            catch (NullReferenceException) { throw; } 
            catch (Exception) { throw; }
        }
        /// <summary>
        /// this methos reads only the portrait form the card 
        /// </summary>
        /// <returns></returns>
        public byte[] QRReadPortrait()
        {
            Photo p = null;
            try
            {
                p = new Photo(cc, "Photo");                
            }
            catch (NullReferenceException) { throw; }
            catch (Exception) { throw; }
            // readPhoto reads the tag's decimal text as hexadecimal, so 14 matches byte 0x14 in
            // the list; a missing tag returns null.
            return p.readPhoto(14);
        }
        /// <summary>
        /// this method reads all the data fetched form card and store them insde BgrphData class
        /// </summary>
        /// <returns></returns>
        public BgrphData QRReadBgrphData()
        {
            Field VCard_GenericContainer = null;
            //connection of all retrived massages from card
            BgrphData bgrphData = null;
            try
            {
                // The constructor selects object 00 00 once; each getValue then re-reads the
                // length and tag list itself.
                VCard_GenericContainer = new Field(cc);
                // Order must follow the BgrphData constructor; missing tags give null fields. Tags
                // 3 and 10 are BCD, so bytes {0x19, 0x85, 0x07, 0x21} become "21-7-1985".
                bgrphData = new BgrphData(
                    VCard_GenericContainer.getValue(2),//QID
                    VCard_GenericContainer.getValue(13),//CSN
                    VCard_GenericContainer.getValue(8),//Name Arabic
                    VCard_GenericContainer.getValue(9),//English
                    VCard_GenericContainer.getValue(6),//Nationality Arabic
                    VCard_GenericContainer.getValue(7),//English
                    VCard_GenericContainer.getValue(10),//DateOfExpiry
                    VCard_GenericContainer.getValue(3),//DateOfBirth
                    VCard_GenericContainer.getValue(4),//PlaceOfBirth Arabic
                    VCard_GenericContainer.getValue(5),//English
                    VCard_GenericContainer.getValue(26)//Sex
                    );
            }
            catch (NullReferenceException) { throw; }
            catch (Exception) { throw; }
            return bgrphData;
        }
        #endregion

        #region Private Methods

        private string RandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] randomByte = new byte[1];
                for (int i = 0; i < size; i++)
                {
                    // Bytes of 234 or more are redrawn because 234 = 9 × 26, so 0–233 spread
                    // evenly over the 26 letters; e.g. 53 gives 65 + 53 % 26 = 66, 'B'.
                    do { random.GetBytes(randomByte); } while (randomByte[0] >= 234);
                    char ch = Convert.ToChar(65 + randomByte[0] % 26);
                    builder.Append(ch);
                }
            }
            if (lowerCase)
                return builder.ToString().ToLower();
            return builder.ToString();
        }
        #endregion
    }
}
