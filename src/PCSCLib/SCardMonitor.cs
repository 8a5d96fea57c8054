/*
 * Watches a fixed set of readers on a background thread and reports cards arriving and leaving.
 * Start takes a first snapshot of every reader before the thread starts, so errors there reach the
 * caller. The thread raises Initialized for each reader, then loops, waiting up to a second a
 * round and comparing each reader's Present flag before and after. Events run on that thread; the
 * sync lock guards the flags shared by Start, Cancel, Dispose and the thread's exit.
 */
using System;
using System.Linq;
using System.Threading;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib
{
    public delegate void CardInitializedEvent(object sender, CardStatusEventArgs e);

    public delegate void CardInsertedEvent(object sender, CardStatusEventArgs e);

    public delegate void CardRemovedEvent(object sender, CardStatusEventArgs e);

    public class CardStatusEventArgs : EventArgs
    {
        public string ReaderName { get; private set; }

        public byte[] Atr { get; private set; }

        /// <summary>
        /// The reader's state without the Changed, InUse and Exclusive flags, so a card that is in
        /// reads as Present and an empty reader as Empty.
        /// </summary>
        public SCRState State { get; private set; }

        public CardStatusEventArgs(string readerName, byte[] atr, SCRState state)
        {
            ReaderName = readerName;
            Atr = atr;
            // For example 0x0122 (Changed, Present, InUse) becomes 0x0020, Present.
            State = state & ~(SCRState.Changed | SCRState.InUse | SCRState.Exclusive);
        }
    }

    /// <summary>
    /// Watches readers on a thread of its own: Initialized once for each reader at start, then
    /// CardInserted and CardRemoved as cards come and go, until Cancel or Dispose. Both may be
    /// called from the event handlers and more than once; neither waits for the thread.
    /// </summary>
    public class SCardMonitor : IDisposable
    {
        private const int PollMilliseconds = 1000;

        private readonly SCardContext context;
        private readonly SCardScope scope;
        private readonly bool releaseContextOnDispose;
        private readonly object sync = new object();
        private bool cancelled;
        private bool disposed;
        private bool running;

        public event CardInitializedEvent Initialized;
        public event CardInsertedEvent CardInserted;
        public event CardRemovedEvent CardRemoved;

        public bool Monitoring { get; private set; }

        public string[] ReaderNames { get; private set; }

        public SCardMonitor(SCardContext context, SCardScope scope, bool releaseContextOnDispose)
        {
            this.context = context;
            this.scope = scope;
            this.releaseContextOnDispose = releaseContextOnDispose;
        }

        public void Start(string[] readers)
        {
            lock (sync)
            {
                // Establishes a context only when there is no handle, so an already open one is
                // reused.
                if (!context.IsValid)
                    context.Establish(scope);
                PCSCLite.ReaderState[] states = readers.Select(r => new PCSCLite.ReaderState { Reader = r, Atr = new byte[PCSCLite.MaxAtrSize] }).ToArray();
                // Zero timeout with every state Unaware fills in each reader's current state at
                // once; an unknown reader name throws here.
                PCSCLite.Check(PCSCLite.SCardGetStatusChange(context.Handle, IntPtr.Zero, states, (IntPtr)states.Length));
                ReaderNames = readers;
                cancelled = false;
                running = Monitoring = true;
                new Thread(() => Watch(states)) { IsBackground = true }.Start();
            }
        }

        private void Watch(PCSCLite.ReaderState[] states)
        {
            foreach (PCSCLite.ReaderState state in states)
                Initialized?.Invoke(this, new CardStatusEventArgs(state.Reader, state.AtrBytes, state.State));

            while (!cancelled)
            {
                // Kept because the wait below overwrites EventState in place.
                SCRState[] before = states.Select(s => s.State).ToArray();
                for (int i = 0; i < states.Length; i++)
                    states[i].CurrentState = states[i].EventState;
                SCardError error = PCSCLite.Error(PCSCLite.SCardGetStatusChange(context.Handle, (IntPtr)PollMilliseconds, states, (IntPtr)states.Length));
                // A timeout is a normal round with nothing changed; any other error, including the
                // Cancelled that SCardCancel causes, ends the loop.
                if (cancelled || (error != SCardError.Success && error != SCardError.Timeout))
                    break;
                for (int i = 0; i < states.Length && !cancelled; i++)
                {
                    // Only the Present flag counts, so a change such as InUse toggling raises no
                    // event.
                    bool wasPresent = before[i].HasFlag(SCRState.Present), isPresent = states[i].State.HasFlag(SCRState.Present);
                    CardStatusEventArgs e = new CardStatusEventArgs(states[i].Reader, states[i].AtrBytes, states[i].State);
                    if (isPresent && !wasPresent)
                        CardInserted?.Invoke(this, e);
                    else if (wasPresent && !isPresent)
                        CardRemoved?.Invoke(this, e);
                }
            }

            lock (sync)
            {
                running = Monitoring = false;
                // When Dispose ran while the thread was still going, it left the release to this
                // point so the handle is not freed under a pending call.
                if (disposed && releaseContextOnDispose)
                    context.Release();
            }
        }

        public void Cancel()
        {
            lock (sync)
            {
                // Repeat calls and calls after the thread has stopped do nothing.
                if (cancelled || !running)
                    return;
                cancelled = true;
                Monitoring = false;
                // Makes the thread's pending wait return at once instead of after up to a second.
                PCSCLite.SCardCancel(context.Handle);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                Cancel();
                if (!running && releaseContextOnDispose)
                    context.Release();
            }
        }
    }
}
