/*
 * Runs the built program end to end. Each test starts the Rig and a StandIn process serving two
 * tags on the far pseudo-terminal, then the program, and drives it by writing settings, publishing
 * commands and typing keys. Assertions read the program's console lines and the payloads seen by a
 * subscriber on the publish topic. Timing checks use the timestamp the logger writes at the start
 * of each line, so pipe and polling delays do not skew the measured intervals.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarroRel.Tests
{
    /// <summary>
    /// What the program does, through the built program in a pseudo-terminal, with mosquitto,
    /// socat and the dongle stand-in around it.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string TAG_1 = "AA:BB:CC:DD:EE:01,-61,IBEACON,0201061a";
        /// <summary>
        /// TAG_2's data holds a comma, and the router table check expects it printed whole as
        /// hello,world.
        /// </summary>
        private const string TAG_2 = "AA:BB:CC:DD:EE:02,-75,EDDYSTONE,hello,world";
        private const string SCAN_STARTED = "BLE scan started";

        private readonly Rig _rig = new Rig();
        private Proc _published;

        public ProgramTests()
        {
            _rig.StartStandIn(TAG_1, TAG_2);
        }

        public void Dispose() => _rig.Dispose();

        /// <summary>
        /// Subscribes before starting the program so no publication is missed, then returns only
        /// once the program logs its broker connection.
        /// </summary>
        private Proc startConnected()
        {
            _published = _rig.Subscribe(Rig.PUBLISH_TOPIC);
            Proc app = _rig.RunApp(_rig.Settings(_rig.NearPort));
            app.WaitFor("Connected to");
            return app;
        }

        private void command(string json)
        {
            _rig.Publish(Rig.SUBSCRIBE_TOPIC, json);
        }

        /// <summary>
        /// The logger's own timestamp of a line.
        /// </summary>
        private static DateTime logged((DateTime Time, string Line) line)
        {
            // Parses the first 23 characters of the line, so a line without a timestamp prefix
            // makes DateTime.Parse throw.
            return DateTime.Parse(line.Line.Substring(0, 23));
        }

        private static void assertExits(Proc app)
        {
            // Allows ten seconds for the program to exit, then expects a zero exit code.
            Assert.True(app.Process.WaitForExit(10000), "the app did not exit");
            Assert.Equal(0, app.Process.ExitCode);
        }

        [Fact]
        public void StartPrintsCredentialsAndHostData_EnterCloses()
        {
            Proc app = _rig.RunApp(_rig.Settings(_rig.NearPort));

            app.WaitFor("App: GarroRel");
            app.WaitFor("***MQTT Broker Credentials:***");
            app.WaitFor($"Port: {_rig.Port}");
            app.WaitFor("Subscribe Topic: " + Rig.SUBSCRIBE_TOPIC);
            app.WaitFor("***Host Data:***");
            app.WaitFor("Latitude: 52.5");
            app.WaitFor("COM Port: " + _rig.NearPort);
            app.WaitFor("Press 'Enter' to close app!");

            // A carriage return is what Enter sends through the pseudo-terminal.
            app.Send("\r");
            assertExits(app);
        }

        /// <summary>
        /// Cases are: no settings file at all, truncated JSON, azureiot true without broker fields,
        /// a server with no port or credentials, and full broker settings with an empty comPort and
        /// a line break. Each must end in the program's own message and its exit prompt.
        /// </summary>
        [Theory]
        [InlineData(null, "Error: 'host_credentials.txt' NOT found in")]
        [InlineData("{\"azureiot\":\"false\",\"server\":", "Invalid MQTT broker credentials")]
        [InlineData("{\"azureiot\":\"true\",\"latitude\":1,\"longitude\":2,\"major\":1,\"minor\":2}", "Invalid MQTT broker credentials")]
        [InlineData("{\"azureiot\":\"false\",\"server\":\"127.0.0.1\",\"latitude\":1,\"longitude\":2,\"major\":1,\"minor\":2}", "Invalid MQTT broker credentials")]
        [InlineData("{\"azureiot\":\"false\",\"server\":\"127.0.0.1\",\"port\":1883,\"user\":\"u\",\"password\":\"p\",\"publishTopic\":\"t\",\"subscribeTopic\":\"c\",\"publishQoS\":1,\"subscribeQoS\":1,\n\"latitude\":1,\"longitude\":2,\"major\":1,\"minor\":2,\"comPort\":\"\"}", "Invalid MQTT broker credentials")]
        public void BadSettingsEndInTheProgramsOwnMessage(string settings, string message)
        {
            Proc app = _rig.RunApp(settings);

            app.WaitFor(message);
            app.WaitFor("Press any key to exit app");
            // No stack-trace lines may appear, so the failure must be reported by the program
            // rather than by an unhandled exception.
            Assert.Empty(app.Lines("   at "));

            app.Send("x");
            assertExits(app);
        }

        [Fact]
        public void NoComPortAndNoUsbSerialPort_NotFoundAndExits()
        {
            // With an empty comPort and no USB serial port on the machine, the program must report
            // the device missing and then wait for a key.
            Proc app = _rig.RunApp(_rig.Settings(""));

            app.WaitFor("Contoso IoT Stick NOT found...");
            app.WaitFor("Press any key to exit application...");

            app.Send("\r");
            assertExits(app);
        }

        [Fact]
        public void DongleComesUp_EachScanReportsAndPublishesItsTags()
        {
            Proc app = startConnected();
            app.WaitFor("Contoso IoT Stick found on COM Port: '" + _rig.NearPort + "'");
            // At start the program halts any scan and reaches InitComplete before it receives any
            // command.
            app.WaitFor("stopDongleScanState: BLE scan halted...");
            app.WaitFor("StopDongleScan -> InitComplete");

            command("{\"command\":\"post_interval\",\"interval_ms\":1500,\"scan_duration_ms\":1000}");
            app.WaitFor("### Router Table ###");
            app.WaitFor("Router MAC: " + Rig.ROUTER_MAC);
            app.WaitFor("EDDYSTONE           hello,world");
            _published.WaitFor("AA:BB:CC:DD:EE:02");

            // The first two payloads are the two tags in file order. Each carries the router MAC
            // and the settings' latitude, longitude, major and minor as strings.
            JObject[] tags = _published.Payloads().Take(2).Select(JObject.Parse).ToArray();
            Assert.Equal(new[] { "AA:BB:CC:DD:EE:01", "AA:BB:CC:DD:EE:02" }, tags.Select(t => (string)t["mac"]));
            foreach (JObject tag in tags)
            {
                Assert.Equal(Rig.ROUTER_MAC, (string)tag["router_mac"]);
                Assert.Equal(new[] { "52.5", "13.25", "3", "9" }, new[] { "router_lat", "router_long", "router_major", "router_minor" }.Select(k => (string)tag[k]));
            }

            // Emptying the tags file makes the next scan find nothing, yet a payload with the
            // router fields is still published. WaitFor returns the first line containing
            // {"router_mac", which relies on the tag payloads not containing it.
            File.WriteAllText(_rig.TagsFile, "");
            JObject tagless = JObject.Parse(_published.WaitFor("{\"router_mac\"").Line);
            Assert.Equal(Rig.ROUTER_MAC, (string)tagless["router_mac"]);
            Assert.Equal("9", (string)tagless["router_minor"]);
        }

        [Fact]
        public void TestCommandIsEchoedOnThePublishTopic()
        {
            startConnected();

            command("{\"command\":\"test\",\"message\":\"hello router\"}");

            _published.WaitFor("hello router");
        }

        [Fact]
        public void PostIntervalRepeatsScansAtThatPace()
        {
            Proc app = startConnected();

            command("{\"command\":\"post_interval\",\"interval_ms\":2000,\"scan_duration_ms\":500}");
            DateTime received = app.WaitFor("PostIntervalReceived").Time;
            // Four scan starts after the command give three gaps. With a 2000 ms interval, each
            // gap must lie between 1.9 and 2.5 s by the logger's clock.
            app.WaitFor(SCAN_STARTED, 4, after: received);

            DateTime[] starts = app.Lines(SCAN_STARTED, received).Select(logged).ToArray();
            for (int i = 1; i < starts.Length; i++)
                Assert.InRange((starts[i] - starts[i - 1]).TotalSeconds, 1.9, 2.5);
        }

        [Fact]
        public void TimeOfDayScanEndsAtThatMinuteAndRepeatsTheNextDay()
        {
            Proc app = startConnected();
            DateTime now = DateTime.Now;
            // target is the next whole minute, or the one after that when fewer than ten seconds
            // remain. Example: at 10:15:52.300, 60 - 52 + 60 = 68 s gives 10:17:00.300, and
            // removing 300 ms gives 10:17:00.000.
            DateTime target = now.AddSeconds(60 - now.Second + (now.Second > 50 ? 60 : 0)).AddMilliseconds(-now.Millisecond);
            // In the example, 67700 - 4000 = 63700 ms, so the scan should start about 4 s from
            // now. The test then expects it to end at target.
            int duration = (int)(target - now).TotalMilliseconds - 4000;

            command($"{{\"command\":\"post_time_of_day\",\"time_of_day\":\"{target:HH:mm}\",\"scan_duration_ms\":{duration}}}");
            app.WaitFor("startToDScanState:  " + SCAN_STARTED, seconds: 10);
            DateTime ended = logged(app.WaitFor("StartToDScan -> TimeOfDayScanComplete", seconds: 75));
            app.WaitFor("### Router Table ###");

            Assert.InRange((ended - target).TotalSeconds, -0.5, 2);
            // The second Delaying for line is the wait until the same scan on the next day: a full
            // day less the scan duration, within 5 s.
            double nextDelay = double.Parse(app.WaitFor("Delaying for", 2).Line.Split("Delaying for ")[1].Split(' ')[0]);
            Assert.InRange(nextDelay, 86400 - duration / 1000.0 - 5, 86400);
        }

        [Fact]
        public void StopScanParksAndPublishesNothingMore()
        {
            Proc app = startConnected();
            command("{\"command\":\"post_interval\",\"interval_ms\":1000,\"scan_duration_ms\":500}");
            _published.WaitFor("AA:BB:CC:DD:EE:02");

            command("{\"command\":\"stop_scan\"}");
            DateTime parked = app.WaitFor("parkState: Parking").Time;
            // The payload count at park time must not grow over the next 3 s, and no scan may
            // start after parking.
            int published = _published.Payloads().Count;
            Thread.Sleep(3000);

            Assert.Empty(app.Lines(SCAN_STARTED, parked));
            Assert.Equal(published, _published.Payloads().Count);
        }

        [Fact]
        public void ScanTimeoutRescansOnceTheDongleAnswersAgain()
        {
            Proc app = startConnected();
            command("{\"command\":\"post_interval\",\"interval_ms\":2000,\"scan_duration_ms\":1000}");
            DateTime received = app.WaitFor("PostIntervalReceived").Time;
            app.WaitFor(SCAN_STARTED, after: received);

            // SIGSTOP freezes the StandIn, so the running scan gets no answer. SIGCONT, sent after
            // the timeout message, lets it answer again before the rescan.
            _rig.StandIn.Signal("STOP");
            DateTime timedOut = app.WaitFor("timed out! Firing 'GoToStopDongleScan' trigger in 5 seconds.").Time;
            _rig.StandIn.Signal("CONT");

            app.WaitFor("Timeout -> StopDongleScan", after: timedOut);
            app.WaitFor(SCAN_STARTED, after: timedOut);
        }
    }
}
