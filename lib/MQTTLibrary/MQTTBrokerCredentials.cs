/*
 * Holds the broker connection settings that MQTTBrokerAccess reads: the server and port for the
 * TCP connection, the login, and the publish and subscribe topics with their QoS numbers. ToString
 * gives one "Name: value" line per property.
 */
using System.Text;

namespace MQTTLibrary
{
    public class MQTTBrokerCredentials
    {
        public string Server { get; set; } = string.Empty;
        /// <summary>
        /// 1883 is the standard unencrypted MQTT port.
        /// </summary>
        public int Port { get; set; } = 1883;
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string PublishTopic { get; set; } = string.Empty;
        public string SubscribeTopic { get; set; } = string.Empty;
        /// <summary>
        /// Both QoS values are cast directly to MqttQualityOfServiceLevel, so only 0, 1 and 2 are
        /// meaningful.
        /// </summary>
        public int PublishQoS { get; set; } = 0;
        public int SubscribeQoS { get; set; } = 0;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Server: " + Server);
            sb.AppendLine(string.Format("Port: {0}", Port));
            sb.AppendLine("User: " + User);
            sb.AppendLine("Password: " + Password);
            sb.AppendLine("Publish Topic: " + PublishTopic);
            sb.AppendLine("Subscribe Topic: " + SubscribeTopic);
            sb.AppendLine(string.Format("Publish QoS: {0}", PublishQoS));
            sb.AppendLine(string.Format("Subscribe QoS: {0}", SubscribeQoS));
            return sb.ToString();
        }
    }
}
