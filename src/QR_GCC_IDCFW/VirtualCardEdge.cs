/*
 * Builds and sends the card commands that Field and Photo use: selecting the application and an
 * object in it, reading the object's two-byte length, its tag-length list and chunks of its value.
 * Each command runs in its own BeginTransaction/EndTransaction pair on the CardNative passed in,
 * leaving the card connected. When a reply's SW1 is 0x61, the reading methods send GET RESPONSE
 * for SW2 bytes and return that data instead. Two byte helpers split an offset into parameter
 * bytes and rebuild a 16-bit value.
 */
using System;

using GemCard;
namespace QR_GCC_IDCFW
{
    class VirtualCardEdge
    {
        private const int OFFSET_START = 3;

        public VirtualCardEdge()
        {

        }

        /// <summary>
        /// ISO 7816 SELECT by name (INS A4, P1 04) with a fixed seven-byte identifier; the reply is
        /// not examined, so a failed select shows only in later reads.
        /// </summary>
        public void SelectApplet(CardNative CardHandler, string s)
        {
            byte Class = 0;//Class
            byte Ins = 0xA4;//ins
            byte P1 = 0x04;//p1
            byte P2 = 0x00;//p2
            byte[] apduData = new byte[7] { 0xA0, 0x00, 0x00, 0x01, 0x16, 0x00, 0x00 };
            try
            {                
                CardHandler.BeginTransaction();
                APDUCommand cmd = new APDUCommand(Class, Ins, P1, P2, apduData, 7);
               CardHandler.Transmit(cmd);
                CardHandler.EndTransaction(DISCONNECT.Leave);
            }
            catch (NullReferenceException) { throw; }
        }

        /// <summary>
        /// Select by two-byte identifier (P1 02); a name outside the five cases leaves apduData
        /// null while Lc stays 2.
        /// </summary>
        public void SelectObject(CardNative CardHandler, string ObjectName)
        {
            byte Class = 0;//Class
            byte Ins = 0xA4;//ins
            byte P1 = 0x02;//p1
            byte P2 = 0x00;//p2
            byte[] apduData = null;
            switch (ObjectName)
            {
                case "Generic Container":
                    apduData = new byte[2] { 0x00, 0x00 };
                    break;
                case "Photo":
                    apduData = new byte[2] { 0x00, 0x01 };
                    break;
                case "Signature":
                    apduData = new byte[2] { 0x00, 0x02 };
                    break;
                case "Iris":
                    apduData = new byte[2] { 0x00, 0x03 };
                    break;
                case "CPLC":
                    apduData = new byte[2] { 0x9F, 0x7F };
                    break;
            }
            try
            {
                CardHandler.BeginTransaction();                
                APDUCommand cmd = new APDUCommand(Class, Ins, P1, P2, apduData, 2);
                CardHandler.Transmit( cmd);
                CardHandler.EndTransaction(DISCONNECT.Leave);
            }
            catch (NullReferenceException) { throw; }
        }

        /// <summary>
        /// Reads from offset zero, expecting 0x3C (60) bytes. Arguments are positional, so the card
        /// receives 0x80 as class byte, 0x52 as instruction, then P2 and R as the parameter bytes;
        /// the local names do not follow those roles.
        /// </summary>
        public byte[] ReadBuffer(CardNative CardHandler, BufferType bType)
        {
            byte Class = 0; byte Ins = 0x80; byte P1 = 0x52; byte P2 = 0x00; byte R = 0x00; byte readBytesLength = 0x3C;

            byte[] apduData;

            // The first data byte carries the buffer type: 0x01 for TagLength, 0x02 for Value.
            if (bType == BufferType.TagLength) { P2 = 0x00; R = 0x02; Class = 0x01; }
            else { P2 = 0x00; R = 0x02; Class = 0x02; }
            CardHandler.BeginTransaction();
               
            apduData = new byte[2] { Class, 0x3C };
            //Sending the APDU command Logic
            APDUCommand cmd = new APDUCommand(Ins, P1, P2, R, apduData, readBytesLength);
            APDUResponse resp = CardHandler.Transmit(cmd);
            CardHandler.EndTransaction(DISCONNECT.Leave);

                return resp.Data;
        }

        public byte[] ReadBuffer(CardNative CardHandler, BufferType bType, Int16 Offset, byte readBytesLength)
        {
            byte Class = 0;
            byte Ins = 0x80;
            byte P1 = 0x52;
            byte P2 = 0x00;
            byte R = 0x00;
            byte readLength = readBytesLength;
            byte[] apduData;

            if (bType == BufferType.TagLength) { P2 = 0x00; R = 0x00; Class = 0x01; }
            else { P2 = 0x00; R = 0x00; Class = 0x02; }

            // Replaces the P2 and R set above with Offset's high and low bytes, which become the
            // two parameter bytes.
            getMSB_LSB(Offset, out P2, out R);
            CardHandler.BeginTransaction();
            apduData = new byte[2] { Class, readBytesLength };
            //Sending the APDU command Logic
            APDUCommand cmd = new APDUCommand(Ins, P1, P2, R, apduData, readLength);
            APDUResponse resp = CardHandler.Transmit(cmd);
            CardHandler.EndTransaction(DISCONNECT.Leave);

            return resp.Data;
        }
        public string ReadValue(int tag)
        {
            return "gsdg";
        }

        public int ReadTagLength(int tag)
        {
            return 0;
        }

        public int getTagOffset(int tag)
        {
            return 0;
        }

        /// <summary>
        /// Parameter bytes 00 02 start the read two bytes into the buffer and data byte 0x01 picks
        /// the tag-length buffer; ExpectedLength is cut to its low byte, so 256 would become 0.
        /// Callers pass the container length minus 2.
        /// </summary>
        public byte[] ReadTLBuffer(CardNative CardHandler, short ExpectedLength)
        {            
            byte INS_READ_BUFFER = 0X80;//hard coded --> card instruction
            byte INS_BUFFER_CODE = 0X52;
            byte P2 = 2;//buffer offset
            byte[] apdu2Data = new byte[2] { 0x01, (byte)ExpectedLength  };
            byte P1 = 0X00;//buffer offset         
            CardHandler.BeginTransaction();
            APDUCommand ReadCommand = new APDUCommand(INS_READ_BUFFER, INS_BUFFER_CODE, P1, P2, apdu2Data, (byte)ExpectedLength);
            APDUResponse AResponse = CardHandler.Transmit(ReadCommand);
            CardHandler.EndTransaction(DISCONNECT.Leave);

            // SW1 0x61 is the ISO 7816 signal that SW2 more bytes wait; GET RESPONSE (INS C0)
            // fetches them and that data replaces the first reply.
            if (AResponse.SW1 == 0x61)//we have more data
            {
                CardHandler.BeginTransaction();
                //Creating the APDU command and then send it to the card edge
                APDUCommand GetResponseAPDU = new APDUCommand(0x00, 0xC0, 0x00, 0, null, AResponse.SW2);
                APDUResponse GetResponsedAPDU = CardHandler.Transmit(GetResponseAPDU);
                CardHandler.EndTransaction(DISCONNECT.Leave);
                return GetResponsedAPDU.Data;
            }
            else
                return AResponse.Data;            
        }

        /// <summary>
        /// this method to read rest of buffer apdu has fixzed p1 and p2
        /// </summary>       
        public byte[] ReadVBuffer(CardNative CardHandler, Int16 Offset, byte readBytesLength)
        {
            byte Class = 0;                             //Instruction Class
            byte Ins = 0x80;                            //Instruction Code
            byte P1 = 0x52;                             //P1
            byte P2 = 0x00;                             //P2
            byte R = 0x00;
            // A byte count caps one call at 255 bytes, which is why Photo splits longer values
            // into 255-byte reads.
            byte[] apdu2Data = new byte[2] { 0x02, readBytesLength };
            // High byte to P2, low byte to R; offset 300 gives 0x01 and 0x2C.
            getMSB_LSB(Offset, out P2, out R);
            CardHandler.BeginTransaction();
            
            //Sending the APDU command Logic
            APDUCommand cmd = new APDUCommand(Ins, P1, P2, R, apdu2Data, readBytesLength);
            APDUResponse resp = CardHandler.Transmit(cmd);
            CardHandler.EndTransaction(DISCONNECT.Leave);

            if (resp.SW1 == 0x61)//we have more data
            {
                CardHandler.BeginTransaction();
                //Creating the APDU command and then send it to the card edge
                APDUCommand GetResponseAPDU = new APDUCommand(0x00, 0xC0, 0x00, 0, null, resp.SW2);
                APDUResponse GetResponsedAPDU = CardHandler.Transmit(GetResponseAPDU);
                CardHandler.EndTransaction(DISCONNECT.Leave);

                return GetResponsedAPDU.Data;
            }
            else
            {
                return resp.Data;
            }
        }


        /// <summary>
        /// Read the length of a specific Element in the generic container such as photo of Value (either respectivly)
        /// </summary>
        /// <param name="CardHandler">Card Connection to be used</param>
        /// <param name="BufferType">Buffer type TagLength (0), Value (1) </param>
        /// <returns></returns>
        public Int16 ReadBufferLength(CardNative CardHandler, byte BufferType)
        {
            byte Class = 0;                             //Instruction Class
            byte Ins = 0x80;                            //Instruction Code
            byte P1 = 0x52;                             //P1
            byte P2 = 0x00;                             //P2
            byte R = 0x00;                              //Reserved, must be 00 now
            // The buffer-type byte (Field and Photo pass Value, 1) followed by 0x02, the number of
            // length bytes expected back.
            byte[] apdu2Data = new byte[2] { BufferType, 0x02 };

            CardHandler.BeginTransaction();
            //Creating the APDU command and then send it to the card edge
            APDUCommand ReadCommand = new APDUCommand(Ins, P1, P2, R, apdu2Data, 0x02);
            APDUResponse AResponse = CardHandler.Transmit(ReadCommand);
            CardHandler.EndTransaction(DISCONNECT.Leave);

            if (AResponse.SW1 == 0x61)//we have more data
            {
                CardHandler.BeginTransaction();
                //Creating the APDU command and then send it to the card edge
                APDUCommand GetResponseAPDU = new APDUCommand(0x00, 0xC0, 0x00, 0, null, AResponse.SW2);
                APDUResponse GetResponsedAPDU = CardHandler.Transmit(GetResponseAPDU);
                CardHandler.EndTransaction(DISCONNECT.Leave);

                // The reply is low byte first: data {0x2C, 0x01} gives 0x01 × 256 + 0x2C = 300.
                // Fewer than two data bytes throw IndexOutOfRangeException.
                return getValueFromMSB_LSB(GetResponsedAPDU.Data[1], GetResponsedAPDU.Data[0]);
            }
            else
            {
                return getValueFromMSB_LSB(AResponse.Data[1], AResponse.Data[0]);
            }
        }

        /// <summary>
        /// Computes MSB × 256 + LSB, e.g. (0x01, 0x2C) gives 300. The cast to Int16 wraps for an
        /// MSB of 0x80 or more, so (0x80, 0x00) gives -32768.
        /// </summary>
        public Int16 getValueFromMSB_LSB(byte MSB, byte LSB)
        {
            Int16 MSByte = Convert.ToInt16(MSB);Int16 LSByte = Convert.ToInt16(LSB);
            if (MSByte == 0)
                return LSByte;
            else
                return (Int16)((MSB * 256) + LSByte);
        }

        /// <summary>
        /// Splits Offset via its base-2 text: up to eight digits puts the whole value in P2 with P1
        /// zero; longer text sends the leading digits to P1 and the last eight to P2. E.g. 300 is
        /// "100101100", nine digits, so P1 = 1 and P2 = 44, and 1 × 256 + 44 = 300.
        /// </summary>
        public void getMSB_LSB(Int16 Offset, out byte P1, out byte P2)
        {
            int BITS_TO_SHIFT = 8;

            int splitIndex = 0;

            string NewOffset = Convert.ToString(Offset, 2);

            if (NewOffset.Length <= BITS_TO_SHIFT)
            {
                P1 = 0;
                P2 = (byte)Offset;

                return;
            }
            else
            {
                splitIndex = (NewOffset.Length - BITS_TO_SHIFT);

                P1 = Convert.ToByte(NewOffset.Substring(0, splitIndex), 2);
                P2 = Convert.ToByte(NewOffset.Substring(splitIndex, BITS_TO_SHIFT), 2);
            }
        }

        /// <summary>
        /// this enum represents buffer types
        /// </summary>
        public enum BufferType
        {
            /// <summary>
            /// These values go straight into ReadBufferLength's first data byte, whereas the
            /// ReadBuffer overloads turn them into 0x01 and 0x02.
            /// </summary>
            TagLength = 0,
            Value = 1
        }


    }
}
