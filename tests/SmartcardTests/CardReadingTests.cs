/*
 * Drives QR_GCC_IDC and the PC/SC wrapper against VirtualCard cards. It checks the ATR and the
 * reader list, reads card1's biographic fields and photo, reads card3's photo, expects an
 * exception when no card is present, and checks how SCResponseProcessor separates data from the
 * status word.
 */
using System;
using System.IO;
using GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib;
using QR_GCC_IDCFW;
using Xunit;

namespace SmartcardTests
{
    public class CardReadingTests
    {
        [Fact]
        public void QRGccIdcReadsTheCardInTheReader()
        {
            using (new InsertedCard())
            {
                SCardReaderState status = InsertedCard.Wait(0, SCRState.Present);
                // 3B021450 is the ATR that VirtualCard returns when vpcd sends control byte 4.
                Assert.Equal("3B021450", SCardHelper.ConvertToString(status.Atr, 0, status.Atr.Length));
                using (SCardContext context = new SCardContext())
                {
                    context.Establish(SCardScope.System);
                    // Both virtual readers are listed, although only reader 0 holds a card.
                    Assert.Equal(InsertedCard.Readers, context.GetReaders());
                }

                QR_GCC_IDC card = new QR_GCC_IDC();
                Assert.True(card.QRAuthenticateandConnect());
                BgrphData data = card.QRReadBgrphData();
                Assert.Equal(new[] { "28463400123", "04A1B2C3D4E5F6", "محمد علي", "MOHAMMED ALI", "قطري", "QATARI", "1-1-2030", "15-6-1985", "الدوحة", "DOHA", "M" },
                    new[] { data.QID_En, data.CSN, data.Name_Ar, data.Name_En, data.Nationality_Ar, data.Nationality_En, data.DateOfExpiry, data.DateOfBirth, data.PlaceOfBirth_Ar, data.PlaceOfBirth_En, data.Sex });
                Assert.Equal(File.ReadAllBytes(InsertedCard.File("photo1.jpg")), card.QRReadPortrait());
                card.QRDisconnect();
            }
            using (new InsertedCard("card3.txt"))
            {
                QR_GCC_IDC card = new QR_GCC_IDC();
                Assert.True(card.QRAuthenticateandConnect());
                Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, card.QRReadPortrait());
                card.QRDisconnect();
            }
        }

        [Fact]
        public void QRGccIdcThrowsWithNoCard()
        {
            // With no VirtualCard process connected, QRAuthenticateandConnect throws rather than
            // returning false.
            Assert.ThrowsAny<Exception>(() => new QR_GCC_IDC().QRAuthenticateandConnect());
        }

        [Fact]
        public void ResponseProcessorSplitsTheStatusWordOff()
        {
            SCResponseProcessor processor = new SCResponseProcessor();
            // The last two bytes are taken as SW1 SW2. 9000 gives true and leaves 01 02 as the
            // response data.
            Assert.True(processor.ParseResponseData(new byte[] { 0x01, 0x02, 0x90, 0x00 }));
            Assert.Equal(new byte[] { 0x01, 0x02 }, processor.SCResponseData);
            Assert.Equal("Response Message : SW1 & SW2 =9000", processor.ResponseMessage);
            // A reply that is only a status word other than 9000 gives false and empty data.
            Assert.False(processor.ParseResponseData(new byte[] { 0x6A, 0x82 }));
            Assert.Empty(processor.SCResponseData);
        }
    }
}
