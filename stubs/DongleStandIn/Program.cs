// STAND-IN: plays the Contoso IoT Stick, the BLE router dongle that these machines lack, on the far
// end of a socat pseudo-terminal pair. It answers 'SCAN <ms>' and 'STOP' with 'OK' and, during a
// scan of N ms, posts at N/2 and at N the tags that it hears: the lines (mac,rssi,type,data) of a
// text file, read afresh at each post.
// Usage: dotnet DongleStandIn.dll <serial port> <tags file> <router mac>
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace DongleStandIn
{
    class Program
    {
        static SerialPort _port;
        static readonly object _writeLock = new object();

        static void Main(string[] args)
        {
            string tagsFile = args[1];
            string routerMac = args[2];
            CancellationTokenSource scan = new CancellationTokenSource();

            _port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One) { NewLine = "\r\n" };
            _port.Open();

            Console.WriteLine($"DongleStandIn: listening on '{args[0]}'.");

            while (true)
            {
                string line = _port.ReadLine();

                Console.WriteLine($"DongleStandIn: RXD '{line}'");

                if (line == "STOP" || line.StartsWith("SCAN "))
                {
                    scan.Cancel();
                    scan = new CancellationTokenSource();
                    CancellationToken token = scan.Token;

                    if (line != "STOP" && int.TryParse(line.Substring("SCAN ".Length), out int milliseconds))
                        Task.Run(() => runScan(milliseconds, tagsFile, routerMac, token));

                    write("OK");
                }
            }
        }

        static async Task runScan(int milliseconds, string tagsFile, string routerMac, CancellationToken token)
        {
            for (int post = 0; post < 2; post++)
            {
                await Task.Delay(milliseconds / 2, token);

                foreach (string tag in File.ReadAllLines(tagsFile))
                {
                    if (!string.IsNullOrWhiteSpace(tag))
                        write("ENTRY " + tag.Trim());
                }

                write("POSTCOMPLETE " + routerMac);
            }
        }

        static void write(string line)
        {
            lock (_writeLock)
            {
                _port.WriteLine(line);
            }
        }
    }
}
