using System;

using System.Text;
using GemCard;

namespace QR_GCC_IDCFW
{
    /// <summary>
    /// this class retrives all the required data from card data objects   
    /// </summary>
    class Field
    {
        CardNative CardHandler;
        VirtualCardEdge VCard;

        public Field(CardNative cardHandler)
        {
            VCard = new VirtualCardEdge();
            CardHandler = cardHandler;
        
            try
            {
                //we need to select applet to be able to selct objects inside it
                VCard.SelectApplet(CardHandler,"gd");
                //after selecting main applet we have to select Generic Container inside it
                VCard.SelectObject(CardHandler, "Generic Container");
            }
            catch (NullReferenceException) { throw; }
        }

        //getValue method let data retrivel os taglen length and sit
        public string getValue(int tag)
        {
            // Every call reselects nothing and rereads the whole tag/length table before reading
            // one value.
            string returnResult;

            //now we talking to the actual gernic container, that in our case object 0 and to ddet it length by dfeault
            Int16 bufferLength = VCard.ReadBufferLength(CardHandler, (byte)VirtualCardEdge.BufferType.Value);
            byte[] buffer; 
            //after defining the actual buffer length we moving to reading the actual buffer which contains the TL-strcuture
            buffer = VCard.ReadTLBuffer(CardHandler, (Int16)(bufferLength - 2));  
            //   buffer contains all the tags and their length and sit..etc at th begining of the generic container
            //accordingls we have to move our offset and get the end to accurat starting offset
    
            //defining bytes and byte arrays and terminating bytes
            byte length = 0; Int16 startOffSet = 2;
            bool isFound = false;

            for (int i = 0; i < buffer.Length; i++)
            {
                // In this table each length is a single byte, with no 0xFF long form, unlike
                // Photo.readPhoto.
                if (buffer[i] == Convert.ToInt32(tag.ToString(), 16))
                {
                        length = buffer[++i];
                        isFound = true; break;
                }
                else
                {
                    startOffSet += buffer[++i];
                }     
            }

            //if Tag is found proceed to reading its value beyond itz offset with initial length.

            if (isFound)
            {
                // Values are read in a single command, so the length is limited to 255.
                byte[] buffer2 = VCard.ReadVBuffer(CardHandler, startOffSet, length);

                if (buffer2 != null)
                { 
                    //now based on the encoding type of the data that printed on card 
                    returnResult = decodeViewable(getEncoding(tag), buffer2);
                }
                else
                { return null; }                
            }
            else
                return null;


            return returnResult;
        }

        /// <summary>
        /// Maps a tag number to the way its value is decoded. Unknown tags get an empty encoding
        /// name, and an empty name decodes to an empty string.
        /// </summary>
        public string getEncoding(int tag)
        {
            string encoding = "";

            switch (tag)
            {
                case 1: encoding = "UTF8"; break;
                case 2: encoding = "UTF8"; break;
                case 3: encoding = "BCD"; break;
                case 4: encoding = "UTF8"; break;
                case 5: encoding = "UTF8"; break;
                case 6: encoding = "UTF8"; break;
                case 7: encoding = "UTF8"; break;
                case 8: encoding = "UTF8"; break;
                case 9: encoding = "UTF8"; break;
                case 10: encoding = "BCD"; break;
                case 11: encoding = "BCD"; break;
                case 12: encoding = "UTF8"; break;
                case 13: encoding = "UTF8"; break;
                case 14: encoding = "Binary"; break;
                case 15: encoding = "Binary"; break;
                case 16: encoding = "Binary"; break;
                case 17: encoding = "UTF8"; break;
                case 18: encoding = "UTF8"; break;
                case 19: encoding = "UTF8"; break;
                case 20: encoding = "UTF8"; break;
                case 21: encoding = "UTF8"; break;
                case 22: encoding = "UTF8"; break;
                case 23: encoding = "UTF8"; break;
                case 24: encoding = "UTF8"; break;
                case 25: encoding = "UTF8"; break;
                case 26: encoding = "UTF8"; break;
                case 27: encoding = "Binary"; break;
                case 28: encoding = "UTF8"; break;
                default: break;
            }

            return encoding;
        }

        // in this step we re getting the encoding type from 
        public string decodeViewable(string encodingType, byte[] data)
        {
            string resultEnString = "";

            // Binary and unknown encodings give an empty string rather than the raw bytes.
            switch (encodingType)
            {
                case "Binary":
                    { break; }
                case "":
                    { break; }
                case "UTF8":
                    { resultEnString = System.Text.Encoding.UTF8.GetString(data); break; }
                case "BCD":
                    { resultEnString = ConvertBase10BCDtoBase16BCD(data); break; }
            }
            return resultEnString;
        }

        /// <summary>
        /// Needs at least four bytes. The result is data[3]-data[2]-data[0]data[1] in hex, so 20 15
        /// 06 01 gives "1-6-2015", with no zero padding on the first two parts.
        /// </summary>
        public string ConvertBase10BCDtoBase16BCD(byte[] data)
        {
            string year = Convert.ToString(data[0], 16);
            string yearLow = Convert.ToString(data[1], 16);
            if (yearLow.Length < 2)
               year += "0";
            year += yearLow;
            string month = Convert.ToString(data[2], 16);
            string day = Convert.ToString(data[3], 16);
            return day + "-" + month + "-" + year;
        }
    }
}
