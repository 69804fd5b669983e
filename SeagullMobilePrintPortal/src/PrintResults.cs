namespace Seagull.Mobile.PrintPortal
{
    /// <summary>
    /// Stores the result of a print attempt that has the possibility of failing
    /// </summary>
    public class PrintResults
    {
        /// <summary>
        /// When Success is true, ErrorMessage is always string.Empty in the shown callers.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public PrintResults( bool success, string message )
        {
            // Both values are set together, so a result never carries a message without its
            // success flag.
            Success = success;
            ErrorMessage = message;
        }
    }
}
