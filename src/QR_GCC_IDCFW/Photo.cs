using System;

using GemCard;
namespace QR_GCC_IDCFW
{
    /// <summary>
    /// Reads one tagged value from a card object, such as the portrait, by walking the object's
    /// tag/length table and then reading the value in pieces.
    /// </summary>
    class Photo
    {
        private CardNative CardHandler;
        private VirtualCardEdge VCard;
        

        public Photo(CardNative cardHandler, string ObjectName)
        {
            VCard = new VirtualCardEdge();
            CardHandler = cardHandler;
            try
            {
                //we need to select applet to be able to selct objects inside it
                VCard.SelectApplet(CardHandler, "gd");//string is not needted any more...
                //after selecting main applet we have to select Generic Container inside it
                VCard.SelectObject(CardHandler, ObjectName);
            }
            catch (NullReferenceException) { throw; }
        }

        public byte[] readPhoto(int tag)
        {            
            // reading generic container length that contains photo,name...etc
            Int16 bufferLength = VCard.ReadBufferLength(CardHandler, (byte)VirtualCardEdge.BufferType.Value);

            // read T L V buffer (TLV structure)
            byte[] buffer = VCard.ReadTLBuffer(CardHandler, (Int16)(bufferLength - 2));
            //   buffer contains all the tags and their length and sita..etc at th begining of the generic container
            //accordingls we have to move our offset and get the end to accurat starting offset

            byte P1, P2 = 0;
            byte[] ValArr = null;
            byte[] tmp1, ResultArr = null;
            Int16 length = 0; 
            Int16 startOffSet = 2;
            Int16 curROffset = 0; 

            bool isFound = false;
            //=================================
            for (int i = 0; i < buffer.Length; i++)
            {
                // The tag's decimal digits are read as hex, so tag 14 is matched against the byte
                // 0x14, not 14.
                if (buffer[i] == Convert.ToInt32(tag.ToString(), 16))
                {
                    // A length byte of 0xFF marks a two-byte length that follows, low byte first,
                    // so FF 2C 01 means 300.
                    if (buffer[++i] == 255)//this is means that the Length is FF or beyound, so there are to go to next byte which is a LSB as 16 bits
                    {
                        P2 = buffer[++i];
                        P1 = buffer[++i];
                        length += VCard.getValueFromMSB_LSB(P1, P2);
                    }

                    else
                    { length = buffer[i]; }
                    isFound = true; break;
                }
                else
                {
                    if (buffer[++i] == 255)//same itemation as when we are looking for the Tag
                    {
                        P2 = buffer[++i];
                        P1 = buffer[++i];
                        // Each tag that does not match moves the start offset past its value. The
                        // offset begins at 2 to step over the length prefix.
                        startOffSet += VCard.getValueFromMSB_LSB(P1, P2);
                    }

                    else
                    { startOffSet += buffer[i]; }
                }
            }

            //=================================
            if (isFound)
            {

                // A value of 255 bytes or fewer is read with one command.
                if (length > 255)//to see if the hole value can fit inside one buffer length or not, which in our case it is FF as APDU per command
                {
                    while (curROffset < length)
                    {
                        // Reads at most 255 bytes per command. The last read fetches only the
                        // remainder, for example 600 bytes is read as 255, 255 and 90.
                        if ((length - curROffset) < 255)
                            ValArr = VCard.ReadVBuffer(CardHandler, startOffSet, (byte)(length - curROffset));
                        else
                            ValArr = VCard.ReadVBuffer(CardHandler, startOffSet, 255);

                        curROffset += 255; 
                        startOffSet += 255;
                        // Appends each piece onto the result built so far, keeping the pieces in
                        // card order.
                        if (ResultArr != null)
                        {
                            tmp1 = new byte[ResultArr.Length];
                            Buffer.BlockCopy(ResultArr, 0, tmp1, 0, ResultArr.Length);

                            ResultArr = new byte[tmp1.Length + ValArr.Length];
                            Buffer.BlockCopy(tmp1, 0, ResultArr, 0, tmp1.Length);
                            Buffer.BlockCopy(ValArr, 0, ResultArr, tmp1.Length, ValArr.Length);
                        }
                        else
                        {
                            ResultArr = new byte[ValArr.Length];
                            Buffer.BlockCopy(ValArr, 0, ResultArr, 0, ValArr.Length);
                        }
                    }
                }
                else
                    ResultArr = VCard.ReadVBuffer(CardHandler, startOffSet, (byte)length);
                return ResultArr;
            }
            else
                return null;
        }


    }
}
