/*
 * Finds LinkOS printers in two sequential phases, a network broadcast followed by a Bluetooth
 * search, both reporting through one event handler. DiscoverPrinters starts the network phase and
 * then awaits a TaskCompletionSource. The handler callbacks advance the phase: a finish or error
 * during the network phase starts the Bluetooth phase, and a finish or error during the Bluetooth
 * phase completes the source. The collected list is then published to a static field that
 * GetPrinter searches by address.
 */
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Seagull.Mobile.PrintPortal
{
    public class LinkOSPrinterDiscoverer
    {
        /// <summary>
        /// Replaced as a whole only after a discovery run completes, and null before the first run.
        /// Until then, GetPrinter sees the previous run's results.
        /// </summary>
        public static List<IDiscoveredPrinter> DiscoveredPrinters;
        /// <summary>
        /// Filled by the found-printer callback during a run and published to DiscoveredPrinters at
        /// the end.
        /// </summary>
        private List<IDiscoveredPrinter> InProgressDiscoveredPrinters;

        private ConnectionType _currentConnectionType;
        private ILinkOSPrinterDiscovery _printerDiscoverer;
        private IDiscoveryEventHandler _discoveryHandler;
        private ILogging _log;
        private TaskCompletionSource<bool> _discoveryCompletionSource;
        private bool _cancelDiscovery;
        private const string LOGNAME = "LinkOSPrinterDiscoverer";

        public LinkOSPrinterDiscoverer()
        {
            _log = DependencyService.Get<ILogging>();
            _printerDiscoverer = DependencyService.Get<ILinkOSPrinterDiscovery>();
        }

        public async Task<List<IDiscoveredPrinter>> DiscoverPrinters()
        {
            InProgressDiscoveredPrinters = new List<IDiscoveredPrinter>();

            _discoveryHandler = DiscoveryHandlerFactory.Current.GetInstance();
            _discoveryHandler.OnDiscoveryError += PrinterDiscovery_DiscoveryError;
            _discoveryHandler.OnDiscoveryFinished += PrinterDiscovery_FinishedDiscovery;
            _discoveryHandler.OnFoundPrinter += PrinterDiscovery_FoundPrinter;
            _discoveryCompletionSource = new TaskCompletionSource<bool>();
            _cancelDiscovery = false;

            _log.Info(LOGNAME, "Starting LinkOS Printer Discovery.");

            //Begin discovering printers
            _currentConnectionType = ConnectionType.Network;
            // Awaiting this only waits for the broadcast call itself to return. The whole
            // discovery is awaited below on the completion source, which only the Bluetooth
            // phase's finish or error completes.
            await Task.Run(() =>
            {
                _log.Info(LOGNAME, "Beginning Network Printer Discovery.");
                NetworkDiscoverer.Current.LocalBroadcast(_discoveryHandler, 3000);
            });

            await _discoveryCompletionSource.Task;

            _log.Info(LOGNAME, "Done with LinkOS Printer Discovery.");

            DiscoveredPrinters = InProgressDiscoveredPrinters;
            return DiscoveredPrinters;
        }

        /// <summary>
        /// Returns the first published printer whose address matches, ignoring case. Returns null
        /// if there are no results yet, the address is null or empty, or nothing matches.
        /// </summary>
        public static IDiscoveredPrinter GetPrinter(string address)
        {
            if (DiscoveredPrinters == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(address))
            {
                return null;
            }

            foreach (IDiscoveredPrinter p in DiscoveredPrinters)
            {
                if (p != null && p.Address != null && address.Equals(p.Address, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }

            return null;
        }

        private void PrinterDiscovery_FoundPrinter(object sender, IDiscoveredPrinter discoveredPrinter)
        {
            // Contains relies on the printer type's own equality to skip a printer reported more
            // than once.
            if (!InProgressDiscoveredPrinters.Contains(discoveredPrinter))
            {
                InProgressDiscoveredPrinters.Add(discoveredPrinter);
            }
        }

        private void PrinterDiscovery_FinishedDiscovery(object sender)
        {
            // After a Bluetooth error has cancelled discovery and completed the task, a later
            // finish callback must do nothing, since a second SetResult would throw.
            if (_cancelDiscovery)
            {
                return;
            }

            if (_currentConnectionType == ConnectionType.Network)
            {
                _log.Info(LOGNAME, "Done with Network printer discovery. Beginning Bluetooth Printer Discovery.");

                _currentConnectionType = ConnectionType.Bluetooth;

                _printerDiscoverer.FindBluetoothPrinters(_discoveryHandler);
            }
            else if (_currentConnectionType == ConnectionType.Bluetooth)
            {
                _log.Info(LOGNAME, "Done with Bluetooth printer discovery.");
                _discoveryCompletionSource.SetResult(true);
            }
        }

        private void PrinterDiscovery_DiscoveryError(object sender, string message)
        {
            _log.Error(LOGNAME, string.Format("Error occurred during printer discovery: {0}", message));

            // An error advances the phase exactly as a finish does, so a failed network search
            // still leads to the Bluetooth search.
            if (_currentConnectionType == ConnectionType.Network)
            {
                //Continue to Bluetooth printer discovery
                _log.Error(LOGNAME, "Error during Network Printer Discovery. Beginning Bluetooth Printer Discovery.");
                _currentConnectionType = ConnectionType.Bluetooth;

                _printerDiscoverer.FindBluetoothPrinters(_discoveryHandler);
            }
            else if (_currentConnectionType == ConnectionType.Bluetooth)
            {
                //Stop discovery
                _log.Error(LOGNAME, "Error during Bluetooth Printer Disocvery. Aborting printer discovery.");
                _printerDiscoverer.CancelDiscovery();
                // Set before completing the task, so a finish event arriving after cancellation is
                // ignored.
                _cancelDiscovery = true;

                _discoveryCompletionSource.SetResult(true);
            }
        }

        /// <summary>
        /// Tracks which discovery phase the shared handler callbacks are currently reporting for.
        /// </summary>
        private enum ConnectionType
        {
            Bluetooth,
            Network
        }
    }
}
