/*
 * A console program that starts the smartcard reader library, wires up card insert and remove
 * handlers, turns on card events, selects every data section to read, then busy-waits forever so
 * the handlers keep running. When a card is inserted, the handler reads it from the named reader.
 * If the read succeeds, it prints the name and address, saves any photo to disk, and prints every
 * non-null string property of the card data by reflection.
 */
using System;
using System.Reflection;
using GALBENO.SELRODEX.Smartcard.IDCardManager;
using GALBENO.SELRODEX.Smartcard.IDCardManager.COM;
using GALBENO.SELRODEX.Smartcard.Data;

namespace SDKSample
{
    class Program
    {
        /// <summary>
        /// Static, so the static event handlers use the same manager whose SmartcardData they read.
        /// </summary>
        private static CardManager cardManager = new CardManager();
        static void Main(string[] args)
        {
            //This all code is for sample use only
            cardManager.InitializesSCReaderLibrary();

            cardManager.OnCardInserted += new CardInsertedEventHandler(cardManager_OnCardInserted);
            cardManager.OnCardRemovedEvent += new OnCardRemovedEventHandler(cardManager_OnCardRemovedEvent);

            cardManager.EnableSmartcardEvents();

            cardManager.ToIncludePersonalInfo = true;
            cardManager.ToIncludeEmploymentInfo = true;
            cardManager.ToIncludeAddressInfo = true;
            cardManager.ToIncludePhoto = true;
            cardManager.ToIncludeSignature = true; //as in sdk sample only
            cardManager.ToIncludeBiometricSupportInfo = true; //as in sdk sample only 
            while (true);
        }

     
        static void cardManager_OnCardRemovedEvent(string readerName)
        {
            Console.WriteLine("Card Removed={0}", readerName);
        }

        static void cardManager_OnCardInserted(string readerName, string insertedCardATR)
        { 
            Console.WriteLine("Card Inserted ={0},{1}", readerName, insertedCardATR);
            // The display step reads cardManager.SmartcardData, so it runs only when this read
            // reports success; on failure nothing beyond the insert line is printed.
            bool isReadIsSuccess = cardManager.ReadKnownInsertedCardFromReader(readerName, insertedCardATR);
            if (isReadIsSuccess)
            {
                Console.WriteLine("Card Reading sucessful");
                displayCardData();
            }              
        }


        static void displayCardData()
        {
            //Card name
            Console.WriteLine (cardManager.SmartcardData.EnglishFullName);
            //Card English Address Block - separated form a whole string address into block of display
            Console.WriteLine(cardManager.SmartcardData.AddressEnglish);
            //photo
            if (cardManager.SmartcardData.Photo != null)
            {
                // Relative path, so the file lands in the working directory and each new card
                // overwrites the last image.
                System.IO.File.WriteAllBytes("scimage.jpg", cardManager.SmartcardData.Photo);
            }
            //Using reflection to read all string data
            //Use in sample only
            foreach (PropertyInfo p in cardManager.SmartcardData.GetType().GetProperties())
            {
                Object val = p.GetValue(cardManager.SmartcardData, null);
                if (val != null)
                {
                    // An exact type match keeps only string values, so the photo bytes and other
                    // non-string properties are skipped.
                    if (val.GetType().Equals(typeof(string)))
                    {
                        Console.WriteLine("Prop Name={0} \t Value={1}", p.Name, val);
                    }
                }
            }          

         }
    }
}
