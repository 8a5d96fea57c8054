/*
 * Tests SCardMonitorClass through its OnSCardProgressReport events. Each report is stored as its
 * type, name and argument, and tests poll that list for a named report. The tests cover reading a
 * card as an object or as XML, adding the validation status, listing readers, detecting inserts
 * and removals with and without reading, the validation client on its own, and the errors reported
 * for no card, an unknown reader and a bad index. Validation tests start BIDValidationServer on a
 * fixed local URL and stop it when they finish.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GALBENO.GOV.SELRODEX.Smartcard.SDK.SCardRead;
using GALBENO.GOV.SELRODEX.Smartcard.SDK.SCardRead.Validation;
using GALBENO.SELRODEX.Smartcard.Data;
using Xunit;

namespace SmartcardTests
{
    public class SCardReadTests
    {
        internal const string ValidationUrl = "http://127.0.0.1:18080/BIDValidation";

        internal static RunningProgram StartValidationServer()
        {
            // The card list path is relative to the test folder, which RunningProgram uses as the
            // working directory by default.
            RunningProgram server = new RunningProgram("mono", $"BIDValidationServer.exe {ValidationUrl} cards/cardlist.txt");
            // Blocks until the server prints Listening on, so the first client call does not
            // arrive before it is ready.
            server.WaitFor("Listening on");
            return server;
        }

        private static List<object[]> Watch(SCardMonitorClass monitor)
        {
            List<object[]> reports = new List<object[]>();
            // The context argument is dropped. Adding happens under the same lock that WaitFor
            // reads under.
            monitor.OnSCardProgressReport += (type, name, arguments, context) => { lock (reports) reports.Add(new[] { type, name, arguments }); };
            return reports;
        }

        private static object[] WaitFor(List<object[]> reports, string name)
        {
            // Up to 100 polls 100 ms apart. The first matching report is returned, so with several
            // reads this is the earliest.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                lock (reports)
                    if (reports.Any(r => (string)r[1] == name))
                        return reports.First(r => (string)r[1] == name);
            // Assert.Fail throws, so the return below it is never reached.
            Assert.Fail($"no {name} report");
            return null;
        }

        [Fact]
        public void ReadSmartcardReportsTheCardAsObjectOrXml()
        {
            SCardMonitorClass monitor = new SCardMonitorClass();
            List<object[]> reports = Watch(monitor);
            using (new InsertedCard())
            {
                monitor.ReadSmartcard(new SCardReadOptions());
                monitor.ReadSmartcard(new SCardReadOptions { OutputFormat = "XML" });
            }
            // The first read reports a SmartcardData object. The second, with OutputFormat XML,
            // reports the same card as XML text.
            Assert.Equal(new[] { "Data", "ReadCard" }, reports[0].Take(2));
            SmartcardData data = (SmartcardData)reports[0][2];
            Assert.Equal(new[] { "28463400123", "MOHAMMED ALI", "1-1-2030" }, new[] { data.IdNumber, data.EnglishFullName, data.CardExpiryDate });
            Assert.Equal(File.ReadAllBytes(InsertedCard.File("photo1.jpg")), data.Photo);
            Assert.Contains("<EnglishFullName>MOHAMMED ALI</EnglishFullName>", (string)reports[1][2]);
        }

        [Fact]
        public void ReadSmartcardAddsTheValidationStatus()
        {
            SCardMonitorClass monitor = new SCardMonitorClass();
            using (StartValidationServer())
            {
                using (new InsertedCard("card1.txt"))
                    monitor.ReadSmartcard(new SCardReadOptions { ValidateCard = true });
                Assert.Equal("ACTIVE", monitor.SCData.MiscellaneousTextData.Single(t => t.Key == "CardVerificationStatus").Value);
                using (new InsertedCard("card2.txt"))
                    monitor.ReadSmartcard(new SCardReadOptions { ValidateCard = true });
                // card2 gets CARD_NOT_FOUND. Single also requires this read's data to hold exactly
                // one miscellaneous entry.
                Assert.Equal("CARD_NOT_FOUND", monitor.SCData.MiscellaneousTextData.Single().Value);
            }
        }

        [Fact]
        public void GetReaderNamesReportsBothReaders()
        {
            SCardMonitorClass monitor = new SCardMonitorClass();
            List<object[]> reports = Watch(monitor);
            monitor.GetReaderNames();
            // Both virtual readers are reported even when neither holds a card.
            Assert.Equal(new object[] { "Data", "GetReaderNames", InsertedCard.Readers }, reports.Single());
        }

        [Fact]
        public void CardDetectionReportsInsertAndRemove()
        {
            // With reading after detection off, only insert and remove events are expected.
            SCardMonitorClass monitor = new SCardMonitorClass { ReadCardAfterDetection = false };
            List<object[]> reports = Watch(monitor);
            monitor.Start();
            Assert.Equal(new object[] { "Event", "CardMonitorStarted", InsertedCard.Readers[0] }, WaitFor(reports, "CardMonitorStarted"));
            // A second Start while the monitor runs reports an error as the last report and does
            // not start another monitor.
            monitor.Start();
            Assert.Equal(new object[] { "Error", "", "Card monitoring service is already runing" }, reports.Last());
            using (new InsertedCard())
                Assert.Equal(InsertedCard.Readers[0], WaitFor(reports, "CardInserted")[2]);
            Assert.Equal(InsertedCard.Readers[0], WaitFor(reports, "CardRemoved")[2]);
            monitor.Stop();
            Assert.Equal(new object[] { "Event", "CardMonitorCancelled", InsertedCard.Readers[0] }, reports.Last());

            SCardMonitorClass reading = new SCardMonitorClass();
            List<object[]> read = Watch(reading);
            reading.Start();
            using (new InsertedCard("card2.txt"))
                Assert.Equal("FATIMA HASSAN", ((SmartcardData)WaitFor(read, "ReadCard")[2]).EnglishFullName);
            // The monitor created without that option does read the card, and its SCData still
            // holds the card after removal.
            Assert.Equal("FATIMA HASSAN", reading.SCData.EnglishFullName);
        }

        [Fact]
        public void ValidationClientAsksTheServer()
        {
            BIDCSNValidationClient client = new BIDCSNValidationClient(ValidationUrl);
            using (StartValidationServer())
            {
                Assert.True(client.CheckValidationServerHealth());
                Assert.Equal("BIDValidationServer 1.0", client.GetValidationServiceVersion());
                Assert.Equal("ACTIVE", client.VerifyCardStatusEx("04A1B2C3D4E5F6", "28463400123"));
            }
            // Once the server has stopped, the health check gives false and VerifyCardStatusEx
            // gives null instead of throwing.
            Assert.False(client.CheckValidationServerHealth());
            Assert.Null(client.VerifyCardStatusEx("04A1B2C3D4E5F6", "28463400123"));
        }

        [Fact]
        public void FailuresAreReportedAsErrors()
        {
            SCardMonitorClass monitor = new SCardMonitorClass();
            List<object[]> reports = Watch(monitor);
            // With no card in the reader, the error is both reported and stored in
            // SCData.ErrorDescription.
            monitor.ReadSmartcard(new SCardReadOptions());
            Assert.Equal(new object[] { "Error", "", "The smart card has been removed from the reader." }, reports.Last());
            Assert.Equal("The smart card has been removed from the reader.", monitor.SCData.ErrorDescription);
            monitor.ReadSmartcard(new SCardReadOptions { ReaderName = "No Such Reader" });
            Assert.Equal(new object[] { "Error", "", "The reader name is not known." }, reports.Last());
            // Stop before any Start reports an error under the name CardMonitorCancelled.
            monitor.Stop();
            Assert.Equal(new object[] { "Error", "CardMonitorCancelled", "No monitor event found" }, reports.Last());
            // Index 5 is past the two readers, so Start reports an invalid index.
            monitor.CardReadOptions.ReaderIndex = 5;
            monitor.Start();
            Assert.Equal(new object[] { "Error", "", "Invalid Smartcard reader index specified" }, reports.Last());
        }
    }
}
