// The phone stand-in's start: `dotnet run --project stubs/AndroidDevice [-- device.json]`. Prints the screen, then reads one
// command a line from standard input and prints the screen after each; end of input or `quit` pauses the app and exits.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AndroidDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string projectDirectory = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == "ProjectDirectory").Value;
            using (var phone = new Phone(args.Length > 0 ? args[0] : Path.Combine(projectDirectory, "device.json")))
            {
                Console.WriteLine(phone.Start());
                string line;
                while (!phone.Finished && (line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    if (Console.IsInputRedirected)
                    {
                        Console.WriteLine();
                        Console.WriteLine("> " + line.Trim());
                    }
                    Console.WriteLine(phone.Run(line));
                }
                phone.Quit();
            }
        }
    }
}
