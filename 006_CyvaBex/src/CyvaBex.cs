/*
 * Hosts an app loaded from a DLL and links it to a connector host over an IConnection; the
 * address-and-port constructor uses a UdpConnection. The app's calls become Request messages, and
 * the host's requests and status messages become calls on the app. Load builds the app, sets
 * AppState to Uninitialized and starts a hello timer that sends every 10 seconds. The first
 * HelloAgain stops that timer; if it carries Running, the app is initialised and run, AppState
 * becomes Running and a 30-second ping timer starts. Writes and incoming values are only passed on
 * while AppState is Running, which is read under AppStateLocker, and both directions share a cache
 * of CO number to data point type that decides how values are converted. An Exit request or a
 * GoodBye status calls the app's Exit, sends GoodBye and sets AppState to Exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Xml;
using IPelviViaLoaderInterfaces;
using CyvaBex.InformationProvider;
using CyvaBex.Messages;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using DayOfWeek = IPelviViaLoaderInterfaces.DayOfWeek;

namespace CyvaBex
{
    /// <inheritdoc cref="IPelviViaConnector" />
    internal class CyvaBex : IPelviViaConnector, IDisposable
    {
        /// <summary>
        ///     Min value for parameter num for GetNumberParameter()
        /// </summary>
        private const uint MinSupportedNumberParameterIndex = 1;

        /// <summary>
        ///     Max value for parameter num for GetNumberParameter()
        /// </summary>
        private const uint MaxSupportedNumberParameterIndex = 200;

        /// <summary>
        ///     Min value for parameter num for GetIpParameter()
        /// </summary>
        private const uint MinSupportedIpParameterIndex = 1;

        /// <summary>
        ///     Max value for parameter num for GetIpParameter()
        /// </summary>
        private const uint MaxSupportedIpParameterIndex = 100;

        /// <summary>
        ///     Min value for parameter num for GetTextParameter()
        /// </summary>
        private const uint MinSupportedTextParameterIndex = 1;

        /// <summary>
        ///     Max value for parameter num for GetTextParameter()
        /// </summary>
        private const uint MaxSupportedTextParameterIndex = 500;

        /// <summary>
        ///     Min value for parameter coId for ...CoDpt()
        /// </summary>
        private const uint MinSupportedCo = 1;

        /// <summary>
        ///     Max value for parameter coId for ...CoDpt()
        /// </summary>
        private const uint MaxSupportedCo = 2048;

        /// <summary>
        /// Logger named after the declaring type and shared by all instances.
        /// </summary>
        private static readonly ILog Log        = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);
        /// <summary>
        /// Interval of the ping timer started after the app runs, and the delay that each message
        /// sent through SendMessageToConnectorHost restarts.
        /// </summary>
        private static readonly TimeSpan  PingDelay = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Transport for all requests, responses and status messages; its two events are the only
        /// way messages from the host reach this class, and Dispose releases it.
        /// </summary>
        private readonly IConnection           _connection;
        /// <summary>
        /// Created stopped in the constructor and started by Load; set to null when the first
        /// HelloAgain arrives, which makes later HelloAgain messages a no-op.
        /// </summary>
        private          Timer?                _helloTimer;
        /// <summary>
        /// Null until the app's Run has returned after HelloAgain; SendMessageToConnectorHost
        /// checks it before postponing the next ping.
        /// </summary>
        private          Timer?                _pingTimer;

        /// <summary>
        /// Supplies the Id of every outgoing Request.
        /// </summary>
        private readonly MsgIdManager _msgIdManager;

        /// <summary>
        /// Set only by Load, either directly or through LegacyWrapper; OnStatusReceived,
        /// OnValueReceived and Exit dereference it with !, so they rely on Load having run first.
        /// </summary>
        private IPelviViaV2? _app;

        /// <summary>
        /// Shared range check for CO numbers, 1 to 2048 inclusive; 0 and 2049 both throw
        /// ArgumentOutOfRangeException naming the caller's parameter.
        /// </summary>
        private static void ThrowIfUnsupportedCo(uint co, string parameterName)
        {
            if (co is < MinSupportedCo or > MaxSupportedCo)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    $"The given CO number {co} is outside of the supported range {MinSupportedCo}-{MaxSupportedCo}");
            }
        }

        /// <summary>
        ///     Opens and closes a Connector!
        /// </summary>
        /// <param name="connectorAppAddress">IP/Address of the PelviVia</param>
        /// <param name="connectorAppPort">UDP Port of the PelviVia, where the Connector should bind</param>
        public CyvaBex(IPAddress connectorAppAddress, Int32 connectorAppPort)
            : this((IConnection)new UdpConnection(connectorAppAddress, connectorAppPort))
        {
        }

        /// <summary>
        /// builds <see cref="CyvaBex" /> instance from an instance of
        /// <see cref="IConnection" /> for unit testing purpose.
        /// </summary>
        /// <param name="connection">An instance of a class that extends or implements <see cref="IConnection" />.</param>
        /// <exception cref="ArgumentNullException">Argument connection must not be NULL.</exception>
        public CyvaBex(IConnection connection)
        {
            // Init state
            AppState = AppState.None;

            _msgIdManager = new MsgIdManager();

            // The null check runs before the event subscriptions, so a null connection throws
            // before any handler is attached.
            _connection = connection ?? throw new ArgumentNullException(nameof(connection), "connection must not be null");
            // Both handlers stay attached until Dispose and run on whatever thread the connection
            // raises its events.
            _connection.OnRequestReceived += OnRequestReceived;
            _connection.OnStatusReceived += OnStatusReceived;

            // The Timer constructor that takes only a callback creates a timer with infinite due
            // time and period, so no hello goes out until Load calls Change.
            _helloTimer = new Timer(state =>
            {
                try
                {
                    // Each tick reads AppState at send time, so every hello reports the current
                    // state together with the port the host should answer to.
                    StatusMessage helloMessage = new()
                    {
                        MessageType = "Hello",
                        Port = _connection.ReceivePort,
                        State = AppState
                    };

                    // Sent directly on the connection rather than through
                    // SendMessageToConnectorHost, so hellos never postpone the ping timer.
                    _connection.Send(helloMessage);
                }
                catch (Exception ex)
                {
                    Log.Fatal("SBO: " + ex);
                    // The exception is rethrown from a timer callback, where no caller of this
                    // class can catch it; an unhandled exception on a thread-pool thread ends the
                    // process in .NET.
                    throw;
                }
            });
        }

        /// <summary>
        /// Cache of CO number to DPT, filled lazily from GetCoDpt. It is read and written from both
        /// the write path and the receive path, concurrently.
        /// </summary>
        protected readonly ConcurrentDictionary<UInt32, DataPointType> _coDptMap = new();

        /// <summary>
        /// Guards AppState changes; each change is followed by Monitor.PulseAll, so code waiting on
        /// this object with Monitor.Wait wakes up to check the new state. It is internal so other
        /// classes in the assembly can lock or wait on it.
        /// </summary>
        internal readonly Object AppStateLocker = new();

        /// <summary>
        /// Moves None (constructor), Uninitialized (Load), Running (HelloAgain carrying Running),
        /// Exit (Exit); each of these writes happens under AppStateLocker.
        /// </summary>
        public AppState AppState { get; private set; }

        /// <summary>
        /// Overload for callers that do not need the response.
        /// </summary>
        private void SendMessageToConnectorHost(Object message)
        {
            SendMessageToConnectorHost(message, out _);
        }

        /// <summary>
        /// A Request goes through SendAndReceive and yields its response; anything else, such as a
        /// Response or a StatusMessage, is sent without waiting and yields null.
        /// </summary>
        private void SendMessageToConnectorHost(Object message, out Response? response)
        {
            if (message is Request request)
            {
                response = _connection.SendAndReceive(request);
            }
            else
            {
                response = null;
                _connection.Send(message);
            }
            // After every message sent this way the ping's next tick is pushed 30 seconds ahead,
            // so pings only go out after 30 seconds without such a message; methods that call
            // _connection directly do not push it back.
            if (_pingTimer != null)
            {
                _pingTimer.Change(PingDelay, PingDelay);
            }
        }

        /// <inheritdoc />
        public void SendValueReadRequest(UInt32 coId)
        {
            ThrowIfUnsupportedCo(coId, nameof(coId));
            // Method is filled with the current method's name via reflection, so the host sees
            // "SendValueReadRequest"; the same pattern is used by every request below, and
            // renaming any of these methods changes the string sent.
            Request valueReadRequestMessage = new()
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod()!.Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        // Helper.SystemType2TypeName turns the .NET type UInt32 into the type name
                        // used on the wire.
                        Type = Helper.SystemType2TypeName(coId.GetType()),
                        Value = coId
                    }
                }
            };

            // The host's response is not passed back to the caller.
            SendMessageToConnectorHost(valueReadRequestMessage);
        }

        /// <inheritdoc />
        /// <exception cref="ArgumentOutOfRangeException">Thrown if the value does not fit or cannot be converted into the right type.</exception>
        public void WriteValue(UInt32 coId, Object value)
        {

            // Snapshot of the state taken under the lock; it only decides whether the write
            // starts, and the state can change right after the lock is released.
            var isRunning = false;
            try
            {
                Monitor.Enter(AppStateLocker);
                isRunning = AppState == AppState.Running;
            }
            finally
            {
                Monitor.Exit(AppStateLocker);
            }

            // Writes made before a HelloAgain with Running, or after Exit, are logged and dropped
            // without an exception.
            if (!isRunning)
            {
                Log.Warn($"KNX communication not available. Dropping write request on {coId}, " +
                    $"value: {value}");
                return;
            }

            // Range, null and DPT checks and the value conversion all happen here and can throw
            // before anything is sent.
            var valueWriteRequestMessage = GetRequestForWriteValue(coId, value);
            // GetRequestForWriteValue leaves Method unset, so the caller names it; here it becomes
            // "WriteValue".
            valueWriteRequestMessage.Method = MethodBase.GetCurrentMethod()!.Name;

            // Set value as specified
            Response response = _connection.SendAndReceive(valueWriteRequestMessage);

            // Result is unboxed as a Boolean. A false result with an empty Error is accepted
            // silently; an Error naming a NativeHostWriteValueResponse member throws below, and
            // any other Error text is only logged.
            if (!(Boolean)response.Result! && response.Error != string.Empty)
            {
                // Enum.TryParse accepts either a member name or its numeric value as text.
                if (Enum.TryParse(response.Error, out NativeHostWriteValueResponse r))
                {
                    Log.Error($"WriteValue rejected (Reason: {r:G}), " +
                        $"CoId: {coId}, " +
                        $"Value: {value}");

                    // The exception message is the enum member's name, formatted with G.
                    throw new ArgumentOutOfRangeException(nameof(value),
                        value,
                        $"{r:G}");
                }
                
                Log.Error("Received unknown ErrorCode " + response.Error);
            }
        }

        /// <summary>
        /// Get value writing Request for specific CO number
        /// </summary>
        /// <param name="coId"></param>
        /// <param name="value">The value to write</param>
        /// <returns>Request</returns>
        /// <exception cref="NotSupportedException">Thrown if given CO (DPT) is not supported.</exception>
        /// <exception cref="ArgumentNullException">Thrown if given value is null.</exception>
        protected Request GetRequestForWriteValue(UInt32 coId, Object value)
        {
            // The CO range check runs before the null check, so an out-of-range CO with a null
            // value reports the CO.
            ThrowIfUnsupportedCo(coId, nameof(coId));

            // Value must not be null.
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // try getting datapoint type
            if (!_coDptMap.TryGetValue(coId, out var coDpt))
            {
                // A cache miss costs one blocking GetCoDpt round trip to the host; GetCoDpt throws
                // for a CO the host answers with 0, so nothing is cached then.
                coDpt = GetCoDpt(coId);
                // The indexer overwrites instead of failing if another thread stored the same key
                // in between; both store the host's answer for that CO.
                _coDptMap[coId] = coDpt;
            }
            // Throws NotSupportedException for main number 4 and any main number not listed in
            // GetTypeForDpt, before the value is inspected.
            var type = GetTypeForDpt(coDpt);
            // Text values are only converted for non-string DPTs, and only toward bool, integer
            // and floating types; other target types keep the text for Convert.ChangeType below.
            if (type != typeof(string))
            {
                if (value is String stringValue)
                {
                    if (type == typeof(bool))
                    {
                        // Lower-casing lets "True" or "TRUE" through, since XmlConvert.ToBoolean
                        // accepts only "true", "false", "1" and "0".
                        value = XmlConvert.ToBoolean(stringValue.ToLower());
                    }
                    else if (type == typeof(int) || type == typeof(short))
                    {
                        // Int16 targets are parsed as Int32 first; the later ChangeType to Int16
                        // throws OverflowException for values outside -32768 to 32767, for example
                        // "40000".
                        value = XmlConvert.ToInt32(stringValue);
                    }
                    else if (type == typeof(uint) || type == typeof(ushort))
                    {
                        // UInt16 targets are parsed as UInt32 first; ChangeType to UInt16 then
                        // throws OverflowException above 65535, and XmlConvert.ToUInt32 rejects
                        // negative text.
                        value = XmlConvert.ToUInt32(stringValue);
                    }
                    else if (type == typeof(float) || type == typeof(double))
                    {
                        // XmlConvert parses in invariant format, so "1.5" converts and "1,5"
                        // throws FormatException; GetTypeForDpt never returns Double, so the
                        // result is always converted to Single below.
                        value = XmlConvert.ToSingle(stringValue);
                    }
                }
            }

            string systemTypeForDpt;
            // A value implementing IIscKnxValue supplies its own wire form, and its type name is
            // taken from the value's own type, so the DPT type found above is not applied to it.
            if (value is IIscKnxValue typeFormat)
            {
                systemTypeForDpt = Helper.SystemType2TypeName(value.GetType());
                value = typeFormat.GetKnxValue();
            }
            else
            {
                // InvariantCulture keeps conversions from text culture independent; ChangeType
                // throws InvalidCastException, FormatException or OverflowException when the value
                // cannot become the DPT type.
                value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);  

                // Special edge case for 8Bit - Signed, do inline converting from SByte to Byte
                if (coDpt.Main == 6)
                {
                    // DPT main 6 is signed 8-bit but is sent as an unsigned byte with the same
                    // bits: -1 becomes 255, -128 becomes 128, 5 stays 5; the wire type name is
                    // therefore taken after this cast.
                    value = (Byte)(SByte)value;
                }

                // Update type
                systemTypeForDpt = Helper.SystemType2TypeName(value.GetType());
            }
            // Parameter 0 is the CO and parameter 1 the converted value; Method is left for the
            // caller to set.
            var writeRequestMessage = new Request
            {
                Id = _msgIdManager.NextId(),
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(
                            coId.GetType()),
                        Value = coId
                    },
                    new Parameter
                    {
                        Type = systemTypeForDpt,
                        Value = value
                    }
                }
            };
            return writeRequestMessage;
        }


        /// <inheritdoc />
        public DataPointType GetCoDpt(UInt32 coId)
        {
            ThrowIfUnsupportedCo(coId, nameof(coId));

            // Check if value is supported
            var getCoDptRequestMessage = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod()!.Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(coId.GetType()),
                        Value = coId
                    }
                }
            };
            // The host answers with a packed integer whose high 16 bits are the main number and
            // low 16 bits the sub number; Convert.ToInt32 turns a null Result into 0.
            var dpt = Convert.ToInt32(_connection.SendAndReceive(getCoDptRequestMessage).Result);
            // 0 means the host does not know the CO; GetRequestForWriteValue and
            // ParseOnValueReceivedRequest let this exception propagate and cache nothing.
            if (dpt == 0)
            {
                throw new ArgumentException("CO not available", nameof(coId));
            }

            // Example: 589825 is 0x00090001, which gives main 9 and sub 1, and GetTypeForDpt maps
            // main 9 to Single.
            return new DataPointType((UInt16)(dpt >> 16), (UInt16)(dpt & 65535));
        }

        /// <inheritdoc />
        public Boolean IsCoActive(UInt32 coId)
        {
            ThrowIfUnsupportedCo(coId, nameof(coId));

            var isCoActiveRequestMessage = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod()!.Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(coId.GetType()),
                        Value = coId
                    }
                }
            };
            Response response = _connection.SendAndReceive(isCoActiveRequestMessage);

            // Convert.ToBoolean accepts a bool, a number (non-zero is true) or the text
            // "True"/"False"; a null Result gives false.
            return Convert.ToBoolean(response.Result);
        }

        /// <summary>
        ///     Gets the IPv4-Address for the <see cref="IPAddress" />-->paraIP</paraIP>-Parameter, index plus one.
        ///     Use<see cref="GetNumberParameter" /> to determine the number of parameter.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">IpParameterIndex outside of max8l,</exception>
        /// <param name="num">Default string parameter to read out</param>
        /// <returns>IP as <see cref="IPAddress" /></returns>
        public IPAddress GetIpParameter(UInt32 num)
        {
            // Accepted indexes run from 1 to 100; index 0 throws.
            if (num is < MinSupportedIpParameterIndex or > MaxSupportedIpParameterIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(num),
                    $"The IP parameter index {num} is outside of the supported range {MinSupportedIpParameterIndex}-{MaxSupportedIpParameterIndex}");
            }

            var getIpParameterRequestMessage = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod()!.Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(num.GetType()),
                        Value = num
                    }
                }
            };


            Response response = _connection.SendAndReceive(getIpParameterRequestMessage);
            // When Result is not a string or not a valid address, the failure is only logged and
            // the out value TryParse leaves, null, is returned instead of an exception.
            if (!IPAddress.TryParse(response.Result as string, out var ResultIP))
            {
                Log.Error($"Unable to parse {response.Result} to valid IPAddress.");
            }

            return ResultIP;
        }

        /// <summary>
        ///     Gets the(integer) Value for the <see cref="IPAddress" />-->paraNum</paraNum>-Parameter, index plus one.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">NumberParameterIndex outside of max8l,</exception>
        /// <param name="num">parameter to received value for</param>
        /// <returns>Number of Int32</returns>
        public Int32 GetNumberParameter(UInt32 num)
        {
            // Accepted indexes run from 1 to 200; index 0 throws.
            if (num is < MinSupportedNumberParameterIndex or >
                MaxSupportedNumberParameterIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(num),
                    $"The number parameter index {num} is outside of the supported range {MinSupportedNumberParameterIndex}-{MaxSupportedNumberParameterIndex}");
            }

            var getNumberParameterRequestMessage = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod()!.Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(num.GetType()),
                        Value = num
                    }
                }
            };
            Response response = _connection.SendAndReceive(getNumberParameterRequestMessage);

            // Convert.ToInt32 turns a null Result into 0.
            return Convert.ToInt32(response.Result);
        }

        /// <summary>
        ///     Gets the Text for the <see cref="String" />-->paraTXT</paraTXT>-Parameter, index plus one.
        ///     See<see cref="GetNumberParameter" /> to determine the number of parameter.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">TextParameterIndex outside of max8l,</exception>
        /// <param name="num">Default string parameter to read out</param>
        /// <returns>Value of the Text with Index TextParameterIndex.</returns>
        public String? GetTextParameter(UInt32 num)
        {
            // Accepted indexes run from 1 to 500; index 0 throws.
            if (num is < MinSupportedTextParameterIndex or > MaxSupportedTextParameterIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(num),
                    $"The text parameter index {num} is outside of the supported range {MinSupportedTextParameterIndex}-{MaxSupportedTextParameterIndex}");
            }

            var getTextParameterRequestMessage = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod()!.Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(num.GetType()),
                        Value = num
                    }
                }
            };
            Response response = _connection.SendAndReceive(getTextParameterRequestMessage);

            // Any Result that is not a string, including null, yields null.
            return response.Result as string;
        }

        /// <summary>
        ///     Sets the Number of Blink's
        /// </summary>
        /// <param name="count">number the run led is blinking</param>
        public void SetRunLedCode(Int32 count)
        {
            // count is passed on without a range check.
            var setRunLedCodeRequestMessage = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod()!.Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(count.GetType()),
                        Value = count
                    }
                }
            };
            // Waits for the host's answer but discards it.
            _connection.SendAndReceive(setRunLedCodeRequestMessage);
        }

        /// <summary>
        ///     Triggers the led , only the communication with the KNX
        /// </summary>
        public void TriggerTrafficLed()
        {
            // This request carries no ParameterList.
            var triggerTrafficLedRequestMessage = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod()!.Name
            };
            // Waits for the host's answer but discards it.
            _connection.SendAndReceive(triggerTrafficLedRequestMessage);
        }

        /// <summary>
        /// Set RS485 Termination on device
        /// </summary>
        /// <param name="terminationActive">enable or disable termination</param>
        /// <exception cref="ArgumentException">Thrown if device not existent.</exception>
        public void SetRS485Termination(Boolean terminationActive)
        {
            // Acts only on Linux, as decided by Helper.IsRunningOnLinux; elsewhere the call does
            // nothing and does not throw.
            if (IsRunningOnPelrivikSmartConnect)
            {
                // Termination is switched through this sysfs LED brightness file: "1" turns it on
                // and "0" turns it off.
                var deviceName = "/sys/class/leds/rs485termination/brightness";
                // On Linux a missing file throws ArgumentException instead of being skipped.
                if (!File.Exists(deviceName))
                {
                    throw new ArgumentException("Device " + deviceName + " not exist.");
                }
                if (terminationActive)
                {
                    File.WriteAllText(deviceName, "1");
                }
                else
                {
                    File.WriteAllText(deviceName, "0");
                }
            }
        }

        /// <summary>
        /// Set DNS Server on device
        /// </summary>
        /// <param name="ipAddress">Used IP Address</param>
        /// <exception cref="ArgumentNullException">Thrown if given ip address is null.</exception>
        /// <exception cref="ArgumentException">Thrown if given ip address is not IPv4.</exception>
        /// <exception cref="InvalidOperationException">Thrown if setting the DNS fails in NIS.</exception>
        public void SetDnsServer(IPAddress ipAddress)
        {
            if (ipAddress == null)
            {
                throw new ArgumentNullException(nameof(ipAddress));
            }

            // IPv6 addresses are rejected before anything is sent.
            if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("The DNS server address can only be IPv4 (32-bit).", nameof(ipAddress));
            }

            var setDnsServerRequestMessage = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod()!.Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(typeof(string)),
                        Value = ipAddress.ToString()
                    }
                }
            };

            Response response = _connection.SendAndReceive(setDnsServerRequestMessage);
            var responseValue = false;
            // A Result that Convert.ToBoolean cannot read, such as "yes", is logged and the
            // conversion exception is rethrown unchanged.
            try
            {
                responseValue = Convert.ToBoolean(response.Result);
            }
            catch (Exception)
            {
                Log.Error($"Unable to parse {response.Result} to valid Bool.");

                //Rethrow if the response could not be parsed
                throw;
            }

            // An explicit false from the host becomes InvalidOperationException; a null Result
            // converts to false and ends up here too.
            if (responseValue == false)
            {
                throw new InvalidOperationException(
                    "Setting the DNS server failed for a reason that is unknown in this context. If the problem persists, contact the Example Vendor for support.");
            }
        }

        /// <inheritdoc />
        public Boolean IsSdCardPresent => SdCardInformationProvider.IsSdCardPresent;

        /// <inheritdoc />
        public String? SdCardPath => SdCardInformationProvider.GetSdCardPath();

        /// <inheritdoc />
        public Boolean ResetUsbConfiguration()
        {
            // Acts only on Linux; elsewhere no file is touched and the result mirrors
            // IsSerialPortPresent.
            if (IsRunningOnPelrivikSmartConnect)
            {
                var usbConfigDeviceName = "/sys/bus/usb/devices/usb1/bConfigurationValue";

                // Without this sysfs file there is no USB bus to reconfigure, so false is returned
                // without throwing.
                if (!File.Exists(usbConfigDeviceName))
                {
                    Log.Error("Reset USB configuration is called on the programmable device without any USB hardware!");
                    return false;
                }

                // Write 0 to deactivate port 1; wait 1 sec; write 1 to activate port 1
                File.WriteAllText(usbConfigDeviceName, "0");

                // Blocks the calling thread for one second between unconfiguring and reconfiguring
                // the bus.
                Thread.Sleep(1000);

                File.WriteAllText(usbConfigDeviceName, "1");
                // true only means both writes completed; File.WriteAllText throws on failure
                // instead of returning.
                return true;
            }

            Log.Info("USB reset configuration suppressed in debug mode! The return value indicates the setting in the debug configuration.");

            return IsSerialPortPresent;
        }

        /// <inheritdoc />
        public String ConfigRootPath => UserPartitionInfoProvider.GetConfigRootPath();

        /// <inheritdoc />
        public Boolean IsSerialPortPresent => SerialInterfaceInfoProvider.IsSerialPortPresent;

        /// <inheritdoc />
        public String SerialPortName => SerialInterfaceInfoProvider.GetSerialPortName();

        /// <inheritdoc />
        public Boolean IsRunningOnPelrivikSmartConnect => Helper.IsRunningOnLinux();

        /// <summary>
        /// Only HelloAgain and GoodBye statuses are acted on; any other MessageType is ignored.
        /// </summary>
        private void OnStatusReceived(StatusMessage status)
        {
            if (status.MessageType == "HelloAgain")
            {
                // Only the first HelloAgain starts the app; the timer is set to null below, so
                // repeats return here.
                if (_helloTimer == null)
                {
                    return;
                }

                // The hello timer is stopped on any first HelloAgain, even one whose state is not
                // Running; then the app is neither initialised nor run and no further hello is
                // sent.
                _helloTimer.Dispose();
                _helloTimer = null;

                if (status.State == AppState.Running)
                {
                    try
                    {
                        // Init runs while AppState is still Uninitialized, so values arriving
                        // during Init are dropped by OnValueReceived and writes the app makes
                        // during Init are dropped by WriteValue.
                        _app!.Init(this);
                        try
                        {
                            Monitor.Enter(AppStateLocker);
                            // Set before Run, so the app can write values and receive them while
                            // Run is executing.
                            AppState = AppState.Running;
                            Monitor.PulseAll(AppStateLocker);
                        }
                        finally
                        {
                            Monitor.Exit(AppStateLocker);
                        }

                        try
                        {
                            // Run executes on the thread that raised OnStatusReceived; the ping
                            // timer is only created after Run returns, and not at all if Run
                            // throws.
                            _app.Run();

                            // Releases any earlier ping timer before replacing it.
                            _pingTimer?.Dispose();
                            _pingTimer = new Timer(
                                state =>
                                {
                                    try
                                    {
                                        // Pings carry only the receive port, not the state.
                                        StatusMessage pingMessage = new()
                                        {
                                            MessageType = "Ping",
                                            Port = _connection.ReceivePort
                                        };
                                        _connection.Send(pingMessage);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Fatal("Failed to send ping: " + ex);
                                        throw;
                                    }
                                });

                            // First ping after 30 seconds, then every 30 seconds unless
                            // SendMessageToConnectorHost pushes the next one back.
                            _pingTimer.Change(PingDelay, PingDelay);
                        }
                        catch (Exception ex)
                        {
                            // A failure in Run is logged and AppState stays Running, so values
                            // keep being forwarded to the app.
                            HandleAppException(ex, $"Run in {nameof(OnStatusReceived)}({status})");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in Init is logged and AppState is left unchanged, so it stays
                        // Uninitialized and the app never runs.
                        HandleAppException(ex, $"Init in {nameof(OnStatusReceived)}({status})");
                    }
                }
            }
            else if (status.MessageType == "GoodBye")
            {
                // Main stops the link when it disposes this object after Exit.
                Exit();
            }
        }

        /// <summary>
        /// Logs the type, message and full text of an exception thrown by app code without
        /// rethrowing, so app failures do not reach the thread that raised the event.
        /// </summary>
        private static void HandleAppException(Exception exception, string context)
        {
            Log.Error($"AppException in {context}, " +
                $"Type: {exception.GetType().Name}, " +
                $"Message: {exception.Message}, " +
                $"ToString: {exception}", exception);
        }

        /// <summary>
        ///     Loads a Dynamic Load Library (.Dll)
        /// </summary>
        /// <param name="filename">filename of the dll to Load</param>
        public void Load(String filename)
        {
            Log.Debug("Load DLL " + filename);
            // Loads the assembly from the given path; load errors such as a missing file propagate
            // to the caller before any state changes.
            Assembly dynAssembly = Assembly.LoadFrom(filename);

            //im prinzip beliebig, aber wenn der Rest von dll und APP passt, soll das so bleiben dürfen
            String assemblyname = Path.GetFileNameWithoutExtension(filename) + ".PelviVia";

            Log.Debug("Load Assembly " + assemblyname);
            // Example: "Lights.dll" gives the type name "Lights.PelviVia", which must exist under
            // that full name in the DLL.
            Type? myType = dynAssembly.GetType(assemblyname);            

            if (myType == null)
            {
                throw new FileLoadException("Could not find Type (" + assemblyname + ") in dll.", filename);
            }

            // Activator.CreateInstance needs a public parameterless constructor and throws
            // otherwise.
            var app = Activator.CreateInstance(myType);
            
            // IPelviViaV2 is tested first, so a type implementing both interfaces is used directly
            // without the wrapper.
            if (app is IPelviViaV2 appV2)
            {
                _app = appV2;
            }
            else if (app is IPelviVia appV1)
            {
                // Apps built against the older interface are wrapped, so the rest of the host only
                // ever talks to IPelviViaV2.
                _app = new LegacyWrapper(appV1);
            }
            else
            {
                throw new FileLoadException($"{assemblyname} does not implement app interface (neither IPelviViaLoaderInterfaces.IPelviViaV2 nor IPelviViaLoaderInterfaces.IPelviVia)", filename);
            }

            try
            {
                Monitor.Enter(AppStateLocker);
                // Set before the hello timer starts, so the first hello already reports
                // Uninitialized.
                AppState = AppState.Uninitialized;
                Monitor.PulseAll(AppStateLocker);
            }
            finally
            {
                Monitor.Exit(AppStateLocker);
            }

            // _helloTimer is null once a HelloAgain has been handled, so calling Load after the
            // app has started ends here with ApplicationException, after _app and AppState have
            // already been replaced.
            if (_helloTimer == null)
            {
                Log.Fatal("No timer instance to send hello. Abort...");
                throw new ApplicationException("No hello timer available. Abort.");
            }

            // Due time 0 sends the first hello at once, then every 10,000 ms until a HelloAgain
            // arrives.
            _helloTimer.Change(0, 10000);
                 
            Log.Debug("DLL load successfully");
        }

        /// <summary>
        /// Dispatches host requests by Method name; names not listed here are ignored and get no
        /// response.
        /// </summary>
        private void OnRequestReceived(Request request)
        {
            // GetValue requests get neither handling nor a response.
            if (request.Method == "GetValue")
            {
                // Ignore this call !
            }
            else if (request.Method == "OnValueReceived")
            {
                try
                {
                    // Parsing can call GetCoDpt, a blocking round trip to the host, on this
                    // handler's thread.
                    Tuple<uint, object, uint> valueReceived = ParseOnValueReceivedRequest(request);
                    // Forwarded to the app only while Running; dropped values are still
                    // acknowledged below.
                    OnValueReceived(valueReceived.Item1, valueReceived.Item2, valueReceived.Item3);   

                    // The response reuses the request's Id so the host can match it; it carries no
                    // Result.
                    var onEventResponse = new Response
                    {
                        Id = request.Id
                    };

                    //Send response
                    SendMessageToConnectorHost(onEventResponse);
                }
                catch (Exception ex)
                {
                    // On any parse or send failure the error is logged and no response is sent.
                    Log.ErrorFormat("exception in OnValueReceived handler: {0}", ex);
                }
            }
            else if (request.Method == "OnLogModeChanged")
            {
                try
                {
                    var logMode = ParseOnLogModeChangedRequest(request);
                    Log.Info($"Change logging mode to {logMode:G}");
                    // Throws for any mode other than Basic or Extended, which the catch below logs
                    // without responding.
                    SwitchLogMode(logMode);

                    var onEventResponse = new Response
                    {
                        Id = request.Id
                    };

                    //Send response
                    SendMessageToConnectorHost(onEventResponse);
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and no response is sent.
                    Log.Error($"exception in OnLogModeChanged handler: {ex}");
                }
            }
            else if (request.Method == "Exit")
            {
                // An "Exit" request is not answered with a Response; the GoodBye status that Exit
                // sends takes its place.
                Exit();
            }
        }

        /// <summary>
        /// Parse a request for event "OnValueReceived"
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns>three items tuple with co, value, request counter </returns>
        /// <exception cref="ArgumentException">Thrown if given request is non for event "OnValueReceived".</exception>
        /// <exception cref="OverflowException">Thrown if numeric values are out of range.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if numeric values are out of range.</exception>
        /// <exception cref="ArgumentNullException">Thrown if any item in parameters is null.</exception>
        /// <exception cref="FormatException">Thrown if value cannot be parsed into target.</exception>
        /// <exception cref="ArgumentException">Thrown if format information is not supported.</exception>
        protected Tuple<UInt32, object, UInt32> ParseOnValueReceivedRequest(Request request)
        {
            if (request.Method != "OnValueReceived")
            {
                throw new ArgumentException($"Object \"{nameof(request)}\" must be an OnValueReceived-Request");
            }

            // Parameter 0 is the CO; it is not range checked here, but GetCoDpt checks it on a
            // cache miss.
            var co = Convert.ToUInt32(request.ParameterList[0].Value);

            if (!_coDptMap.TryGetValue(co, out var coDpt))
            {
                coDpt = GetCoDpt(co);
                _coDptMap[co] = coDpt;
            }

            object value;

            // The wire type name of parameter 1 picks the conversion, and for Byte, DWord and Long
            // the DPT main number refines it further.
            switch (request.ParameterList[1].Type)
            {
                case "Boolean":
                    // A direct unbox; a value that is not a boxed Boolean throws
                    // InvalidCastException, which the caller logs.
                    value = (Boolean)request.ParameterList[1].Value;
                    break;

                case "String":
                    value = request.ParameterList[1].Value;
                    break;

                case "Byte":
                    try
                    {
                        var byteValue = Convert.ToByte(request.ParameterList[1].Value);
                        // DPT main 2, 3, 18 and 26 decode the byte into structured values through
                        // KnxValueDecoder; main 6 and all other main numbers keep a number.
                        switch (coDpt.Main)
                        {
                            case 2:
                                value = KnxValueDecoder.ParseControl(byteValue);
                                break;
                            case 3:
                                value = KnxValueDecoder.ParseControlDimmingBlinds(byteValue);
                                break;
                            case 18:
                                value = KnxValueDecoder.ParseSceneControl(byteValue);
                                break;
                            case 26:
                                value = KnxValueDecoder.ParseSceneInfo(byteValue);
                                break;
                            case 6:
                                // Reinterprets the unsigned wire byte as signed, the inverse of
                                // the cast on the write path: 200 becomes -56 and 255 becomes -1.
                                value = (SByte)byteValue;
                                break;
                            default:
                                value = byteValue;
                                break;
                        }
                    }
                    catch (OverflowException)
                    {
                        Log.Error(
                            $"unable to convert {request.ParameterList[1].Value} to Byte, value out of Range ({Byte.MinValue} -> {Byte.MaxValue})");
                        throw;
                    }

                    break;
                case "Float":
                    if (request.ParameterList[1].Value is string stringValue && stringValue == "NaN")
                    {
                        value = Double.NaN;
                    }
                    else
                    {
                        try
                        {
                            value = Convert.ToDouble(request.ParameterList[1].Value);
                        }
                        catch (OverflowException)
                        {
                            Log.Error(
                                $"unable to convert {request.ParameterList[1].Value} to Single, value out of Range ({Single.MinValue} -> {Single.MaxValue})");
                            throw;
                        }
                    }

                    break;
                case "Word":
                    try
                    {
                        value = Convert.ToUInt16(request.ParameterList[1].Value);
                    }
                    catch (OverflowException)
                    {
                        Log.Error(
                            $"unable to convert {request.ParameterList[1].Value} to UInt16, value out of Range ({UInt16.MinValue} -> {UInt16.MaxValue})");
                        throw;
                    }

                    break;
                case "DWord":
                    try
                    {
                        value = Convert.ToUInt32(request.ParameterList[1].Value);
                        // DPT main 232 carries an RGB colour packed into the DWord, which
                        // KnxValueDecoder.ParseRgb decodes.
                        if (coDpt.Main == 232)
                        {
                            value = KnxValueDecoder.ParseRgb((UInt32)value);
                        }
                    }
                    catch (OverflowException)
                    {
                        Log.Error(
                            $"unable to convert {request.ParameterList[1].Value} to UInt32, value out of Range ({UInt32.MinValue} -> {UInt32.MaxValue})");
                        throw;
                    }

                    break;
                case "Long":
                    try
                    {
                        value = Convert.ToInt32(request.ParameterList[1].Value);
                        // DPT main 8 is signed 16-bit; in the default unchecked context the cast
                        // keeps the low 16 bits, so 65535 becomes -1 and 32768 becomes -32768.
                        if (coDpt.Main == 8)
                        {
                            value = (Int16)(Int32)value;
                        }
                    }
                    catch (OverflowException)
                    {
                        Log.Error(
                            $"unable to convert {request.ParameterList[1].Value} to Int32, value out of Range ({Int32.MinValue} -> {Int32.MaxValue})");
                        throw;
                    }

                    break;
                case "DateTime":
                    // ISO text already arrives as a DateTime from the JSON reader; other text is
                    // parsed with the current culture.
                    value = Convert.ToDateTime(request.ParameterList[1].Value);
                    break;
                case "TimeOfDay":
                    // Expects text in the fixed layout checked by ParseTimeOfDay; a value that is
                    // not a string throws InvalidCastException.
                    value = ParseTimeOfDay((string)request.ParameterList[1].Value);
                    break;
                default:
                    var message = "unable to convert " + request.ParameterList[1].Type + ", no conversion implemented";
                    Log.Error(message);
                    // Unknown wire types throw a plain Exception, which OnRequestReceived logs
                    // without responding.
                    throw new Exception(message);
            }

            UInt32 reqNr;
            try
            {
                // The request counter is the last '_'-separated part of the Id: "abc_17" gives 17,
                // and an Id without '_' is converted as a whole.
                reqNr = Convert.ToUInt32(request.Id.Split('_').Last());
            }
            catch (Exception error)
            {
                var msg = "Failed to determine req id: " + error.Message;
                Log.Error(msg);
                // The original exception type is replaced by a plain Exception carrying its
                // message.
                throw new Exception(msg);
            }

            return new Tuple<UInt32, object, UInt32>(co, value, reqNr);
        }

        private static IscLogMode ParseOnLogModeChangedRequest(Request request)
        {
            // Exactly one parameter is required; zero or two throw ArgumentException.
            if (request.ParameterList.Length != 1)
            {
                throw new ArgumentException("Invalid parameter list");
            }

            // The mode must arrive with the Byte wire type; any other type throws
            // InvalidOperationException.
            if (request.ParameterList[0].Type != "Byte")
            {
                throw new InvalidOperationException($"Unexpected type: {request.ParameterList[0].Type}");
            }

            // The byte is cast to IscLogMode without checking that it names a member;
            // SwitchLogMode then throws for an undefined value.
            return (IscLogMode)Convert.ToByte(request.ParameterList[0].Value);
        }

        private static void SwitchLogMode(IscLogMode mode)
        {
            // Relies on log4net's default repository being a Hierarchy, whose Root and loggers are
            // changed below.
            var rep = (log4net.LogManager.GetRepository() as Hierarchy)!;

            Level rootLogLevel;
            Level forwardToAppThreshold;
            switch (mode)
            {
                // Basic: loggers pass Info and above, while buffering appenders forward only Error
                // and above.
                case IscLogMode.Basic:
                    rootLogLevel = Level.Info;
                    forwardToAppThreshold = Level.Error;
                    break;

                // Extended: everything from Debug upward is logged and forwarded.
                case IscLogMode.Extended:
                    rootLogLevel = Level.Debug;
                    forwardToAppThreshold = Level.Debug;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }

            // The root level governs every logger that has no level of its own.
            rep.Root.Level = rootLogLevel;
            //Set logmode of all appenders.
            foreach (var appender in rep.GetAppenders()
                                        .OfType<BufferingAppenderSkeleton>())
            {
                ((LevelEvaluator)appender.Evaluator).Threshold = forwardToAppThreshold;
            }

            // Loggers with an explicit level are set to the root level; loggers whose level is
            // null keep inheriting from the root.
            foreach (var logger in rep.GetCurrentLoggers()
                                      .OfType<Logger>()
                                      .Where(x => x.Level != null))
            {
                logger.Level = rootLogLevel;
            }

            // Notifies the repository's listeners that its configuration changed.
            rep.RaiseConfigurationChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Parses the fixed layout "HH:MM:SS D": for example "13:45:07 3" gives hour 13, minute 45,
        /// second 7 and day 3.
        /// </summary>
        private static DptTimeOfDay ParseTimeOfDay(string formatted)
        {
            // Only the length and the separator positions are checked here; the digits are checked
            // by int.Parse and byte.Parse, which throw FormatException for text such as "1a:45:07
            // 3".
            if (formatted.Length != 10 || formatted[2] != ':' || formatted[5] != ':' || formatted[8] != ' ')
            {
                throw new ArgumentException($"Does not look like a formatted TimeOfDay: {formatted}");
            }

            var day = int.Parse(formatted.Substring(9, 1));

            // The day digit must be a defined value of the loader interface's DayOfWeek; any other
            // digit throws ArgumentException.
            if (!Enum.IsDefined(typeof(DayOfWeek), day))
            {
                throw new ArgumentException($"That is not a KNX weekday: {day}");
            }

            return new DptTimeOfDay(
                byte.Parse(formatted.Substring(0, 2)),
                byte.Parse(formatted.Substring(3, 2)),
                byte.Parse(formatted.Substring(6, 2)),
                (DayOfWeek)day);
        }

        /// <summary>
        /// Shared by the Exit request and the GoodBye status, so either one stops the app and
        /// answers with GoodBye.
        /// </summary>
        private void Exit()
        {
            try
            {
                // An exception from the app's Exit is logged and does not prevent the GoodBye from
                // being sent.
                _app!.Exit();
            }
            catch (Exception error)
            {
                HandleAppException(error, nameof(Exit));
            }

            StatusMessage goodbyeMessage = new()
            {
                MessageType = "GoodBye",
                Port = _connection.ReceivePort,
                State = AppState.Exit
            };

            // A StatusMessage is sent without waiting for an answer, and sending it restarts the
            // ping delay.
            SendMessageToConnectorHost(goodbyeMessage, out _);

            try
            {
                Monitor.Enter(AppStateLocker);
                // Set after GoodBye is sent; from here on WriteValue and OnValueReceived drop
                // values.
                AppState = AppState.Exit;
                Monitor.PulseAll(AppStateLocker);
            }
            finally
            {
                Monitor.Exit(AppStateLocker);
            }
        }

        /// <summary>
        /// Passes a parsed value to the app only while AppState is Running, read under
        /// AppStateLocker.
        /// </summary>
        private void OnValueReceived(uint coId, object value, uint reqCounter)
        {
            bool isRunning = false;
            try
            {
                Monitor.Enter(AppStateLocker);
                isRunning = AppState == AppState.Running;
            }
            finally
            {
                Monitor.Exit(AppStateLocker);
            }
                    
            if (!isRunning)
            {
                Log.Warn($"App not running yet. Do not forward value to app. CO {coId}, value: {value}");
                return;
            }

            try
            {
               // Exceptions from the app are logged and swallowed, so OnRequestReceived still
               // sends its response to the host.
               _app!.OnValueReceived(coId, value, reqCounter);
            }
            catch (Exception ex)
            {
                HandleAppException(ex, $"{nameof(OnValueReceived)}(#{coId}, val={value})");
            }
        }

        /// <summary>
        /// Maps a DPT main number to the .NET type used on the write path; the sub number is
        /// ignored, and main 4 and unlisted numbers throw NotSupportedException.
        /// </summary>
        private static Type GetTypeForDpt(DataPointType coDpt)
        {
            switch (coDpt.Main)
            {
                case 1:
                    return typeof(bool);
                case 2:
                    return typeof(DptControl);
                case 3:
                    return typeof(DptControlDimmingBlinds);
                case 5:
                case 17:
                case 20:
                case 21:
                case 23:
                case 25:
                case 238:
                    return typeof(Byte);
                case 18:
                    return typeof(DptSceneControl);
                case 26:
                    return typeof(DptSceneInfo);
                case 4:
                    throw new NotSupportedException();
                case 6:
                    return typeof(SByte);
                case 7:
                case 22:
                case 217:
                case 234:
                case 237:
                    return typeof(UInt16);
                case 8:
                    return typeof(Int16);
                case 9:
                case 14:
                    return typeof(Single);
                case 10:
                    return typeof(DptTimeOfDay);
                case 11:
                    return typeof(DateTime);
                case 12:
                case 15:
                case 27:
                case 30:
                    return typeof(UInt32);
                case 232:
                    return typeof(DptColourRGB);
                case 13:
                    return typeof(Int32);
                case 16:
                    return typeof(string);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Dispose connector and undisposed objects.
        /// </summary>
        public void Dispose()
        {
            // Handlers are detached first, so events the connection raises from here on no longer
            // reach this instance.
            _connection.OnStatusReceived -= OnStatusReceived;
            _connection.OnRequestReceived -= OnRequestReceived;
            _connection.Dispose();
            // Either timer can already be null: the hello timer after HelloAgain, the ping timer
            // before the app has run.
            _helloTimer?.Dispose();
            _pingTimer?.Dispose();
        }
    }
}
