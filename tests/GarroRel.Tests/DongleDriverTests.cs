/*
 * Tests SelvelorDongleDriver against a scripted dongle on a serial port pair provided by Rig.
 * Lines written to _dongleEnd reach the driver opened on _rig.NearPort, and the driver's commands
 * are read back from _dongleEnd. Each test builds its own driver, transport and router through
 * driverOn.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using LoggerLibrary;
using SelvelorBLEDongleLibrary;
using Xunit;

namespace GarroRel.Tests
{
    public class DongleDriverTests : System.IDisposable
    {
        private readonly Rig _rig = new Rig();
        private readonly SerialPort _dongleEnd;

        public DongleDriverTests()
        {
            // The 3000 ms ReadTimeout makes ReadLine fail a test instead of hanging when the
            // driver sends nothing.
            _dongleEnd = new SerialPort(_rig.FarPort, 115200) { NewLine = "\r\n", ReadTimeout = 3000 };
            _dongleEnd.Open();
        }

        public void Dispose()
        {
            _dongleEnd.Close();
            _rig.Dispose();
        }

        private SelvelorDongleDriver driverOn(string port)
        {
            ConsoleLogger logger = new ConsoleLogger();
            return new SelvelorDongleDriver(new SerialPortTransport(port, logger), new SelvelorRouter(logger), logger);
        }

        [Fact]
        public void EachPostHandsOnItsOwnEntriesWithTheRouterMac()
        {
            SelvelorDongleDriver driver = driverOn(_rig.NearPort);
            List<List<SelvelorRouter.RouterEntry>> posts = new List<List<SelvelorRouter.RouterEntry>>();
            driver.SelvelorDonglePostComplete += (s, a) => posts.Add(a.RouterEntries);

            // The second line has only one field, so the router drops it. The third line splits
            // into at most four fields, so "a,b" stays whole as the data.
            _dongleEnd.Write("ENTRY AA:00:00:00:00:01,-61,IBEACON,0201\r\nENTRY broken\r\nENTRY AA:00:00:00:00:02,-70,EDDYSTONE,a,b\r\n" +
                "POSTCOMPLETE 11:22:33:44:55:66\r\nPOSTCOMPLETE 11:22:33:44:55:66\r\n");
            Assert.True(SpinWait.SpinUntil(() => posts.Count == 2, 3000));

            Assert.Equal("11:22:33:44:55:66", driver.MAC);
            Assert.Equal(2, posts[0].Count);
            // NodeTag rebuilds the line exactly, showing that the comma inside the data survived
            // the round trip.
            Assert.Equal("AA:00:00:00:00:02,-70,EDDYSTONE,a,b", posts[0][1].NodeTag);
            Assert.Equal(-61, posts[0][0].RSSI);
            // The second POSTCOMPLETE arrives with no entries in between and yields an empty list,
            // because the first post took the table.
            Assert.Empty(posts[1]);
        }

        [Fact]
        public void StartAndStopScanAreTrueOnlyWhenTheDongleAnswers()
        {
            SelvelorDongleDriver driver = driverOn(_rig.NearPort);

            // With no "OK" coming back, each call waits out ANSWER_TIMEOUT_MS and returns false,
            // yet the command still reaches the dongle end.
            Assert.False(driver.StartScan(1000));
            Assert.Equal("SCAN 1000", _dongleEnd.ReadLine());
            Assert.False(driver.StopScan());
            Assert.Equal("STOP", _dongleEnd.ReadLine());

            // Reads the next command and answers it, so the following StartScan gets its "OK"
            // within the timeout.
            Task.Run(() =>
            {
                _dongleEnd.ReadLine();
                _dongleEnd.WriteLine("OK");
            });
            Assert.True(driver.StartScan(1000));
            Assert.Equal(SelvelorDongleDriver.DongleState.Scanning, driver.BLEDongleState);

            // A port that cannot be opened leaves the driver Closed, so StopScan fails at once
            // without sending anything.
            Assert.False(driverOn(_rig.Dir + "/absent").StopScan());
        }
    }
}
