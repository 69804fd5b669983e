// Stand-in for a label printer on a TCP port: reads the command line and runs PrinterStandIn until stopped.
using System;
using System.Net;
using System.Threading;

namespace Printer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string listen = "127.0.0.1:9100";
            string outPath = "labels.prn";
            string languages = "zpl";
            bool zplSettable = true;
            string fault = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--listen": listen = args[i + 1]; break;
                    case "--out": outPath = args[i + 1]; break;
                    case "--languages": languages = args[i + 1]; break;
                    case "--zpl-settable": zplSettable = bool.Parse(args[i + 1]); break;
                    case "--fault": fault = args[i + 1]; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            var printer = new PrinterStandIn(IPEndPoint.Parse(listen), outPath, languages, zplSettable, fault);
            int port = printer.Start();
            Console.WriteLine($"Printer listening on {IPEndPoint.Parse(listen).Address}:{port}, writing to {outPath}");
            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.Wait();
            printer.Stop();
        }
    }
}
