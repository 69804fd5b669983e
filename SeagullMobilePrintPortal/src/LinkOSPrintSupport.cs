using System;
using System.Text;
using System.Threading.Tasks;
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using Seagull.Mobile.PrintPortal.Properties;


namespace Seagull.Mobile.PrintPortal
{
    /// <summary>
    /// This class handles using the LinkOS SDK to print to LinkOS printers
    /// </summary>
    public static class LinkOSPrintSupport
    {

        /// <summary>
        /// Connect to the printer and attempts to print the label.
        /// </summary>
        /// <returns>Success = printed successfully, otherwise failed with an error message</returns>
        public static async Task<PrintResults> Print( string printerName, string printerAddress, byte[] printCodeBytes )
        {
            // PrintResults object to be returned
            PrintResults result;

            // See if the printer is available, if not run the tcp discovery for new printers
            var discoveredPrinter = LinkOSPrinterDiscoverer.GetPrinter( printerAddress );
            // GetPrinter returns null when the address is not in the discovered list, so a
            // discovery pass runs once and the lookup is tried a single time more; there is no
            // further retry.
            if ( discoveredPrinter == null )
            { 
                var discoverer = new LinkOSPrinterDiscoverer();
                await discoverer.DiscoverPrinters();
                discoveredPrinter = LinkOSPrinterDiscoverer.GetPrinter( printerAddress );
            }

            // If it is still null, the printer can't be found on the network
            if ( discoveredPrinter == null )
            {
                // Both the name and the address go into the message, so the user can tell which
                // configured printer could not be reached.
                result = new PrintResults( false, string.Format( AppResources.CannotFindPrinterError, printerName, printerAddress ) );
            }
            else
            {
                // Used to keep track of failure type
                bool failedWhileConnected = false;

                // Try to connect to the printer and print the label
                IConnection printerConnection = null;
                try
                {
                    // Connect to the printer
                    printerConnection = discoveredPrinter.Connection;
                    printerConnection.Open();
                    // Everything from here on is a failure after Open succeeded, which picks the
                    // error message in the catch block.
                    failedWhileConnected = true; // if it fails now, it failed after making the connection

                    // Create a zebra printer instance
                    IZebraPrinter printer = ZebraPrinterFactory.Current.GetInstance( printerConnection );

                    // Make sure the printer can handle ZPL, set it if it can't
                    PrintResults zplModeResults = LinkOSPrintSupport.SetPrinterToZPLMode( printerConnection, printerName );
                    // Returning from inside the try still runs the finally block, so the
                    // connection is closed on this early exit.
                    if ( !zplModeResults.Success )
                    {
                        return zplModeResults;
                    }

                    // Check the printer status before writing
                    IPrinterStatus currentStatus = printer.CurrentStatus;
                    if ( !currentStatus.IsReadyToPrint )
                    {
                        // Nothing is written when the printer is not ready, so a faulted printer
                        // never gets print data queued.
                        return new PrintResults( false, FormatPrintFailureMessage( currentStatus, AppResources.PrintNotReady ) );
                    }

                    // Write the print command to the printer
                    printerConnection.Write( printCodeBytes );

                    // Wait for the printer to finish printing (if the shape causes more than one label to be printed this wouldn't work)
                    currentStatus = printer.CurrentStatus;
                    // The loop stops as soon as the buffer empties or the printer stops being
                    // ready; a fault while printing ends the wait and is reported below.
                    while ( currentStatus.NumberOfFormatsInReceiveBuffer > 0 && currentStatus.IsReadyToPrint )
                    {
                        currentStatus = printer.CurrentStatus;
                        // This blocks the calling thread for 100 ms per poll instead of awaiting,
                        // and there is no upper limit on how long it can wait.
                        Task.Delay( 100 ).Wait();
                    }

                    // Check the printer status to see if printing failed
                    if ( !currentStatus.IsReadyToPrint )
                    {
                        // Checking if the printer status after the print failed is necessary because if the printer has an error waiting to be read,
                        // such as a head open error or out of paper, and you send print commands, the printer doesn't notice the print commands.
                        // After you close the printer (even if you leave the printer setting control), then reconnect,
                        // the printer will start printing again because it is now calling for it because its status now matches the status set in the print commands.
                        // To get around this, we check the posted printer status, and if it isn't ready, go ahead and print a failure message.
                        return new PrintResults( false, FormatPrintFailureMessage( currentStatus, AppResources.PostPrintStatusFailure ) );
                    }
                }
                catch ( Exception ex )
                {
                    // An exception thrown before or during Open is reported as a connection error
                    // without the exception text; after Open, the exception message is shown.
                    if ( failedWhileConnected )
                    {
                        return new PrintResults( false, string.Format( AppResources.GenericPrintErrorAfterConnection, printerName, ex.Message ) );
                    }
                    return new PrintResults( false, string.Format( AppResources.ConnectionErrorAfterDiscovery, printerName, printerAddress ) );
                }
                finally
                {
                    // Close the connection of the printer was connected to
                    if ( printerConnection != null && printerConnection.IsConnected )
                    {
                        // Closing only when IsConnected avoids closing a connection that never
                        // opened or has already dropped.
                        printerConnection.Close();
                    }
                }

                // If we made it this far it was a success
                result = new PrintResults( true, string.Empty );
            }

            // Only reached when the printer was not found or every check passed; every other path
            // returns earlier.
            return result;
        }

        /// <summary>
        /// Adds individual descriptions of a failed print to the base print failure message
        /// </summary>
        /// <param name="status">IPrinterStatus object from a LinkOS SDK printer</param>
        /// <param name="baseMessage">The message string to use as the base of the results</param>
        /// <returns>Base message + individual printer problems</returns>
        private static string FormatPrintFailureMessage( IPrinterStatus status, string baseMessage )
        {
            // Use the printer's status message if no specific issue was found 
            string message = string.Format( AppResources.PrinterStatusGeneric, status.Status );

            // Show the individual set printer issue
            if ( status.IsHeadOpen )
            {
                // Only one fault is reported, in this order: head open, head too hot, paper out,
                // paused, ribbon out. The generic status text is used only when none of these
                // flags is set.
                message = AppResources.PrinterHeadOpen;
            }
            else if ( status.IsHeadTooHot )
            {
                message = AppResources.PrinterHeadTooHot;
            }
            else if ( status.IsPaperOut )
            {
                message = AppResources.PrinterPaperOut;
            }
            else if ( status.IsPaused )
            {
                message = AppResources.PrinterPaused;
            }
            else if ( status.IsRibbonOut )
            {
                message = AppResources.PrinterRibbonOut;
            }

            // Add the message to the base message
            return string.Format( "{0} {1}", baseMessage, message );
        }

        /// <summary>
        /// Checks to see if the printer has ZPL available and sets the printer to ZPL print mode is possible 
        /// </summary>
        /// <param name="printerConnection">Printer connection object</param>
        /// <param name="printerName">The name of the printer used in any error messages</param>
        /// <returns>The results</returns>
        private static PrintResults SetPrinterToZPLMode( IConnection printerConnection, string printerName )
        {
            // Connect to the printer if necessary
            if ( !printerConnection.IsConnected )
            {
                // Print opens the connection before calling this, so the open here only runs when
                // the method is called on a closed connection.
                printerConnection.Open();
            }

            // Get the device's languages
            byte[] languagesBuffer = printerConnection.SendAndWaitForResponse( Encoding.UTF8.GetBytes( "! U1 getvar \"device.languages\"\r\n" ), 500, 100 );
            // The query waits up to 500 ms for a response and 100 ms between reads. An empty
            // response fails the "zpl" check and falls through to the setvar attempt.
            string responseString = Encoding.UTF8.GetString( languagesBuffer, 0, languagesBuffer.Length );

            // If the response has "zpl" in it, the printer can use ZPL, and is set to ZPL mode
            if ( !string.IsNullOrEmpty( responseString ) &&
                 responseString.ToLowerInvariant().Contains( "zpl" ) )
            {
                // The check is a case-insensitive substring match, so any reported language list
                // that contains "zpl" counts as ZPL mode.
                return new PrintResults( true, string.Empty );
            }
            else
            {
                // Try to set the printer to ZPL
                printerConnection.Write( Encoding.UTF8.GetBytes( "! U1 setvar \"device.languages\" \"zpl\"\r\n" ) );

                // Query again to verify the language is now set to ZPL
                languagesBuffer = printerConnection.SendAndWaitForResponse( Encoding.UTF8.GetBytes( "! U1 getvar \"device.languages\"\r\n" ), 500, 100 );
                // The same getvar query is sent again so the result reflects what the printer
                // actually accepted, not just that setvar was written.
                responseString = Encoding.UTF8.GetString( languagesBuffer, 0, languagesBuffer.Length );

                // If the response has "zpl" in it, the printer can use ZPL, and is set to ZPL mode
                if ( !string.IsNullOrEmpty( responseString ) &&
                     responseString.ToLowerInvariant().Contains( "zpl" ) )
                {
                    // Success here means the setvar took effect; a printer without ZPL support
                    // keeps reporting no "zpl" and falls to the error below.
                    return new PrintResults( true, string.Empty );
                }
                else
                {
                    // If we made it here, the printer doesn't have ZPL language functionality
                    return new PrintResults( false, string.Format( AppResources.UnableToSetZPLModeError, printerName ) );
                }

            }
        }
    }
}
