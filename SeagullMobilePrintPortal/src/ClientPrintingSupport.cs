/*
 * Turns discovered printers into JSON descriptors, then reads those same descriptors back to
 * create print licenses and to print. Each descriptor carries PortType, PortValue and
 * ClientPrintType. CreatePrintLicense and Print use these fields to pick one of three routes,
 * tested in this order: LinkOS, paired Bluetooth, then IP. The platform services for logging,
 * Bluetooth, licensing and IP printing are resolved once in the constructor through the
 * Xamarin.Forms DependencyService and shared by every method. Failures inside the try blocks are
 * logged, and the caller gets an empty string, "[]" or a failed PrintResults instead of an
 * exception.
 */
using System;
using Xamarin.Forms;
using LinkOS.Plugin.Abstractions;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Seagull.Mobile.PrintPortal
{
    public class ClientPrintingSupport
    {
        private const string LOGNAME = "PrintPortalClientPrintingSupport";
        private ILogging _log;
        private IBtLicensing _licensingSupport;
        private IBluetoothPrinting _bluetoothSupport;
        private IIPPrinting _ipPrintingSupport;

        public ClientPrintingSupport()
        {
            _log = DependencyService.Get<ILogging>();
            _bluetoothSupport = DependencyService.Get<IBluetoothPrinting>();
            _licensingSupport = DependencyService.Get<IBtLicensing>();
            _ipPrintingSupport = DependencyService.Get<IIPPrinting>();
        }

        /*
         * Serializes the given list of printers into 
         * a JSON string.
         * @param printersList - The list of discovered printers to serialize
         * @return - A JSON string containing the printer details
         */
        public string PrintersListToJsonString(ICollection<BluetoothPrinterData> printersList)
        {
            // A null or empty list gives an empty string here. LinkOSPrintersListToJsonString
            // gives "[]" in the same case, so callers of the two methods must handle different
            // empty results.
            if (printersList == null || printersList.Count == 0)
            {
                return string.Empty;
            }

            try
            {
                JArray retVal = new JArray();
                int count = 0;
                foreach (BluetoothPrinterData bpd in printersList)
                {
                    // PrinterName is also used as DisplayName, and only the first printer is
                    // marked default; with two printers, the first gets IsDefault true and the
                    // second false. PortType "bluetooth" and ClientPrintType "queue" are the
                    // values CreatePrintLicense and Print test to choose the Bluetooth route.
                    // PortValue holds the address they match against the paired list.
                    retVal.Add(new JObject(
                        new JProperty("PrinterName", bpd.PrinterName),
                        new JProperty("DisplayName", bpd.PrinterName),
                        new JProperty("IsDefault", (count == 0)),
                        new JProperty("Source", "client"),
                        new JProperty("ClientPrintType", "queue"),
                        new JProperty("PortType", "bluetooth"),
                        new JProperty("PortValue", bpd.PrinterAddress)));

                    count++;
                }

                return retVal.ToString();
            }
            catch (Exception ex)
            {
                // A serialization error is logged and control falls through to the empty-string
                // return below.
                _log.Exception(LOGNAME, ex);
            }

            return string.Empty;
        }

        /*
         * Serializes the given list of printers into 
         * a JSON string.
         * @param printersList - The list of discovered printers to serialize
         * @return - A JSON string containing the printer details
         */
        public string LinkOSPrintersListToJsonString(ICollection<IDiscoveredPrinter> printersList)
        {
            // A null or empty list still yields a valid empty JSON array.
            if (printersList == null || printersList.Count == 0)
            {
                return "[]";
            }

            try
            {
                JArray retVal = new JArray();
                int count = 0;
                foreach (IDiscoveredPrinter dp in printersList)
                {
                    string printerName = string.Empty;

                    // Only Bluetooth discoveries are checked for a friendly name. Network
                    // discoveries, and Bluetooth ones with an empty name, fall back to the
                    // printer's ToString() text.
                    if (dp is IDiscoveredPrinterBluetooth)
                    {
                        printerName = (dp as IDiscoveredPrinterBluetooth).FriendlyName;
                    }

                    if (string.IsNullOrEmpty(printerName))
                    {
                        printerName = dp.ToString();
                    }

                    // PortType and ClientPrintType are both "linkos", so either field on its own
                    // sends this descriptor down the LinkOS route in CreatePrintLicense and Print.
                    // PortValue is the discovered address, the same value
                    // LinkOSPrinterDiscoverer.GetPrinter searches by.
                    retVal.Add(new JObject(
                        new JProperty("PrinterName", printerName),
                        new JProperty("DisplayName", printerName),
                        new JProperty("IsDefault", (count == 0)),
                        new JProperty("Source", "client"),
                        new JProperty("ClientPrintType", "linkos"),
                        new JProperty("PortType", "linkos"),
                        new JProperty("PortValue", dp.Address)));

                    count++;
                }

                return retVal.ToString();
            }
            catch (Exception ex)
            {
                _log.Exception(LOGNAME, ex);
            }

            return "[]";
        }

        /// <summary>
        /// Builds a license string for the printer described by the JSON in printerData. The
        /// license is tied to this device's hardware ID and to the printer's identity, which is its
        /// name and address, or its model, IP and port. Returns an empty string when no route
        /// applies or any step throws.
        /// </summary>
        public string CreatePrintLicense(string printerData)
        {
            try
            {
                BTPrintLicenseSupport btPrintLicensing = new BTPrintLicenseSupport(_licensingSupport.GetHardwareID());

                JObject printerDataObj = JObject.Parse(printerData);
                // Newtonsoft's indexer returns null for a missing key, so a descriptor without
                // PortType, PortValue or ClientPrintType throws here and ends in the catch below.
                string portType = printerDataObj["PortType"].ToString().ToLowerInvariant();
                string portValue = printerDataObj["PortValue"].ToString();
                string clientPrintType = printerDataObj["ClientPrintType"].ToString().ToLowerInvariant();

                _log.Info(LOGNAME, string.Format("portType={0}, portValue={1}, clientPrintType={2}",
                    portType, portValue, clientPrintType));

                bool isLinkOS = portType.Equals("linkos", StringComparison.OrdinalIgnoreCase) ||
                    clientPrintType.Equals("linkos", StringComparison.OrdinalIgnoreCase);
                bool isBluetooth = portType.Equals("bluetooth", StringComparison.OrdinalIgnoreCase) ||
                            clientPrintType.Equals("queue", StringComparison.OrdinalIgnoreCase);
                _log.Info(LOGNAME, string.Format("isBluetooth={0}", isBluetooth));

                // LinkOS is tested first, so a descriptor with PortType "linkos" and
                // ClientPrintType "queue" gets a LinkOS license, not a Bluetooth one.
                if (isLinkOS)
                {
                    string printerName = printerDataObj["PrinterName"].ToString();
                    _log.Info(LOGNAME, string.Format("printerName={0}", printerName));
                    string licenseStr = btPrintLicensing.CreateLinkOSPrinterLicense(printerName, portValue);
                    _log.Info(LOGNAME, string.Format("PrintLicense={0}", licenseStr));
                    return licenseStr;
                }

                if (isBluetooth)
                {
                    string printerName = printerDataObj["PrinterName"].ToString();
                    _log.Info(LOGNAME, string.Format("printerName={0}", printerName));
                    // Both name and address must equal a currently paired printer. The license is
                    // built from the paired record rather than from the JSON. If nothing matches,
                    // control reaches the failure log and returns an empty string.
                    foreach (BluetoothPrinterData pairedPrinter in _bluetoothSupport.GetPairedPrinters())
                    {
                        if (printerName == pairedPrinter.PrinterName && portValue == pairedPrinter.PrinterAddress)
                        {
                            _log.Info(LOGNAME, "Found matching bluetooth printer. Creating print license now.");
                            string licenseStr = btPrintLicensing.CreateBluetoothPrinterLicense(pairedPrinter);
                            _log.Info(LOGNAME, string.Format("PrintLicense={0}", licenseStr));
                            return licenseStr;
                        }
                    }
                    _log.Warning(LOGNAME, "Unable to find matching bluetooth printer.");
                }
                else if (portType.Equals("ip", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info(LOGNAME, "Printer is IP. Creating print license now.");
                    // ServerPrinterModelName is read only on the IP route; if it is missing, the
                    // call throws and the exception is caught below.
                    string model = printerDataObj["ServerPrinterModelName"].ToString();

                    string[] ipAndPort = portValue.Split('|');
                    string ipAddress = string.Empty;
                    int port = 0;
                    if (ipAndPort.Length == 2)
                    {
                        ipAddress = ipAndPort[0];
                        int.TryParse(ipAndPort[1], out port);
                    }

                    _log.Info(LOGNAME, string.Format("PortValue={0}, IPAddress={1}, PortNumber={2}", portValue, ipAddress, port));

                    string licenseStr = btPrintLicensing.CreateIPPrintLicense(model, ipAddress, port);
                    _log.Info(LOGNAME, string.Format("PrintLicense={0}", licenseStr));

                    return licenseStr;
                }
                else
                {
                    _log.Error(LOGNAME, "Printer is neither Bluetooth nor IP. Unable to create print license.");
                }

            }
            catch (Exception e)
            {
                _log.Exception(LOGNAME, e);
            }

            // Every path that did not return a license ends here, including an unmatched Bluetooth
            // printer, an unknown port type and a caught exception.
            _log.Error(LOGNAME, "Failed to create print license for printer with data " + printerData);
            return string.Empty;
        }

        /// <summary>
        /// Decrypts the PrintCode in printerData, checking it against the same printer identity
        /// used when its license was created, then sends the resulting bytes by the matching route.
        /// Errors in the try block come back as a failed PrintResults carrying the printer name.
        /// </summary>
        public async Task<PrintResults> Print(string printerData)
        {
            _log.Info(LOGNAME, string.Format("Printing to printer with printer data {0}", printerData));
            byte[] printLicense = null;
            BluetoothPrinterData matchingPrinter = null;
            string ipAddress = string.Empty;
            int portNum = 0;
            // This line runs before the try block, so an exception from GetHardwareID is not
            // caught here and faults the returned task.
            BTPrintLicenseSupport btPrintLicensing = new BTPrintLicenseSupport(_licensingSupport.GetHardwareID());
            string printerName = string.Empty;
            try
            {
                JObject printerDataObj = JObject.Parse(printerData);
                string portType = printerDataObj["PortType"].ToString().ToLowerInvariant();
                string portValue = printerDataObj["PortValue"].ToString();
                string clientPrintType = printerDataObj["ClientPrintType"].ToString().ToLowerInvariant();
                // PrintCode is required on every route; if it is absent, the call throws and the
                // catch below returns a failed result.
                string printCode = printerDataObj["PrintCode"].ToString();

                _log.Info(LOGNAME, string.Format("portType={0} PortValue={1} ClientPrintType={2}",
                    portType, portValue, clientPrintType));

                bool isLinkOS = portType.Equals("linkos", StringComparison.OrdinalIgnoreCase) ||
                    clientPrintType.Equals("linkos", StringComparison.OrdinalIgnoreCase);

                bool isBluetooth = (portType.Equals("bluetooth", StringComparison.OrdinalIgnoreCase) ||
                                clientPrintType.Equals("queue", StringComparison.OrdinalIgnoreCase));
                _log.Info(LOGNAME, string.Format("isBluetooth={0}", isBluetooth));

                if (isLinkOS)
                {
                    printerName = printerDataObj["PrinterName"].ToString();
                    // The print code is validated against both the name and the address that the
                    // LinkOS license was created for.
                    printLicense = btPrintLicensing.ValidateAndDecryptPrintCodeForLinkOSPrinter(printCode, printerName, portValue);
                }
                else
                {
                    if (isBluetooth)
                    {
                        printerName = printerDataObj["PrinterName"].ToString();
                        // Uses the same name-and-address matching as CreatePrintLicense, so only a
                        // printer that is still paired can be printed to.
                        foreach (BluetoothPrinterData pairedPrinter in _bluetoothSupport.GetPairedPrinters())
                        {
                            if (printerName == pairedPrinter.PrinterName && portValue == pairedPrinter.PrinterAddress)
                            {
                                matchingPrinter = pairedPrinter;
                                break;
                            }
                        }

                        if (matchingPrinter != null)
                        {
                            printLicense = btPrintLicensing.ValidateAndDecryptPrintCodeForBluetoothPrinter(printCode, matchingPrinter);
                        }
                        else
                        {
                            _log.Error(LOGNAME, string.Format("Could not find matching bluetooth printer for {0}. Unable to print.", printerName));
                        }
                    }
                    else if (portType.Equals("ip", StringComparison.OrdinalIgnoreCase))
                    {
                        string model = printerDataObj["ServerPrinterModelName"].ToString();
                        string[] ipAndPortNumber = portValue.Split('|');
                        if (ipAndPortNumber.Length == 2)
                        {
                            ipAddress = ipAndPortNumber[0];
                            int.TryParse(ipAndPortNumber[1], out portNum);
                        }

                        // For IP printers the address stands in as the name in failure messages;
                        // it is empty when PortValue was malformed.
                        printerName = ipAddress;

                        _log.Info(LOGNAME, string.Format("Printing to IP Printer: IP:{0}, Port:{1}, Model:{2}",
                            ipAddress, portNum, model));

                        printLicense = btPrintLicensing.ValidateAndDecryptPrintCodeForIPPrinter(printCode, model, ipAddress, portNum);
                    }
                    else
                    {
                        _log.Error(LOGNAME, "Printer is neither bluetooth nor IP. Unable to print.");
                    }
                }


                // A null or empty license stops printing on every route. This covers an unmatched
                // Bluetooth printer and an unrecognised port type, neither of which sets
                // printLicense.
                if (printLicense == null || printLicense.Length == 0)
                {
                    _log.Error(LOGNAME, "Failed to decode license information. Unable to print.");
                    return new PrintResults(false, "Failed to decode license information");
                }

                // These tests repeat the earlier route choice, so each printer receives the data
                // decrypted for its own identity.
                if (isLinkOS)
                {
                    return await LinkOSPrintSupport.Print(printerName, portValue, printLicense);
                }

                if (isBluetooth && matchingPrinter != null)
                {
                    return _bluetoothSupport.Print(matchingPrinter, printLicense);
                }
                else if (portType.Equals("ip", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info(LOGNAME, "Printing to IP printer now...");
                    return _ipPrintingSupport.PrintToIPPrinter(ipAddress, portNum, printLicense);
                }
                else
                {
                    return new PrintResults(false, string.Format("Failed to send print code to {0}.", printerName));
                }
            }
            catch (Exception e)
            {
                // Only the stack trace is logged; the exception message goes back to the caller
                // inside the result.
                _log.Error(LOGNAME, e.StackTrace);
                return new PrintResults(false, string.Format("Failed to send print code to {0}. {1}", printerName, e.Message));
            }
        }
    }
}
