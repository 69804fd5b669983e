// Stand-in of the LinkOS printer SDK (cross-platform half): printer status over ~HS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LinkOS.Plugin.Abstractions;

namespace LinkOS.Plugin
{
    public class ZebraPrinterFactory
    {
        public static ZebraPrinterFactory Current { get; } = new ZebraPrinterFactory();

        public IZebraPrinter GetInstance(IConnection connection) => new Printer(connection);

        private sealed class Printer : IZebraPrinter
        {
            private readonly IConnection _connection;

            public Printer(IConnection connection)
            {
                _connection = connection;
            }

            public IPrinterStatus CurrentStatus =>
                new PrinterStatus(_connection.SendAndWaitForResponse(Encoding.ASCII.GetBytes("~HS"), 3000, 200));
        }

        private sealed class PrinterStatus : IPrinterStatus
        {
            /// <summary>Parses the three host-status strings, each STX fields ETX CR LF.</summary>
            public PrinterStatus(byte[] response)
            {
                string text = Encoding.ASCII.GetString(response);
                var strings = new List<string[]>();
                int start;
                int end = 0;
                while ((start = text.IndexOf('\x02', end)) >= 0 && (end = text.IndexOf('\x03', start)) >= 0)
                {
                    strings.Add(text.Substring(start + 1, end - start - 1).Split(','));
                }
                if (strings.Count < 3 || strings[0].Length < 12 || strings[1].Length < 4)
                {
                    throw new FormatException("The printer's status answer could not be read.");
                }
                Func<int, int, bool> flag = (s, f) => strings[s - 1][f - 1].Trim() == "1";
                IsPaperOut = flag(1, 2);
                IsPaused = flag(1, 3);
                NumberOfFormatsInReceiveBuffer = int.Parse(strings[0][4], CultureInfo.InvariantCulture);
                IsHeadTooHot = flag(1, 12);
                IsHeadOpen = flag(2, 3);
                IsRibbonOut = flag(2, 4);
            }

            public bool IsReadyToPrint => !(IsHeadOpen || IsHeadTooHot || IsPaperOut || IsPaused || IsRibbonOut);
            public int NumberOfFormatsInReceiveBuffer { get; }
            public bool IsHeadOpen { get; }
            public bool IsHeadTooHot { get; }
            public bool IsPaperOut { get; }
            public bool IsPaused { get; }
            public bool IsRibbonOut { get; }

            public string Status
            {
                get
                {
                    string[] names = { "head open", "head too hot", "paper out", "paused", "ribbon out" };
                    bool[] set = { IsHeadOpen, IsHeadTooHot, IsPaperOut, IsPaused, IsRibbonOut };
                    string faults = string.Join(", ", names.Where((name, i) => set[i]));
                    return faults.Length == 0 ? "ready" : faults;
                }
            }
        }
    }
}
