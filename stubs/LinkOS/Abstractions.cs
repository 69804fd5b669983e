// Stand-in of the LinkOS printer SDK (cross-platform half): the interfaces its callers use.
namespace LinkOS.Plugin.Abstractions
{
    public delegate void FoundPrinterHandler(object sender, IDiscoveredPrinter printer);
    public delegate void DiscoveryFinishedHandler(object sender);
    public delegate void DiscoveryErrorHandler(object sender, string message);

    public interface IDiscoveryHandler
    {
        void FoundPrinter(IDiscoveredPrinter printer);
        void DiscoveryFinished();
        void DiscoveryError(string message);
    }

    public interface IDiscoveryEventHandler : IDiscoveryHandler
    {
        event FoundPrinterHandler OnFoundPrinter;
        event DiscoveryFinishedHandler OnDiscoveryFinished;
        event DiscoveryErrorHandler OnDiscoveryError;
    }

    public interface IDiscoveredPrinter
    {
        string Address { get; }
        IConnection Connection { get; }
    }

    public interface IDiscoveredPrinterBluetooth : IDiscoveredPrinter
    {
        string FriendlyName { get; }
    }

    public interface IDiscoveredPrinterUsb : IDiscoveredPrinter
    {
        bool HasPermissionToCommunicate { get; }
        void RequestPermission(object context);
    }

    public interface IConnection
    {
        bool IsConnected { get; }
        void Open();
        void Close();
        void Write(byte[] data);
        byte[] SendAndWaitForResponse(byte[] data, int initialResponseTimeoutMs, int responseCompletionTimeoutMs);
    }

    public interface IZebraPrinter
    {
        IPrinterStatus CurrentStatus { get; }
    }

    public interface IPrinterStatus
    {
        bool IsReadyToPrint { get; }
        int NumberOfFormatsInReceiveBuffer { get; }
        bool IsHeadOpen { get; }
        bool IsHeadTooHot { get; }
        bool IsPaperOut { get; }
        bool IsPaused { get; }
        bool IsRibbonOut { get; }
        string Status { get; }
    }
}
