/*
 * Proc wraps a child process and records each output line with its arrival time, so tests can poll
 * for lines. Rig builds what each test needs in a fresh temp folder. It picks a free loopback
 * port, starts mosquitto on it and socat with a linked pseudo-terminal pair, and on request starts
 * the StandIn, the program and mosquitto clients. Every Proc it starts is recorded so Dispose can
 * kill them in reverse order before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The program's tests keep time: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarroRel.Tests
{
    /// <summary>
    /// A process whose output lines are kept with the time they came.
    /// </summary>
    public sealed class Proc : IDisposable
    {
        public readonly Process Process;
        /// <summary>
        /// Written from the output and error reader threads and read by test threads, so every
        /// access takes the lock on this list.
        /// </summary>
        private readonly List<(DateTime Time, string Line)> _lines = new List<(DateTime, string)>();

        public Proc(string workingDirectory, string fileName, params string[] args)
        {
            // stdin is redirected for Send, and both output streams are merged into one timed
            // list.
            ProcessStartInfo info = new ProcessStartInfo(fileName) { WorkingDirectory = workingDirectory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);

            Process = Process.Start(info);
            Process.OutputDataReceived += (s, e) => keep(e.Data);
            Process.ErrorDataReceived += (s, e) => keep(e.Data);
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        private void keep(string line)
        {
            lock (_lines)
            {
                // A null line marks the end of a stream and is not kept.
                if (line != null)
                    _lines.Add((DateTime.Now, line));
            }
        }

        /// <summary>
        /// An empty text matches every line, and the default time admits every line.
        /// </summary>
        public List<(DateTime Time, string Line)> Lines(string text, DateTime after = default)
        {
            lock (_lines)
                return _lines.Where(l => l.Line.Contains(text) && l.Time >= after).ToList();
        }

        public (DateTime Time, string Line) WaitFor(string text, int count = 1, int seconds = 20, DateTime after = default)
        {
            // Polls until count matches exist and returns the count-th match, so count 2 gives the
            // second. On timeout the failure message lists every line kept since after.
            if (!SpinWait.SpinUntil(() => Lines(text, after).Count >= count, seconds * 1000))
                Assert.Fail($"'{text}' x{count} not seen in:\n" + string.Join("\n", Lines("", after).Select(l => l.Line)));

            return Lines(text, after)[count - 1];
        }

        /// <summary>
        /// The messages that mosquitto_sub -d printed, without its own lines.
        /// </summary>
        public List<string> Payloads()
        {
            return Lines("").Select(l => l.Line).Where(l => !l.StartsWith("Client ") && !l.StartsWith("Subscribed")).ToList();
        }

        public void Send(string keys)
        {
            Process.StandardInput.Write(keys);
            Process.StandardInput.Flush();
        }

        public void Signal(string signal)
        {
            // Sends the named signal through kill, for example STOP or CONT to pause and resume
            // the process.
            Process.Start("kill", $"-{signal} {Process.Id}").WaitForExit();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, which also reaches the program started
            // through script and dotnet.
            if (!Process.HasExited)
                Process.Kill(true);
        }
    }

    /// <summary>
    /// What the program needs around it: mosquitto on a free loopback port and a socat
    /// pseudo-terminal pair, with the dongle stand-in on the far end once started.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public const string ROUTER_MAC = "11:22:33:44:55:66";
        public const string PUBLISH_TOPIC = "garrorel/router";
        public const string SUBSCRIBE_TOPIC = "garrorel/commands";

        public readonly string Dir = Directory.CreateTempSubdirectory("garrorel").FullName;
        public readonly int Port;
        public string NearPort => Path.Combine(Dir, "near");
        public string FarPort => Path.Combine(Dir, "far");
        public string TagsFile => Path.Combine(Dir, "tags.txt");
        public Proc StandIn;
        private readonly List<Proc> _procs = new List<Proc>();

        public Rig()
        {
            // Binding to port 0 lets the system choose a free loopback port. The listener is
            // stopped at once so mosquitto can take the port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            File.WriteAllText(Path.Combine(Dir, "mosquitto.conf"), $"listener {Port} 127.0.0.1\nallow_anonymous true\n");
            Start("mosquitto", "-c", Path.Combine(Dir, "mosquitto.conf"));
            // socat creates two linked pseudo-terminals and the near and far links in Dir; bytes
            // written on one end come out of the other.
            Start("socat", $"pty,raw,echo=0,link={NearPort}", $"pty,raw,echo=0,link={FarPort}");

            // Setup is ready when the far link exists and a TCP connection to the broker succeeds,
            // within 10 s.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(FarPort) && brokerListens(), 10000), "mosquitto or socat did not start");
        }

        private bool brokerListens()
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public Proc Start(string fileName, params string[] args)
        {
            Proc proc = new Proc(Dir, fileName, args);
            _procs.Add(proc);
            return proc;
        }

        public void StartStandIn(params string[] tags)
        {
            File.WriteAllLines(TagsFile, tags);
            // The StandIn gets the far end, the tags file and the router MAC. Its listening line
            // shows it is ready.
            StandIn = Start("dotnet", Path.Combine(AppContext.BaseDirectory, "DongleStandIn.dll"), FarPort, TagsFile, ROUTER_MAC);
            StandIn.WaitFor("listening");
        }

        /// <summary>
        /// comPort is inserted as is, so an empty string gives an empty value.
        /// </summary>
        public string Settings(string comPort)
        {
            return "{\"azureiot\":\"false\",\"server\":\"127.0.0.1\",\"port\":" + Port + ",\"user\":\"u\",\"password\":\"p\"," +
                $"\"publishTopic\":\"{PUBLISH_TOPIC}\",\"subscribeTopic\":\"{SUBSCRIBE_TOPIC}\",\"publishQoS\":1,\"subscribeQoS\":1," +
                $"\"latitude\":52.5,\"longitude\":13.25,\"major\":3,\"minor\":9,\"comPort\":\"{comPort}\"}}";
        }

        /// <summary>
        /// The program in a pseudo-terminal, from a folder that holds these settings, or none.
        /// </summary>
        public Proc RunApp(string settings)
        {
            string appDir = Directory.CreateDirectory(Path.Combine(Dir, "app")).FullName;
            if (settings != null)
                File.WriteAllText(Path.Combine(appDir, "host_credentials.txt"), settings);

            // script -qec runs the program under a pseudo-terminal with its typescript sent to
            // /dev/null, so the program sees a terminal while its output still reaches this Proc.
            Proc app = new Proc(appDir, "script", "-qec", "dotnet " + Path.Combine(AppContext.BaseDirectory, "GarroRel.dll"), "/dev/null");
            _procs.Add(app);
            return app;
        }

        public Proc Subscribe(string topic)
        {
            // stdbuf -oL line-buffers mosquitto_sub so each message arrives as soon as it is
            // printed. -d adds the Client and Subscribed lines that Payloads filters out.
            Proc sub = Start("stdbuf", "-oL", "mosquitto_sub", "-d", "-h", "127.0.0.1", "-p", $"{Port}", "-t", topic);
            // SUBACK shows the subscription is active, so messages published after this method
            // returns are not missed.
            sub.WaitFor("SUBACK");
            return sub;
        }

        public void Publish(string topic, string message)
        {
            Process.Start("mosquitto_pub", new[] { "-h", "127.0.0.1", "-p", $"{Port}", "-q", "1", "-t", topic, "-m", message }).WaitForExit();
        }

        public void Dispose()
        {
            // Stops processes last-started first, so the program and clients stop before the
            // broker and socat they use.
            foreach (Proc proc in Enumerable.Reverse(_procs))
                proc.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
