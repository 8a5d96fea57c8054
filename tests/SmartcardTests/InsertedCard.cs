/*
 * Test helpers for the virtual readers. InsertedCard starts VirtualCard on the vpcd port of one
 * reader and polls PC/SC until that reader shows a card; on Dispose it kills the process and polls
 * until the reader is empty. RunningProgram starts a process and gathers its standard output and
 * error into one buffer, which can be polled for a piece of text. The assembly attribute turns off
 * parallel test runs, since every test uses the same two readers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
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
        /// <summary>
        /// Listed in reader order, so index i matches port 35963 + i in the constructor.
        /// </summary>
        public static readonly string[] Readers = { "Virtual PCD 00 00", "Virtual PCD 00 01" };
        public static string Dir => AppDomain.CurrentDomain.BaseDirectory;
        public static string File(string name) => Path.Combine(Dir, "cards", name);

        private readonly RunningProgram program;
        private readonly int reader;

        public InsertedCard(string cardFile = "card1.txt", int reader = 0)
        {
            this.reader = reader;
            // VirtualCard takes port 35963 for reader 0 and 35964 for reader 1.
            program = new RunningProgram("mono", $"VirtualCard.exe \"{File(cardFile)}\" {35963 + reader}");
            try
            {
                Wait(reader, SCRState.Present);
            }
            catch
            {
                // If the card never appears, the process is killed before the failure is rethrown,
                // so no card is left in the reader for the next test.
                program.Dispose();
                throw;
            }
        }

        public static SCardReaderState Wait(int reader, SCRState state)
        {
            using (SCardContext context = new SCardContext())
            {
                context.Establish(SCardScope.System);
                // Polls every 100 ms. When i reaches 100, after about 10 seconds, the assertion
                // fails.
                for (int i = 0; ; i++)
                {
                    SCardReaderState status = context.GetReaderStatus(Readers[reader]);
                    // HasFlag is used because EventState can carry other flags along with the one
                    // waited for.
                    if (status.EventState.HasFlag(state))
                        return status;
                    Assert.True(i < 100, $"reader {reader} never became {state}");
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            program.Dispose();
            // Waiting for Empty keeps the next test from seeing this card still in the reader.
            Wait(reader, SCRState.Empty);
        }
    }

    /// <summary>
    /// A program started from the test's folder, its output gathered.
    /// </summary>
    sealed class RunningProgram : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public RunningProgram(string file, string arguments, string workingDirectory = null, string environment = null)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory ?? InsertedCard.Dir };
            // environment is a single NAME=VALUE pair, added to the variables the child inherits.
            if (environment != null)
                start.EnvironmentVariables[environment.Split('=')[0]] = environment.Split('=')[1];
            process = new Process { StartInfo = start };
            // The two handlers can run at the same time, so both append under the lock that Output
            // also takes. A null e.Data at the end of a stream adds an empty line.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>
        /// Waits for the text in the output; without it, the program is ended and the test fails.
        /// </summary>
        public void WaitFor(string text)
        {
            for (int i = 0; !Output.Contains(text); i++)
            {
                // At i == 200, about 20 seconds in, the program is ended first, so the output
                // shown in the failure is complete.
                if (i == 200)
                    Dispose();
                Assert.True(i < 200, $"no \"{text}\" in:\n{Output}");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Ends the program with SIGTERM, as a service is stopped.
        /// </summary>
        public void Terminate()
        {
            // kill with no signal option sends SIGTERM. The program then has 20 seconds to exit,
            // and the output becomes the failure message.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            Assert.True(process.WaitForExit(20000), Output);
        }

        public void Dispose()
        {
            // Process.Kill throws for a process that has already exited. That can happen here, for
            // example when WaitFor has disposed it and the using block disposes it again.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }
}
