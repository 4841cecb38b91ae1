/*
 * Bridges the router to an MQTT broker in both directions. Outgoing messages are queued by
 * AddPublishMessageToQueue from any thread and are sent in order by the endless loop at the end of
 * Connect. Each queued message is matched by one count on a semaphore. Incoming payloads on the
 * subscribe topic are parsed as JSON by handleCommand and become one of four events, while
 * malformed or unknown commands are logged and dropped. Connect must be awaited once, because it
 * both connects and then becomes the publishing loop.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LoggerLibrary;
using MQTTnet;
using MQTTnet.Protocol;
using Newtonsoft.Json.Linq;

namespace MQTTLibrary
{
    /// <summary>
    /// Publishes the router's messages to the broker and raises an event for each command that
    /// arrives on the subscribe topic.
    /// </summary>
    public class MQTTBrokerAccess
    {
        public class TestMessageReceivedEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        public class PostIntervalReceivedEventArgs : EventArgs
        {
            public TimeSpan Interval { get; set; }
            public TimeSpan ScanDuration { get; set; }
        }

        public class PostTimeOfDayReceivedEventArgs : EventArgs
        {
            public DateTime TimeOfDay { get; set; }
            public TimeSpan ScanDuration { get; set; }
        }

        public event EventHandler<TestMessageReceivedEventArgs> TestMessageReceived;
        public event EventHandler<PostIntervalReceivedEventArgs> PostIntervalReceived;
        public event EventHandler<PostTimeOfDayReceivedEventArgs> PostTimeOfDayReceived;
        public event EventHandler<EventArgs> StopScanMessageReceived;

        private readonly MQTTBrokerCredentials _credentials;
        private readonly ConsoleLogger _appLogger;
        private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
        /// <summary>
        /// _publishQueue and _publishSignal work as a pair: the semaphore count always equals the
        /// number of queued messages, so each wake-up finds one message.
        /// </summary>
        private readonly ConcurrentQueue<string> _publishQueue = new ConcurrentQueue<string>();
        private readonly SemaphoreSlim _publishSignal = new SemaphoreSlim(0);

        public MQTTBrokerAccess(MQTTBrokerCredentials credentials, ConsoleLogger appLogger)
        {
            _credentials = credentials;
            _appLogger = appLogger;

            // Commands are handled on the client's receive path, so subscribers to the four events
            // run there before the next message is processed.
            _client.ApplicationMessageReceivedAsync += e =>
            {
                handleCommand(e.ApplicationMessage.ConvertPayloadToString());

                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// Connects, subscribes to the subscribe topic, then publishes the queued messages.
        /// </summary>
        public async Task Connect()
        {
            try
            {
                MqttClientOptions options = new MqttClientOptionsBuilder()
                    .WithTcpServer(_credentials.Server, _credentials.Port)
                    .WithCredentials(_credentials.User, _credentials.Password)
                    .Build();

                // If connecting or subscribing throws, Connect logs and returns, and messages
                // already queued stay unsent because no publishing loop is started.
                await _client.ConnectAsync(options);

                await _client.SubscribeAsync(_credentials.SubscribeTopic, (MqttQualityOfServiceLevel)_credentials.SubscribeQoS);

                _appLogger?.LogInfo($"MQTTBrokerAccess: Connected to '{_credentials.Server}:{_credentials.Port}', subscribed to '{_credentials.SubscribeTopic}'.");
            }
            catch (Exception ex)
            {
                _appLogger?.LogError($"MQTTBrokerAccess: Connect failed: {ex.Message}");

                return;
            }

            // This loop never exits, so the task returned by Connect does not complete after a
            // successful connection.
            while (true)
            {
                await _publishSignal.WaitAsync();

                // Enqueue always happens before Release, so after WaitAsync the queue holds at
                // least this message.
                _publishQueue.TryDequeue(out string message);

                try
                {
                    await _client.PublishStringAsync(_credentials.PublishTopic, message, (MqttQualityOfServiceLevel)_credentials.PublishQoS);
                }
                catch (Exception ex)
                {
                    // A failed publish is logged and the message is lost. It is not put back in
                    // the queue.
                    _appLogger?.LogError($"MQTTBrokerAccess: Publish of '{message}' failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Each message is published in order as its own message once connected.
        /// </summary>
        public void AddPublishMessageToQueue(params string[] messages)
        {
            foreach (string message in messages)
            {
                // Enqueueing before Release keeps the semaphore count from ever running ahead of
                // the queue.
                _publishQueue.Enqueue(message);
                _publishSignal.Release();
            }
        }

        /// <summary>
        /// Expects a JSON object with a "command" field, for example
        /// {"command":"post_interval","interval_ms":60000,"scan_duration_ms":5000}, which raises
        /// PostIntervalReceived with a 60 s interval and a 5 s scan. A missing numeric field makes
        /// the int cast throw, which lands in the catch below along with parse errors and
        /// exceptions from event handlers.
        /// </summary>
        private void handleCommand(string payload)
        {
            try
            {
                JObject command = JObject.Parse(payload);

                switch ((string)command["command"])
                {
                    case "test":
                        // A "test" command without a "message" field is rejected instead of
                        // raising the event with a null message.
                        TestMessageReceived?.Invoke(this, new TestMessageReceivedEventArgs() { Message = (string)command["message"] ?? throw new FormatException("no message") });
                        break;

                    case "post_interval":
                        PostIntervalReceived?.Invoke(this, new PostIntervalReceivedEventArgs()
                        {
                            Interval = TimeSpan.FromMilliseconds((int)command["interval_ms"]),
                            ScanDuration = TimeSpan.FromMilliseconds((int)command["scan_duration_ms"])
                        });
                        break;

                    case "post_time_of_day":
                        PostTimeOfDayReceived?.Invoke(this, new PostTimeOfDayReceivedEventArgs()
                        {
                            TimeOfDay = DateTime.ParseExact((string)command["time_of_day"], "HH:mm", CultureInfo.InvariantCulture),
                            ScanDuration = TimeSpan.FromMilliseconds((int)command["scan_duration_ms"])
                        });
                        break;

                    case "stop_scan":
                        StopScanMessageReceived?.Invoke(this, EventArgs.Empty);
                        break;

                    default:
                        // Unknown or absent command names are routed to the same log-and-drop path
                        // as malformed JSON.
                        throw new FormatException("unknown command");
                }
            }
            catch (Exception ex)
            {
                _appLogger?.LogError($"MQTTBrokerAccess: Command '{payload}' dropped: {ex.Message}");
            }
        }
    }
}
