using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartcardTests
{
    /// <summary>
    /// The card stand-in on a virtual reader: in while this lives, removed by Dispose.
    /// </summary>
    sealed class InsertedCard : IDisposable
    {
        public static readonly string[] Readers = { "Virtual PCD 00 00", "Virtual PCD 00 01" };
        public static string Dir => AppDomain.CurrentDomain.BaseDirectory;
        public static string File(string name) => Path.Combine(Dir, "cards", name);

        private readonly Process process;
        private readonly int reader;

        public InsertedCard(string cardFile = "card1.txt", int reader = 0, bool wait = true)
        {
            this.reader = reader;
            process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Dir, "VirtualCard.exe")}\" \"{File(cardFile)}\" {35963 + reader}") { UseShellExecute = false, RedirectStandardOutput = true });
            if (wait)
                Wait(reader, SCRState.Present);
        }

        public static SCardReaderState Wait(int reader, SCRState state)
        {
            using (SCardContext context = new SCardContext())
            {
                context.Establish(SCardScope.System);
                for (int i = 0; ; i++)
                {
                    SCardReaderState status = context.GetReaderStatus(Readers[reader]);
                    if (status.EventState.HasFlag(state))
                        return status;
                    Assert.True(i < 100, $"reader {reader} never became {state}");
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Wait(reader, SCRState.Empty);
        }
    }
}
