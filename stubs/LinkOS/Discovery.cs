// Stand-in of the LinkOS printer SDK (cross-platform half): discovery handlers, discovered printers, network discovery.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using LinkOS.Plugin.Abstractions;

namespace LinkOS.Plugin
{
    public class DiscoveryHandlerFactory
    {
        public static DiscoveryHandlerFactory Current { get; } = new DiscoveryHandlerFactory();

        public IDiscoveryEventHandler GetInstance() => new DiscoveryEventHandler();

        private sealed class DiscoveryEventHandler : IDiscoveryEventHandler
        {
            public event FoundPrinterHandler OnFoundPrinter;
            public event DiscoveryFinishedHandler OnDiscoveryFinished;
            public event DiscoveryErrorHandler OnDiscoveryError;

            public void FoundPrinter(IDiscoveredPrinter printer) => OnFoundPrinter?.Invoke(this, printer);
            public void DiscoveryFinished() => OnDiscoveryFinished?.Invoke(this);
            public void DiscoveryError(string message) => OnDiscoveryError?.Invoke(this, message);
        }
    }

    /// <summary>A printer found by discovery; printers with the same address are equal.</summary>
    public abstract class DiscoveredPrinter : IDiscoveredPrinter
    {
        protected DiscoveredPrinter(string address)
        {
            Address = address;
        }

        public string Address { get; }

        public abstract IConnection Connection { get; }

        public override string ToString() => Address;

        public override bool Equals(object obj) => obj is DiscoveredPrinter other && other.Address == Address;

        public override int GetHashCode() => Address?.GetHashCode() ?? 0;
    }

    public class DiscoveredPrinterNetwork : DiscoveredPrinter
    {
        private readonly int _port;

        public DiscoveredPrinterNetwork(string host, int port) : base(host)
        {
            _port = port;
        }

        public override IConnection Connection => new TcpConnection(Address, _port);
    }

    public class NetworkDiscoverer
    {
        public static NetworkDiscoverer Current { get; } = new NetworkDiscoverer();

        /// <summary>
        /// Reports each host:port of LINKOS_NETWORK that accepts a TCP connection within the timeout,
        /// then finishes. Nothing is broadcast.
        /// </summary>
        public void LocalBroadcast(IDiscoveryHandler handler, int waitForResponsesTimeoutMs)
        {
            var printers = new List<DiscoveredPrinterNetwork>();
            var clients = new List<TcpClient>();
            var connects = new List<Task>();
            foreach (string entry in (Environment.GetEnvironmentVariable("LINKOS_NETWORK") ?? "").Split(','))
            {
                int colon = entry.LastIndexOf(':');
                if (colon <= 0 || !int.TryParse(entry.Substring(colon + 1), out int port) || port <= 0 || port > 65535)
                {
                    continue;
                }
                var printer = new DiscoveredPrinterNetwork(entry.Substring(0, colon).Trim(), port);
                var client = new TcpClient();
                printers.Add(printer);
                clients.Add(client);
                connects.Add(client.ConnectAsync(printer.Address, port));
            }
            try
            {
                Task.WaitAll(connects.ToArray(), waitForResponsesTimeoutMs);
            }
            catch (AggregateException)
            {
                // Entries that refused or failed are simply not reported.
            }
            for (int i = 0; i < printers.Count; i++)
            {
                if (connects[i].Status == TaskStatus.RanToCompletion)
                {
                    handler.FoundPrinter(printers[i]);
                }
                clients[i].Dispose();
            }
            handler.DiscoveryFinished();
        }
    }
}
