/*
 * Tests the IDCardManager side in two ways. The first runs SDKSample.exe as its own process while
 * virtual cards go in and out, and checks the fields it prints and the photo it saves. The second
 * calls CardManager directly. It checks that a read with personal info asked for gives the ID
 * number but no photo, and that a read after the card is gone fails with an error.
 */
using System.IO;
using GALBENO.SELRODEX.Smartcard.IDCardManager;
using Xunit;

namespace SmartcardTests
{
    public class CardManagerTests
    {
        [Fact]
        public void SdkSamplePrintsEachCardInsertedAndRemoved()
        {
            // A fresh, empty temporary folder serves as the sample's working directory, so the
            // scimage.jpg compared at the end can only have been written by this run.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            InsertedCard card = new InsertedCard("card1.txt");
            using (RunningProgram sample = new RunningProgram("mono", $"\"{Path.Combine(InsertedCard.Dir, "SDKSample.exe")}\"", folder))
            {
                sample.WaitFor("Prop Name=Sex \t Value=M");
                Assert.Contains("Card Inserted =Virtual PCD 00 00,3B021450\nCard Reading sucessful\nMOHAMMED ALI\n", sample.Output.Replace("\r", ""));
                Assert.Contains("Prop Name=DateOfBirth \t Value=15-6-1985", sample.Output);
                Assert.Contains("Prop Name=ArabicFullName \t Value=محمد علي", sample.Output);
                // Disposing ends the VirtualCard process and waits until reader 0 is empty, which
                // is what makes the sample print Card Removed.
                card.Dispose();
                sample.WaitFor("Card Removed=Virtual PCD 00 00");

                using (new InsertedCard("card2.txt"))
                    sample.WaitFor("Prop Name=Sex \t Value=F");
                Assert.Contains("Prop Name=EnglishFullName \t Value=FATIMA HASSAN", sample.Output);
                // The saved photo must equal card2's photo byte for byte, so the second card's
                // read replaced the one written for card1.
                Assert.Equal(File.ReadAllBytes(InsertedCard.File("photo2.jpg")), File.ReadAllBytes(Path.Combine(folder, "scimage.jpg")));
            }
        }

        [Fact]
        public void CardManagerReadsOnlyWhatItIsAskedFor()
        {
            CardManager manager = new CardManager { ToIncludePersonalInfo = true };
            using (new InsertedCard("card2.txt"))
                Assert.True(manager.ReadKnownInsertedCardFromReader(InsertedCard.Readers[0], "3B021450"));
            Assert.Equal("29063400456", manager.SmartcardData.IdNumber);
            Assert.Null(manager.SmartcardData.Photo);

            // The card left reader 0 when the using block ended, so the same call now fails. The
            // failed read sets an error and leaves IdNumber null.
            Assert.False(manager.ReadKnownInsertedCardFromReader(InsertedCard.Readers[0], "3B021450"));
            Assert.NotEmpty(manager.SmartcardData.ErrorDescription);
            Assert.Null(manager.SmartcardData.IdNumber);
        }
    }
}
