using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using LoggerLibrary;

namespace SelvelorBLEDongleLibrary
{
    /// <summary>
    /// The dongle's serial line: 115200 baud, 8N1, ASCII lines ending CR LF.
    /// </summary>
    public class SerialPortTransport
    {
        public class PortInformation
        {
            /// <summary>
            /// The friendly name, as the port's driver names it.
            /// </summary>
            public string PortName { get; set; }
            /// <summary>
            /// The name to open.
            /// </summary>
            public string ComPort { get; set; }
        }

        public const int BAUD_RATE = 115200;
        public const string USB_SERIAL_PORT_PREFIX = "/dev/ttyUSB";

        public event Action<string> LineReceived;

        private readonly SerialPort _port;
        private readonly ConsoleLogger _appLogger;

        public SerialPortTransport(string portName, ConsoleLogger appLogger)
        {
            _port = new SerialPort(portName, BAUD_RATE, Parity.None, 8, StopBits.One) { NewLine = "\r\n" };
            _appLogger = appLogger;
        }

        public static List<PortInformation> GetPortInformation()
        {
            List<PortInformation> ports = new List<PortInformation>();

            // USB serial ports get the friendly name that their driver gives them on Windows.
            foreach (string portName in SerialPort.GetPortNames())
            {
                ports.Add(new PortInformation()
                {
                    PortName = portName.StartsWith(USB_SERIAL_PORT_PREFIX) ? $"USB Serial Port ({portName})" : portName,
                    ComPort = portName
                });
            }

            return ports;
        }

        /// <summary>
        /// Opens the port and hands each received line on through LineReceived.
        /// </summary>
        public bool Open()
        {
            try
            {
                _port.Open();
            }
            catch (Exception ex)
            {
                _appLogger?.LogError($"SerialPortTransport: '{_port.PortName}' will not open: {ex.Message}");

                return false;
            }

            Task.Run(() =>
            {
                try
                {
                    while (true)
                        LineReceived?.Invoke(_port.ReadLine());
                }
                catch (Exception ex)
                {
                    _appLogger?.LogError($"SerialPortTransport: Reading '{_port.PortName}' ended: {ex.Message}");
                }
            });

            return true;
        }

        public bool Send(string line)
        {
            try
            {
                _port.WriteLine(line);

                return true;
            }
            catch (Exception ex)
            {
                _appLogger?.LogError($"SerialPortTransport: Sending '{line}' failed: {ex.Message}");

                return false;
            }
        }
    }
}
