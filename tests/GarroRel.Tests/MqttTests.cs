/*
 * Drives MQTTBrokerAccess against the local broker that Rig starts, while a mosquitto_sub process
 * on the publish topic records what arrives. The constructor subscribes before any test publishes,
 * so no message is missed. Each test checks either the outgoing queue or the events raised by
 * incoming commands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LoggerLibrary;
using MQTTLibrary;
using Xunit;

namespace GarroRel.Tests
{
    public class MqttTests : System.IDisposable
    {
        private readonly Rig _rig = new Rig();
        private readonly MQTTBrokerAccess _access;
        private readonly Proc _published;

        public MqttTests()
        {
            _access = new MQTTBrokerAccess(new MQTTBrokerCredentials()
            {
                Server = "127.0.0.1", Port = _rig.Port, User = "u", Password = "p", PublishQoS = 1, SubscribeQoS = 1,
                PublishTopic = Rig.PUBLISH_TOPIC, SubscribeTopic = Rig.SUBSCRIBE_TOPIC
            }, new ConsoleLogger());
            _published = _rig.Subscribe(Rig.PUBLISH_TOPIC);
        }

        public void Dispose() => _rig.Dispose();

        [Fact]
        public void QueuedMessagesArePublishedInOrderOnceConnected()
        {
            // Queued before Connect, so 300 ms later the subscriber must still have seen nothing:
            // the queue holds messages until a connection exists.
            _access.AddPublishMessageToQueue("first", "second");
            Thread.Sleep(300);
            Assert.Empty(_published.Lines("first"));

            _access.Connect();
            _access.AddPublishMessageToQueue("third");

            // Waiting for the last message and then comparing all payloads checks that the two
            // early messages went out first, in the order they were queued.
            _published.WaitFor("third");
            Assert.Equal(new[] { "first", "second", "third" }, _published.Payloads());
        }

        [Fact]
        public void EachCommandRaisesItsEventAndBadOnesAreDropped()
        {
            List<string> events = new List<string>();
            _access.TestMessageReceived += (s, a) => events.Add("test " + a.Message);
            _access.PostIntervalReceived += (s, a) => events.Add($"interval {a.Interval.TotalMilliseconds} {a.ScanDuration.TotalMilliseconds}");
            _access.PostTimeOfDayReceived += (s, a) => events.Add($"time {a.TimeOfDay:HH:mm} {a.ScanDuration.TotalMilliseconds}");
            _access.StopScanMessageReceived += (s, a) => events.Add("stop");
            _access.Connect();
            // A round trip through the broker shows the client is connected before any command is
            // sent.
            _access.AddPublishMessageToQueue("connected");
            _published.WaitFor("connected");

            // The first five commands are each malformed: not JSON, an unknown command, a test
            // without a message, a non-numeric interval and an impossible time. The last four are
            // valid.
            foreach (string command in new[] {
                "not json", "{\"command\":\"reboot\"}", "{\"command\":\"test\"}",
                "{\"command\":\"post_interval\",\"interval_ms\":\"soon\",\"scan_duration_ms\":1000}",
                "{\"command\":\"post_time_of_day\",\"time_of_day\":\"25:61\",\"scan_duration_ms\":1000}",
                "{\"command\":\"test\",\"message\":\"hi\"}",
                "{\"command\":\"post_interval\",\"interval_ms\":60000,\"scan_duration_ms\":20000}",
                "{\"command\":\"post_time_of_day\",\"time_of_day\":\"09:30\",\"scan_duration_ms\":30000}",
                "{\"command\":\"stop_scan\"}" })
                _rig.Publish(Rig.SUBSCRIBE_TOPIC, command);

            // Only the four valid commands may raise events, and they must come in the order they
            // were published.
            Assert.True(SpinWait.SpinUntil(() => events.Count >= 4, 5000));
            Assert.Equal(new[] { "test hi", "interval 60000 20000", "time 09:30 30000", "stop" }, events);
        }
    }
}
