/*
 * Turns the dongle's serial lines into commands, state and complete posts. Outgoing commands block
 * the caller until the dongle answers OK or a timeout passes. Incoming ENTRY lines fill the
 * SelvelorRouter table on the transport's reading thread, and POSTCOMPLETE hands that table on
 * through SelvelorDonglePostComplete. BLEDongleState changes only when the port opens or a command
 * is answered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using LoggerLibrary;

namespace SelvelorBLEDongleLibrary
{
    /// <summary>
    /// Drives the dongle over its line protocol. Host to dongle: 'SCAN &lt;ms&gt;' and 'STOP', each
    /// answered 'OK'. Dongle to host, one post: 'ENTRY &lt;mac&gt;,&lt;rssi&gt;,&lt;type&gt;,&lt;data&gt;'
    /// for each tag heard, then 'POSTCOMPLETE &lt;router mac&gt;'.
    /// </summary>
    public class SelvelorDongleDriver : INotifyPropertyChanged
    {
        public enum DongleState
        {
            Closed,
            Idle,
            Scanning
        }

        public class SelvelorDonglePostCompleteEventArgs : EventArgs
        {
            public List<SelvelorRouter.RouterEntry> RouterEntries { get; set; }
        }

        /// <summary>
        /// StartScan and StopScan each block their caller for up to this long while waiting for
        /// "OK".
        /// </summary>
        public const int ANSWER_TIMEOUT_MS = 1000;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<SelvelorDonglePostCompleteEventArgs> SelvelorDonglePostComplete;

        public DongleState BLEDongleState { get; private set; } = DongleState.Closed;
        public DongleState LastBLEDongleState { get; private set; } = DongleState.Closed;
        public string MAC { get; private set; }

        private readonly SerialPortTransport _transport;
        private readonly SelvelorRouter _router;
        private readonly ConsoleLogger _appLogger;
        /// <summary>
        /// _answer is the pending command's completion, set by sendCommand and taken by the first
        /// "OK" line received.
        /// </summary>
        private TaskCompletionSource<bool> _answer;

        public SelvelorDongleDriver(SerialPortTransport transport, SelvelorRouter router, ConsoleLogger appLogger)
        {
            _transport = transport;
            _router = router;
            _appLogger = appLogger;

            _transport.LineReceived += onLineReceived;

            // If the port fails to open, the state stays Closed for good, and every command then
            // returns false without sending.
            if (_transport.Open())
                setState(DongleState.Idle);
        }

        public bool StartScan(int milliseconds)
        {
            return sendCommand($"SCAN {milliseconds}", DongleState.Scanning);
        }

        public bool StopScan()
        {
            return sendCommand("STOP", DongleState.Idle);
        }

        private bool sendCommand(string command, DongleState nextState)
        {
            if (BLEDongleState == DongleState.Closed)
                return false;

            TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();

            _answer = answer;

            // The wait is skipped when the send fails. In both failure cases the state is left
            // unchanged.
            if (!_transport.Send(command) || !answer.Task.Wait(ANSWER_TIMEOUT_MS))
            {
                _appLogger?.LogError($"SelvelorDongleDriver: No answer to '{command}'.");

                return false;
            }

            setState(nextState);

            return true;
        }

        private void onLineReceived(string line)
        {
            if (line == "OK")
            {
                // Exchange takes and clears the pending answer in one step, so one "OK" completes
                // at most one command, and an "OK" with nothing pending is ignored.
                Interlocked.Exchange(ref _answer, null)?.TrySetResult(true);
            }
            else if (line.StartsWith("ENTRY "))
            {
                _router.AddEntry(line.Substring("ENTRY ".Length));
            }
            else if (line.StartsWith("POSTCOMPLETE "))
            {
                // MAC is set before the event is raised, so handlers already see this post's
                // router MAC.
                MAC = line.Substring("POSTCOMPLETE ".Length);

                // TakeEntries swaps in a fresh table, so each post gets only the entries received
                // since the previous POSTCOMPLETE.
                SelvelorDonglePostComplete?.Invoke(this, new SelvelorDonglePostCompleteEventArgs() { RouterEntries = _router.TakeEntries() });
            }
            else
            {
                _appLogger?.LogError($"SelvelorDongleDriver: Unknown line '{line}' dropped.");
            }
        }

        private void setState(DongleState state)
        {
            // LastBLEDongleState keeps the previous state. A change notification is raised only
            // for BLEDongleState.
            LastBLEDongleState = BLEDongleState;
            BLEDongleState = state;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BLEDongleState)));
        }
    }
}
