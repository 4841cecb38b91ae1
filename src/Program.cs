/*
 * Console host that reads one line of JSON settings, finds the serial port of a BLE dongle, and
 * runs timed scans with an async state machine. Results are published over MQTT. The constructor
 * loads the settings synchronously, exiting the process if they are bad. It then builds the MQTT
 * client and wires its command events to methods that write the shared ProgramStateHostArg and
 * force state changes. initStateMachine registers one handler per state and the permitted
 * triggers, then runs from QueryComPort; each handler fires the next trigger, often after a delay.
 * Scan reports arrive through the dongle's post-complete event, which queues JSON messages
 * carrying the host data and fires an external trigger to move the machine on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using SelvelorBLEDongleLibrary;
using LoggerLibrary;

using System.Runtime.CompilerServices;
using FileAccessLibrary;
using Newtonsoft.Json;
using StateMachineLibrary;

using WebAccessLibrary;
using MQTTLibrary;

namespace GarroRel
{
    /// <summary>
    /// Holds both the static start-up path (Main, settings loading) and the instance that owns the
    /// dongle, the MQTT client and the state machine.
    /// </summary>
    class Program
    {
        private const string APP_NAME = "GarroRel";
        private const string APP_VER = "0.0.1";
        private const string APP_AUTHOR = "Jane Doe";
        private const string APP_COMPANY = "Contoso Labs";

        /// <summary>
        /// Relative name; the messages that report it print it against FileAccess.CurrentDirectory.
        /// </summary>
        private const string IOT_HUB_DEVICE_CRED_FILENAME = "host_credentials.txt";
        private const string IOT_HUB_DEVICE_TEMPLATE_CRED =
            "REPLACE THIS LINE WITH IOT HUB DEVICE CONNECTION STRING (SANS QUOTES)";

        /// <summary>
        /// Values taken from the same settings line as the broker credentials. Position and the two
        /// integers are appended to every outbound message; an empty or null ComPort means the port
        /// is found by its description instead.
        /// </summary>
        public class HostData
        {
            public double Longitude { get; set; } = 0;
            public double Latitude { get; set; } = 0;
            public int Major { get; set; } = 0;
            public int Minor { get; set; } = 0;
            public string ComPort { get; set; } = string.Empty;
            public HostData() { }
            /// <summary>
            /// Multi-line text used only to echo the loaded settings to the console.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format("Longitude: {0}", Longitude));
                sb.AppendLine(string.Format("Latitude: {0}", Latitude));
                sb.AppendLine(string.Format("Major: {0}", Major));
                sb.AppendLine(string.Format("Minor: {0}", Minor));
                sb.AppendLine("COM Port: " + ComPort);
                return sb.ToString();
            }
        }

        /// <summary>
        /// The raw settings line, which is parsed twice: once for broker credentials and once for
        /// host data.
        /// </summary>
        public static string _iotHubDeviceConnStr = string.Empty;
        /// <summary>
        /// Static because the static GetIotHubDeviceCred fills it before the constructor passes it
        /// to MQTTBrokerAccess.
        /// </summary>
        public static MQTTBrokerCredentials _mqttBrokerCred;
        /// <summary>
        /// Filled alongside _mqttBrokerCred; read later by queryComPortState and by every outbound
        /// message.
        /// </summary>
        public static HostData _hostData;
        
        /// <summary>
        /// Stays null until initDongleDriverState runs, so the scan states and modifyOutboundJson
        /// depend on that state having run first.
        /// </summary>
        SelvelorDongleDriver _dongle;
        ConsoleLogger _consoleLogger;

        /// <summary>
        /// Compared as a prefix of each port's description in queryComPortState.
        /// </summary>
        public const string FTDI_COM_PORT_ENUM = "USB Serial Port";
        public const string DONGLE_NAME = "Contoso IoT Stick";

        /// <summary>
        /// Created in initStateMachine. The MQTT handlers wired in the constructor reach it through
        /// the command methods, and Connect is only called from initCompleteState, after it exists.
        /// </summary>
        public StateMachineAsync<State, Trigger, ProgramStateHostArg> _sm;

        MQTTBrokerAccess _mQTTBrokerAccess = null;

        /// <summary>
        /// Order matters: GetIotHubDeviceCred must finish first because it fills _mqttBrokerCred,
        /// which the broker client is built with, and it exits the process on bad settings.
        /// </summary>
        public Program()
        {
            PrintAppBootMessage();

            GetIotHubDeviceCred();

            _consoleLogger = new ConsoleLogger();

            _mQTTBrokerAccess = new MQTTBrokerAccess(_mqttBrokerCred, _consoleLogger);

            // A test message is echoed back by queuing the same text for publish.
            _mQTTBrokerAccess.TestMessageReceived += (object s, MQTTBrokerAccess.TestMessageReceivedEventArgs a)
                =>
            {
                _consoleLogger?.LogInfo($"TestMessageReceived: Message RXD: '{a.Message}', adding to queue.");

                _mQTTBrokerAccess.AddPublishMessageToQueue(a.Message);
            };

            // Command to scan every Interval for ScanDuration; forwarded to
            // StartPeriodicDongleScan.
            _mQTTBrokerAccess.PostIntervalReceived += (object s, MQTTBrokerAccess.PostIntervalReceivedEventArgs a)
                =>
            {
                _consoleLogger?.LogInfo($"PostIntervalReceived: Scan duration: {a.ScanDuration.TotalMilliseconds} ms, Scan interval: {a.Interval.TotalMilliseconds} ms");

                StartPeriodicDongleScan(a.Interval, a.ScanDuration);
            };

            // Command to scan once a day at the given time; only the hour and minute of TimeOfDay
            // are used later.
            _mQTTBrokerAccess.PostTimeOfDayReceived += (object s, MQTTBrokerAccess.PostTimeOfDayReceivedEventArgs a)
                =>
            {
                _consoleLogger?.LogInfo($"PostTimeOfDayReceived: Scan duration: {a.ScanDuration.TotalMilliseconds} ms, Time Of Day: {a.TimeOfDay.TimeOfDay.ToString()}");

                StartTimeOfDayScan(a.TimeOfDay, a.ScanDuration);
            };

            _mQTTBrokerAccess.StopScanMessageReceived += (object s, EventArgs a)
                =>
            {
                _consoleLogger?.LogInfo($"StopScanMessageReceived: Stopping dongle scan...");

                StopDongleScan();
            };
        }

        public Task InitStateMachine()
        {
            return initStateMachine();
        }

        /// <summary>
        /// Blocks on the state machine's Run task, then keeps the window open until Enter is
        /// pressed. Other paths end the process earlier through Environment.Exit.
        /// </summary>
        static void Main(string[] args)
        {
            Task task = RunProgram();
            task.Wait();

            if (task.IsCompleted)
            {
                ConsoleUIMessage("RunProgram task completed successfully.");
            }
            else
            {
                ConsoleUIMessage("RunProgram task did NOT complete successfully.");
            }

            ConsoleUIMessage("Press 'Enter' to close app!");
            // Keys other than Enter are read and ignored.
            while (true)
            {
                ConsoleKeyInfo keyInfo = Console.ReadKey();

                if (keyInfo.Key == ConsoleKey.Enter)
                    System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// Returns true only when azureiot is the string "false" and the remaining fields are read.
        /// cred is always a new object, even when false is returned. A missing string field leaves
        /// that property null and still counts as valid. A missing port or QoS fails its int cast
        /// and lands in the catch.
        /// </summary>
        static bool ExtractBrokerCredentials(string connectionString, out MQTTBrokerCredentials cred)
        {
            bool valid = false;
            cred = new MQTTBrokerCredentials();

            // JSON is parsed inside the try block, so malformed JSON returns false. A missing
            // azureiot field makes str null, and the method returns false.
            try
            {
                dynamic jsonObj = JsonConvert.DeserializeObject(connectionString);

                String str = (string)jsonObj.azureiot;

                if (!String.IsNullOrEmpty(str))
                {
                    if (String.Equals(str, "true")) // using iot hub as MQTT broker
                    {

                    }
                    else if (String.Equals(str, "false")) // using internal MQTT broker on host
                    {
                        cred.Server = (string)jsonObj.server;
                        cred.Port = (int)jsonObj.port;
                        cred.User = (string)jsonObj.user;
                        cred.Password = (string)jsonObj.password;

                        cred.PublishTopic = (string)jsonObj.publishTopic;
                        cred.SubscribeTopic = (string)jsonObj.subscribeTopic;

                        cred.PublishQoS = (int)jsonObj.publishQoS;
                        cred.SubscribeQoS = (int)jsonObj.subscribeQoS;

                        valid = true;
                    }

                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("ExtractBrokerCredentials: Exception thrown: " + ex.Message);
            }

            return valid;
        }

        /// <summary>
        /// Reads latitude, longitude, major, minor and comPort from the same JSON line. A missing
        /// comPort yields null, which queryComPortState treats like empty and so falls back to
        /// searching the ports.
        /// </summary>
        static bool ExtractHostData(string textString, out HostData hostData)
        {
            bool valid = false;
            hostData = new HostData();

            // JSON is parsed inside the try block, so malformed JSON returns false, and so does a
            // missing numeric field, which fails its cast.
            try
            {
                dynamic jsonObj = JsonConvert.DeserializeObject(textString);

                hostData.Latitude              = (double)jsonObj.latitude;
                hostData.Longitude             = (double)jsonObj.longitude;
                hostData.Major                 = (int)jsonObj.major;
                hostData.Minor                 = (int)jsonObj.minor;
                hostData.ComPort               = (string)jsonObj.comPort;

                valid = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ExtractHostData: Exception thrown: " + ex.Message);
            }

            return valid;
        }

        /// <summary>
        /// Runs the async file read on the thread pool and blocks on it with Wait, so the
        /// constructor continues only after the settings are parsed. Every failure path waits for a
        /// key and calls Environment.Exit(0) from inside the task, so the caller never sees invalid
        /// settings.
        /// </summary>
        static void GetIotHubDeviceCred()
        {
            Task.Run(async () => {

                FileAccessAsyncOutput output = await FileAccess.ReadToEndAsync(IOT_HUB_DEVICE_CRED_FILENAME);

                bool exitApp = false;

                if (output.Error == FileAccess.Error.NONE)
                {
                    bool validBrokerCred = false;
                    bool validHostData = false;

                    // The file must hold exactly one line, containing the whole JSON document. Any
                    // other line count is reported as invalid settings, and the app exits.
                    if (output.ReadStrings.Count == 1)
                    {
                        // Stored before parsing, so it holds the line even when parsing fails.
                        _iotHubDeviceConnStr = output.ReadStrings[0];

                        // Writes straight into the static field through out, so the field holds a
                        // fresh object even if this returns false.
                        if(ExtractBrokerCredentials(_iotHubDeviceConnStr, out _mqttBrokerCred))
                        {
                            Console.WriteLine("'host_credentials.txt' found in '" + FileAccess.CurrentDirectory + "'\n");
                            Console.WriteLine("***MQTT Broker Credentials:***\n\n" + _mqttBrokerCred.ToString());

                            validBrokerCred = true;
                        }
                        if (ExtractHostData(_iotHubDeviceConnStr, out _hostData))
                        {                            
                            Console.WriteLine("***Host Data:***\n\n" + _hostData.ToString());

                            validHostData = true;
                        }
                    }

                    // Both parses must succeed. A file with a line count other than one leaves
                    // both flags false and also ends here.
                    if(!validHostData | !validBrokerCred)
                    {
                        Console.WriteLine("GetIotHubDeviceCred: Invalid MQTT broker credentials and/or host data in :\n'" + FileAccess.CurrentDirectory + "\\host_credentials.txt'");
                    
                        exitApp = true;
                    }
                }
                else if (output.Error == FileAccess.Error.FILE_NOT_FOUND)
                {
                    Console.WriteLine("Error: 'host_credentials.txt' NOT found in " + FileAccess.CurrentDirectory + ".");

                    exitApp = true;
                }
                else
                {
                    Console.WriteLine("Error: ReadToEndAsync: '" + output.Error.ToString() + "'");

                    exitApp = true;
                }

                if(exitApp)
                {
                    Console.WriteLine("Press any key to exit app");
                    Console.ReadKey();

                    Environment.Exit(0);
                }
            }).Wait();
        }

        /// <summary>
        /// The constructor does the settings and MQTT setup; the task returned is the one from
        /// _sm.Run.
        /// </summary>
        static Task RunProgram()
        {
            Program program = new Program();

            return program.InitStateMachine();
        }

        /// <summary>
        /// The asterisk border matches the first line's length: "App: " plus "GarroRel" is 5 + 8 =
        /// 13 characters, so 13 asterisks.
        /// </summary>
        static void PrintAppBootMessage()
        {
            string appName = "App: " + APP_NAME;
            string asterisks = new String('*', appName.Length);

            StringBuilder builder = new StringBuilder();

            builder.AppendLine(appName);
            builder.AppendLine("Ver. " + APP_VER);
            builder.AppendLine("Author: " + APP_AUTHOR);
            builder.AppendLine("Company: " + APP_COMPANY);

            Console.WriteLine("\n" + asterisks);
            Console.WriteLine(builder.ToString());
            Console.WriteLine(asterisks + "\n");
        }

        /// <summary>
        /// The border width equals the prefixed message length; for example, "GarroRel: " (10) plus
        /// a 5-character message gives 15 asterisks.
        /// </summary>
        static void ConsoleUIMessage(string message)
        {
            string output = "GarroRel: " + message;

            string asterisks = new String('*', output.Length);

            Console.WriteLine("\n" + asterisks);
            Console.WriteLine(output);
            Console.WriteLine(asterisks + "\n");
        }

        /// <summary>
        /// Ignored until initCompleteState sets IsReadyForMQTTMessages. It resets PostCompleteCount
        /// so a half-counted earlier report cannot complete this scan. It clears the timed-out flag
        /// so stopDongleScanState waits interval minus duration. ForceStateTransition is used
        /// rather than a trigger because Park, where the machine usually sits, permits only
        /// GoToPark.
        /// </summary>
        public void StartPeriodicDongleScan(TimeSpan scanInterval, TimeSpan scanDuration)
        {
            if (_sm.HostStateArg.IsReadyForMQTTMessages)
            {
                _sm.HostStateArg.ScanInterval = scanInterval;
                _sm.HostStateArg.ScanDuration = scanDuration;

                _sm.HostStateArg.PostCompleteCount = 0;

                _sm.HostStateArg.DongleMode = ProgramStateHostArg.DongleModeOfOperation.PeriodicScan;
                _sm.HostStateArg.IsDongleScanTimedOut = false;
                _sm.ForceStateTransition(State.StartPeriodicScan);
            }
        }

        /// <summary>
        /// Goes to StopDongleScan rather than a scan state. That state halts any running scan, sees
        /// TimeOfDayScan mode and fires RestartToDScanTimer after 1 s, and startToDScanTimerState
        /// then works out the wait until the requested time.
        /// </summary>
        public void StartTimeOfDayScan(DateTime timeOfDay, TimeSpan scanDuration)
        {
            if (_sm.HostStateArg.IsReadyForMQTTMessages)
            {
                _sm.HostStateArg.ScanTimeOfDay = timeOfDay;
                _sm.HostStateArg.ScanDuration = scanDuration;

                _sm.HostStateArg.PostCompleteCount = 0;

                _sm.HostStateArg.DongleMode = ProgramStateHostArg.DongleModeOfOperation.TimeOfDayScan;
                _sm.HostStateArg.IsDongleScanTimedOut = false;
                _sm.ForceStateTransition(State.StopDongleScan);
            }
        }

        /// <summary>
        /// Idle mode makes stopDongleScanState fire GoToPark once the scan is halted.
        /// </summary>
        public void StopDongleScan()
        {
            if(_sm.HostStateArg.IsReadyForMQTTMessages)
            {
                _sm.HostStateArg.DongleMode = ProgramStateHostArg.DongleModeOfOperation.Idle;
                _sm.HostStateArg.IsDongleScanTimedOut = false;
                _sm.ForceStateTransition(State.StopDongleScan);
            }
        }

        /// <summary>
        /// Each handler fires the trigger for its successor, and Fire only succeeds along the
        /// Permit entries below. The task returned by Run is what Main waits on.
        /// </summary>
        private Task initStateMachine()
        {
            _sm = new StateMachineAsync<State, Trigger, ProgramStateHostArg>(
                alias: "ProgramStateMachine",
                startingState: State.QueryComPort,
                hostStateArg: new ProgramStateHostArg(),
                appLogger: _consoleLogger
            );

            // Logs each transition as previous -> current whenever the State property changes.
            _sm.PropertyChanged += (object s, System.ComponentModel.PropertyChangedEventArgs a) =>
            {
                if (String.Equals(a.PropertyName, nameof(StateMachineAsync<State, Trigger, ProgramStateHostArg>.State)))
                {
                    _consoleLogger?.LogInfo($"ProgramStateMachine: {_sm.LastState} -> {_sm.State}");
                }
            };

            // State Configuration

            _sm.RegisterState(State.QueryComPort, queryComPortState);
            _sm.RegisterState(State.InitDongleDriver, initDongleDriverState);
            _sm.RegisterState(State.InitComplete, initCompleteState);
            _sm.RegisterState(State.StartPeriodicScan, startPeriodicScanState);
            _sm.RegisterState(State.StartToDScanTimer, startToDScanTimerState);
            _sm.RegisterState(State.StartToDScan, startToDScanState);
            _sm.RegisterState(State.TimeOfDayScanComplete, timeOfDayScanCompleteState);
            _sm.RegisterState(State.StopDongleScan, stopDongleScanState);
            _sm.RegisterState(State.Park, parkState);
            _sm.RegisterState(State.Timeout, timeOutState);
            _sm.RegisterState(State.ExitApp, exitAppState);

            _sm.ConfigureState(State.QueryComPort)
                .Permit(Trigger.ComPortSelected, State.InitDongleDriver)
                .Permit(Trigger.GoToExit, State.ExitApp);

            // After the driver is created, the first step is a stop with mode Init, which is what
            // routes to InitComplete.
            _sm.ConfigureState(State.InitDongleDriver)
                .Permit(Trigger.Success, State.StopDongleScan);

            _sm.ConfigureState(State.InitComplete)
                .Permit(Trigger.GoToPark, State.Park);

            // Failure re-enters the same state, so StartScan is retried after the 750 ms delay
            // given by the handler.
            _sm.ConfigureState(State.StartPeriodicScan)
                .Permit(Trigger.DongleScanResultAvailable, State.StopDongleScan)
                .Permit(Trigger.Failure, State.StartPeriodicScan)
                .Permit(Trigger.TimedOut, State.Timeout);

            // GoToPark is fired when the delay task is canceled through arg.CancellationToken.
            _sm.ConfigureState(State.StartToDScanTimer)
                .Permit(Trigger.Success, State.StartToDScan)
                .Permit(Trigger.GoToPark, State.Park);

            _sm.ConfigureState(State.StartToDScan)
                .Permit(Trigger.DongleScanResultAvailable, State.TimeOfDayScanComplete)
                .Permit(Trigger.Failure, State.StartToDScan)
                .Permit(Trigger.TimedOut, State.Timeout);

            _sm.ConfigureState(State.TimeOfDayScanComplete)
                .Permit(Trigger.RestartToDScanTimer, State.StartToDScanTimer)
                .Permit(Trigger.GoToPark, State.Park)
                .Permit(Trigger.Failure, State.TimeOfDayScanComplete);

            // StopDongleScan is the hub: stopDongleScanState chooses one of these triggers from
            // arg.DongleMode.
            _sm.ConfigureState(State.StopDongleScan)
                .Permit(Trigger.NotifyInitComplete, State.InitComplete)
                .Permit(Trigger.RestartToDScanTimer, State.StartToDScanTimer)
                .Permit(Trigger.Failure, State.StopDongleScan)
                .Permit(Trigger.GoToPark, State.Park)
                .Permit(Trigger.ScheduleNextPeriodicScan, State.StartPeriodicScan);

            // Timeout either returns to StopDongleScan for a scan mode or parks.
            _sm.ConfigureState(State.Timeout)
                .Permit(Trigger.GoToStopDongleScan, State.StopDongleScan)
                .Permit(Trigger.GoToPark, State.Park);
               
            // The self-transition lets parkState re-arm its wait whenever GoToPark arrives again.
            _sm.ConfigureState(State.Park)
                .Permit(Trigger.GoToPark, State.Park);
             
            return _sm.Run();
        }

        // State: 0
        private Task queryComPortState(ProgramStateHostArg arg)
        {
            // A ComPort from the settings wins and is used without checking that it exists.
            // Otherwise the first port whose description starts with FTDI_COM_PORT_ENUM is taken;
            // for example, "USB Serial Port (COM5)" matches on its first 15 characters and selects
            // its ComPort. The comparison is case-sensitive, and a description shorter than the
            // prefix never matches.
            string comPortName = string.Empty;

            if(string.IsNullOrEmpty(_hostData.ComPort))
            {
                foreach (SerialPortTransport.PortInformation pi in SerialPortTransport.GetPortInformation())
                {
                    if (String.Compare(FTDI_COM_PORT_ENUM, 0, pi.PortName, 0, FTDI_COM_PORT_ENUM.Length) == 0)
                    {
                        comPortName = pi.ComPort;

                        break;
                    }
                }
            }
            else
            {
                comPortName = _hostData.ComPort;
            }
            

            // No port leads to GoToExit and exitAppState, which ends the process.
            if (!String.IsNullOrEmpty(comPortName))
            {
                arg.ComPortName = comPortName;
                Console.WriteLine("\n\nContoso IoT Stick found on COM Port: '" + arg.ComPortName + "'.\n\n");

                _sm.Fire(Trigger.ComPortSelected);
            }
            else
            {
                Console.WriteLine($"\n\nContoso IoT Stick NOT found...\n\n");

                _sm.Fire(Trigger.GoToExit);
            }

            return Task.CompletedTask;
        }

        private Task queryComPortStateLegacy(ProgramStateHostArg arg)
        {
            string comPortName = string.Empty;

            foreach (SerialPortTransport.PortInformation pi in SerialPortTransport.GetPortInformation())
            {
                if (String.Compare(FTDI_COM_PORT_ENUM, 0, pi.PortName, 0, FTDI_COM_PORT_ENUM.Length) == 0)
                {
                    comPortName = pi.ComPort;

                    break;
                }
            }

            if (!String.IsNullOrEmpty(comPortName))
            {
                arg.ComPortName = comPortName;
                Console.WriteLine("\n\nContoso IoT Stick found on COM Port: '" + arg.ComPortName + "'.\n\n");

                _sm.Fire(Trigger.ComPortSelected);
            }
            else
            {
                Console.WriteLine($"\n\nContoso IoT Stick NOT found...\n\n");

                _sm.Fire(Trigger.GoToExit);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Treats the message as a flat string-to-string map. router_mac, router_lat and
        /// router_long are set through the indexer, so existing values are overwritten.
        /// router_major and router_minor use Add, which throws if the key already exists. Any
        /// throw, including a nested JSON value that cannot become a string, returns an empty
        /// string, and the caller drops it.
        /// </summary>
        private string modifyOutboundJson(string json)
        {
            try
            {
                Dictionary<string, string> values = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

                values["router_mac"] = _dongle.MAC ?? "";
                values["router_lat"] = $"{_hostData.Latitude}";
                values["router_long"] = $"{_hostData.Longitude}";
                values.Add("router_major", $"{_hostData.Major}");
                values.Add("router_minor", $"{_hostData.Minor}");

                return JsonConvert.SerializeObject(values, Formatting.None);
            }
            catch (Exception ex)
            {
                _consoleLogger?.LogError($"modifyOutboundJson: Exception " + ex.Message);

                return string.Empty;
            }
        }

        /// <summary>
        /// Runs on the dongle driver's event, not inside a state handler. Only every second
        /// post-complete event is acted on: event 1 just raises the count to 1, and event 2
        /// publishes, fires the external trigger and resets the count to 0.
        /// </summary>
        private void _dongle_SelvelorDonglePostComplete(object sender, SelvelorDongleDriver.SelvelorDonglePostCompleteEventArgs args)
        {
            ProgramStateHostArg arg = _sm.HostStateArg;

            ++arg.PostCompleteCount;

            // THIS WILL FIRE REGARDLESS OF CONTENTS OF ROUTER TABLE!

            if (arg.PostCompleteCount == 2)
            {
                RouterTableConsoleReport.PrintRouterTable(_dongle.MAC, args.RouterEntries);

                if (_mQTTBrokerAccess != null)
                {
                    // One JSON message per router entry; an entry whose message cannot be
                    // rewritten is skipped.
                    List<string> nodeTags = new List<string>();

                    foreach (SelvelorRouter.RouterEntry entry in args.RouterEntries)
                    {
                        string json = WebAccess.BuildJsonString(
                            type: WebAccess.RouterTransport.MQTT,
                            selvelorRouterCount: args.RouterEntries.Count,
                            tag: entry.NodeTag);

                        string validJson = modifyOutboundJson(json);

                        if(!string.IsNullOrEmpty(validJson))
                            nodeTags.Add(validJson);
                    }

                    // When no entry produced a message, including an empty router table, a single
                    // tagless message with the dongle MAC and the host data is queued instead.
                    if(nodeTags.Count > 0)
                        _mQTTBrokerAccess?.AddPublishMessageToQueue(nodeTags.ToArray());
                    else
                    {
                        _mQTTBrokerAccess?.AddPublishMessageToQueue(
                            WebAccess.BuildTaglessJsonString(
                                MAC: _dongle.MAC,
                                lat: (float)_hostData.Latitude,
                                lon: (float)_hostData.Longitude,
                                major: _hostData.Major,
                                minor: _hostData.Minor
                            )
                        );
                    }
                }

                // Ends the AwaitExternalTrigger armed by the scan state before its TimedOut
                // fallback. From StartPeriodicScan this leads to StopDongleScan, and from
                // StartToDScan to TimeOfDayScanComplete.
                _sm.FireExternal(this, Trigger.DongleScanResultAvailable);

                _sm.HostStateArg.PostCompleteCount = 0;
            }
        }

        /// <summary>
        /// Builds the driver over a serial transport on the port chosen in QueryComPort. Both
        /// events are subscribed before any scan can start.
        /// </summary>
        private Task initDongleDriverState(ProgramStateHostArg arg)
        {
            _dongle = new SelvelorDongleDriver(
                          new SerialPortTransport(
                              portName: arg.ComPortName,
                              appLogger: _consoleLogger),
                          new SelvelorRouter(_consoleLogger),
                          appLogger: _consoleLogger);

            _dongle.SelvelorDonglePostComplete += _dongle_SelvelorDonglePostComplete;

            _dongle.PropertyChanged += (object s, System.ComponentModel.PropertyChangedEventArgs a) =>
            {
                if (String.Equals(a.PropertyName, nameof(SelvelorDongleDriver.BLEDongleState)))
                {
                    _consoleLogger?.LogInfo($"ContosoDongleDriver.PropertyChanged: BLEDongleState: " + _dongle.LastBLEDongleState.ToString() + " -> " +_dongle.BLEDongleState.ToString());
                }
            };

            // Init mode tells the following StopDongleScan state to fire NotifyInitComplete rather
            // than schedule a scan.
            arg.DongleMode = ProgramStateHostArg.DongleModeOfOperation.Init;
            _sm.Fire(Trigger.Success, TimeSpan.FromSeconds(2));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the ready flag before connecting, so commands that arrive right after Connect are
        /// accepted. It then parks and forces a default periodic scan. With interval and duration
        /// both 30000 ms, stopDongleScanState computes 30000 - 30000 = 0, so scans run back to
        /// back.
        /// </summary>
        private Task initCompleteState(ProgramStateHostArg arg)
        {
            arg.IsReadyForMQTTMessages = true;

            _mQTTBrokerAccess.Connect();

            _sm.Fire(Trigger.GoToPark);

            StartPeriodicDongleScan(TimeSpan.FromMilliseconds(30000), TimeSpan.FromMilliseconds(30000));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Every path first needs StopScan to succeed. A failed stop re-enters this state after 500
        /// ms through the Failure self-transition.
        /// </summary>
        private Task stopDongleScanState(ProgramStateHostArg arg)
        {
            if (_dongle.StopScan())
            {
                _consoleLogger?.LogInfo($"stopDongleScanState: BLE scan halted...");

                if (arg.DongleMode == ProgramStateHostArg.DongleModeOfOperation.Init)
                {
                    _sm.Fire(Trigger.NotifyInitComplete, TimeSpan.FromSeconds(1));
                }
                else if (arg.DongleMode == ProgramStateHostArg.DongleModeOfOperation.PeriodicScan)
                {
                    // After a timeout, the next periodic scan is scheduled with no delay and the
                    // flag is cleared.
                    if (arg.IsDongleScanTimedOut)
                    {
                        _sm.Fire(Trigger.ScheduleNextPeriodicScan);

                        arg.IsDongleScanTimedOut = false;
                    }
                    else
                    {
                        // The wait fills the rest of the interval: a 60 s interval with a 20 s
                        // duration gives 40 s. A 10 s interval with a 30 s duration gives -20 s,
                        // which is clamped to 0.
                        TimeSpan ts = arg.ScanInterval.Subtract(arg.ScanDuration);

                        if (ts.Ticks < 0)
                            ts = TimeSpan.FromSeconds(0);

                        _sm.Fire(Trigger.ScheduleNextPeriodicScan, ts);
                    }
                }
                else if (arg.DongleMode == ProgramStateHostArg.DongleModeOfOperation.TimeOfDayScan)
                {
                    TimeSpan ts = TimeSpan.FromSeconds(1);

                    _sm.Fire(Trigger.RestartToDScanTimer, ts);

                    _consoleLogger?.LogInfo($"stopDongleScanState: Starting TimeOfDay Scan timer in {ts.TotalSeconds} seconds.");
                }
                else if (arg.DongleMode == ProgramStateHostArg.DongleModeOfOperation.Idle)
                {
                    _sm.Fire(Trigger.GoToPark);
                }
            }
            else
                _sm.Fire(Trigger.Failure, TimeSpan.FromMilliseconds(500));

            return Task.CompletedTask;
        }

        private Task startPeriodicScanState(ProgramStateHostArg arg)
        {
            // StartScan takes the duration in whole milliseconds; 30 s becomes 30000. The fallback
            // timeout is then 30000 × 1.8 = 54000 ms, after which TimedOut leads to timeOutState.
            if (_dongle.StartScan((int)arg.ScanDuration.TotalMilliseconds))
            {
                arg.PostCompleteCount = 0;

                arg.DongleMode = ProgramStateHostArg.DongleModeOfOperation.PeriodicScan;

                // Fire Trigger.TimedOut in (ScanDuration x 1.8) seconds.
                _sm.AwaitExternalTrigger(TimeSpan.FromMilliseconds(arg.ScanDuration.TotalMilliseconds * 1.8f), Trigger.TimedOut);

                _consoleLogger?.LogInfo($"startPeriodicScanState: BLE scan started @ {DateTime.Now:h:mm:ss tt}...");
            }
            else
                _sm.Fire(Trigger.Failure, TimeSpan.FromMilliseconds(750));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Clears the timed-out flag right after using it, so only one scan after a timeout starts
        /// without waiting. The ContinueWith runs whether or not the delay was canceled and checks
        /// t.IsCanceled itself, so awaiting it does not throw on cancellation.
        /// </summary>
        private async Task startToDScanTimerState(ProgramStateHostArg arg)
        {
            TimeSpan ts = computeTimeOfDayTimespan(
                arg.ScanTimeOfDay, 
                arg.ScanDuration,
                arg.IsDongleScanTimedOut);

            arg.IsDongleScanTimedOut = false;

            _consoleLogger?.LogInfo($"startToDScanTimerState: Delaying for {ts.TotalSeconds} seconds before starting scan...");

            await Task.Delay(ts, arg.CancellationToken)
                .ContinueWith(t =>
                {
                    if (!t.IsCanceled)
                        _sm.Fire(Trigger.Success);
                    else
                        _sm.Fire(Trigger.GoToPark);
                });
        }

        /// <summary>
        /// Same start-and-await pattern as startPeriodicScanState, but a result here routes to
        /// TimeOfDayScanComplete.
        /// </summary>
        private Task startToDScanState(ProgramStateHostArg arg)
        {
            if(_dongle.StartScan((int)arg.ScanDuration.TotalMilliseconds))
            {
                arg.PostCompleteCount = 0;

                arg.DongleMode = ProgramStateHostArg.DongleModeOfOperation.TimeOfDayScan;

                _consoleLogger?.LogInfo($"startToDScanState:  BLE scan started @ {DateTime.Now:h:mm:ss tt}...");

                // Fire Trigger.TimedOut in (ScanDuration x 1.8) seconds.
                _sm.AwaitExternalTrigger(TimeSpan.FromMilliseconds(arg.ScanDuration.TotalMilliseconds * 1.8f), Trigger.TimedOut);
            }
            else
            {
                _sm.Fire(Trigger.Failure, TimeSpan.FromMilliseconds(750));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Once a daily scan ends, the current time is past that day's target, so the restarted
        /// timer counts toward the next day. For example, with a target of 08:00 and a 60 s
        /// duration, the next wait runs to 07:59 tomorrow.
        /// </summary>
        private Task timeOfDayScanCompleteState(ProgramStateHostArg arg)
        {
            if (_dongle.StopScan())
            {
                _consoleLogger?.LogInfo($"timeOfDayScanCompleteState: BLE scan halted...");

                if (arg.DongleMode == ProgramStateHostArg.DongleModeOfOperation.TimeOfDayScan)
                {
                    TimeSpan ts = TimeSpan.FromSeconds(1);

                    _consoleLogger?.LogInfo($"timeOfDayScanCompleteState: Starting TimeOfDay Scan timer in {ts.TotalSeconds} seconds.");

                    _sm.Fire(Trigger.RestartToDScanTimer, ts);
                }
                else
                {
                    _sm.Fire(Trigger.GoToPark);
                }
            }
            else
                _sm.Fire(Trigger.Failure, TimeSpan.FromMilliseconds(500));

            return Task.CompletedTask;
        }

        /// <summary>
        /// For either scan mode, it sets IsDongleScanTimedOut and goes to StopDongleScan after 5 s.
        /// The flag then makes the next periodic or time-of-day scan start without waiting. Any
        /// other mode parks at once.
        /// </summary>
        private Task timeOutState(ProgramStateHostArg arg)
        {
            TimeSpan ts = TimeSpan.FromSeconds(0);

            Trigger Transition;

            switch (arg.DongleMode)
            {
                case ProgramStateHostArg.DongleModeOfOperation.PeriodicScan:
                case ProgramStateHostArg.DongleModeOfOperation.TimeOfDayScan:
                    Transition = Trigger.GoToStopDongleScan;
                    ts = TimeSpan.FromSeconds(5);
                    arg.IsDongleScanTimedOut = true;
                    break;

                case ProgramStateHostArg.DongleModeOfOperation.Idle:
                case ProgramStateHostArg.DongleModeOfOperation.SingleShotScan:
                default:
                    Transition = Trigger.GoToPark;
                    break;
            }

            _consoleLogger?.LogInfo($"timeOutState: '{_sm.Alias}' timed out! Firing '{Transition.ToString()}' trigger in {ts.TotalSeconds} seconds.");

            _sm.Fire(Transition, ts);

            return Task.CompletedTask;
        }

        private Task timeOutStateLegacy(ProgramStateHostArg arg)
        {
            TimeSpan ts = TimeSpan.FromSeconds(1);

            _consoleLogger?.LogInfo($"timeOutState: '{_sm.Alias}' timed out! Parking state machine in {ts.TotalSeconds} sec(s).");

            _sm.Fire(Trigger.GoToPark, ts);

            return Task.CompletedTask;
        }

        /// <summary>
        /// A timeout of -1 ms follows the .NET convention for an infinite wait, matching the log's
        /// "indefinitely". The machine leaves Park only through the ForceStateTransition calls in
        /// the command methods.
        /// </summary>
        private Task parkState(ProgramStateHostArg arg)
        {
            _consoleLogger?.LogInfo($"parkState: Parking '" + _sm.Alias + "' state machine indefinately.");

            _sm.AwaitExternalTrigger(TimeSpan.FromMilliseconds(-1), Trigger.GoToPark);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reached only from QueryComPort when no dongle port is found. Console.Read blocks until
        /// input arrives, and then the process exits.
        /// </summary>
        private Task exitAppState(ProgramStateHostArg arg)
        {
            Console.WriteLine("\n\nPress any key to exit application...");

            Console.Read();

            Environment.Exit(0);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Uses only the hour and minute of timeOfDay, placed on today's date with seconds at zero,
        /// and moves to tomorrow if that moment has passed. scanDuration is subtracted so the scan
        /// starts that much earlier. At 07:30 with a target of 08:00 and a 5 min duration, the wait
        /// is 25 min. At 08:10, the target is tomorrow and the wait is 21 h 50 min - 5 min = 21 h
        /// 45 min.
        /// </summary>
        private TimeSpan computeTimeOfDayTimespan(DateTime timeOfDay, TimeSpan scanDuration, bool previousScanTimedOut)
        {
            TimeSpan ts = TimeSpan.FromSeconds(0);

            DateTime now = DateTime.Now;

            DateTime target = new DateTime(now.Year, now.Month, now.Day, timeOfDay.Hour, timeOfDay.Minute, 0);

            if (now > target)
            {
                target = target.AddDays(1.0);
            }
            
            ts = target.Subtract(now).Subtract(scanDuration);

            // Inside the lead window, for example at 07:58 with a 5 min duration (-3 min), the
            // wait is 0 and the scan starts now. It is also 0 right after a timeout.
            if (ts.Ticks < 0 | previousScanTimedOut)
            {
                ts = TimeSpan.FromSeconds(0);
            }

            return ts;
        }

        private TimeSpan computeTimeOfDayTimespanLegacy(DateTime timeOfDay, TimeSpan scanDuration)
        {
            TimeSpan ts = TimeSpan.FromSeconds(0);

            DateTime now = DateTime.Now;

            DateTime target = timeOfDay;

            if (now > target)
            {
                target = target.AddDays(1.0);
            }

            ts = target.Subtract(now).Subtract(scanDuration);

            if (ts.Ticks < 0)
            {
                ts = TimeSpan.FromSeconds(0);
            }

            return ts;
        }

        /// <summary>
        /// Each value has a handler registered in initStateMachine. ExitApp has no Permit entries,
        /// so no trigger leaves it.
        /// </summary>
        public enum State : byte
        {
            QueryComPort,
            InitDongleDriver,
            InitComplete,
            StartPeriodicScan,
            StartToDScanTimer,
            StartToDScan,
            TimeOfDayScanComplete,
            StopDongleScan,
            Timeout,
            Park,
            ExitApp
        }

        public enum Trigger : byte
        {
            ComPortSelected,
            TimedOut,
            DongleScanResultAvailable,
            ScheduleNextPeriodicScan,
            NotifyInitComplete,
            RestartToDScanTimer,
            Success,
            Failure,
            GoToPark,
            GoToExit,
            GoToStopDongleScan,
        }

        /// <summary>
        /// The one object handed to every state handler. The MQTT command methods and the dongle
        /// event also reach it through _sm.HostStateArg, so it carries all scan settings between
        /// threads and states.
        /// </summary>
        public class ProgramStateHostArg : HostStateArg
        {
            public enum DongleModeOfOperation
            {
                Idle,
                Init,
                PeriodicScan,
                TimeOfDayScan,
                SingleShotScan
            }

            public int MQTTTestMessageCount { get; set; } = 0;
            public ProgramStateHostArg()
            {
                ComPortName = string.Empty;
                Random rnd = new Random();
                // Random.Next's upper bound is exclusive, so SessionID is between 1 and 99.
                SessionID = rnd.Next(1, 100);
            }

            public string ComPortName { get; set; }
            public int SessionID { get; private set; }
            public TimeSpan ScanInterval { get; set; }
            public TimeSpan ScanDuration { get; set; }
            public DateTime ScanTimeOfDay { get; set; }

            /// <summary>
            /// Counts post-complete events for the current scan. It is reset when a scan starts,
            /// when a command arrives, and after each handled pair.
            /// </summary>
            public int PostCompleteCount { get; set; }

            public DongleModeOfOperation DongleMode { get; set; } = DongleModeOfOperation.Idle;

            /// <summary>
            /// Gate for the command methods; false until initCompleteState, so commands received
            /// earlier do nothing.
            /// </summary>
            public bool IsReadyForMQTTMessages { get; set; } = false;
            /// <summary>
            /// Set by timeOutState; read and cleared by stopDongleScanState and
            /// startToDScanTimerState, and cleared by each command method.
            /// </summary>
            public bool IsDongleScanTimedOut { get; set; } = false;

            #region HostStateArg Overrides

            public override void OnAwaitExternalTrigger()
            {
            }

            public override void OnStateChange()
            {
            }

            public override void OnStateMachineReset()
            {
            }

            public override void OnStateRefresh()
            {
            }

            #endregion

        }


    }
}
