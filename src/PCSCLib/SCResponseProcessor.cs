/*
 * ParseResponseData takes a raw card reply and splits off its last two bytes as the SW1 and SW2
 * status words. It keeps the remaining bytes as response data, builds a status message and reports
 * success when SW1 is 0x90, 0x61 or 0x6C. ClearData resets the data, status words and message.
 */
using System;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib
{
    public class SCResponseProcessor
    {
        internal bool LastOpsStatus;
        internal string ResponseMessage;
        internal byte[] SCResponseData;
        internal byte SW1;
        internal byte SW2;
        internal byte[] _ResponseData;

        private int _ResponseDataLength = 0;
        public void ClearData()
        {
            SCResponseData = null;
            SW1 = 0;
            SW2 = 0;
            ResponseMessage = "";
        }
        public bool ParseResponseData(byte[] bufferData)
        {
            SCResponseData = bufferData;
            _ResponseDataLength = SCResponseData.Length;
            // The buffer needs at least two bytes, or this index throws. Example: {0x01, 0x90,
            // 0x00} gives SW1 0x90, SW2 0x00 and data {0x01}.
            SW1 = SCResponseData[_ResponseDataLength - 2];
            SW2 = SCResponseData[_ResponseDataLength - 1];
            string respType = SCardHelper.FromByte(SW1) + SCardHelper.FromByte(SW2);
            _ResponseData = new byte[_ResponseDataLength - 2];
            Array.Copy(SCResponseData, 0, _ResponseData, 0, _ResponseDataLength - 2);
            SCResponseData = _ResponseData;
            ResponseMessage = $"Response Message : SW1 & SW2 ={respType}";

            LastOpsStatus = (SW1 == 0x90) || (SW1 == 0x61) || (SW1 == 0x6C);

            return LastOpsStatus;
        }
    }
}
