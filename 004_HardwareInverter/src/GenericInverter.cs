/*
 * Provides the shared base for inverter clients that talk Modbus. It keeps the connected state, a
 * scheduler for periodic polling and a connector that drives connection attempts, while subclasses
 * decide what to poll and how to check the device. The constructor registers this object as the
 * connector's client. From then on, reconnect handling stays in the connector, and this class
 * exposes hooks for the connected state, reachability errors and rebuilding the Modbus master.
 * InitModbusConnection must run before ReInitIpConnections, because the latter builds the master
 * through the manager it stores. ReadRegisters only talks to the device when connected or during
 * an availability check, reports a per-address read result, and hands link-level failures back to
 * the connector.
 */
using System;
using System.IO;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Errors.Inverter;
using ErrorHandler.Interfaces;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using HardwareComponentsShared.Helpers;
using HardwareComponentsShared.Interfaces;
using HardwareInverter.Events;
using HardwareInverter.Interfaces;
using log4net;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Exceptions;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using Schedulers;

namespace HardwareInverter
{
    /// <summary>
    ///     Base Client for working with Hardware Inverters
    /// </summary>
    public abstract class GenericInverter : IGenericInverter, IModbusConnectorClient
    {
        /// <summary>
        /// Set once either Dispose path has run, so that further calls to the public Dispose do
        /// nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// While true, ReadRegisters goes to the device even though Connected is false, so a device
        /// check can run before the link is reported as up.
        /// </summary>
        protected bool RunAvailabilityCheck;
        protected readonly InverterInitData InverterInitData;
        /// <summary>
        /// Comes from the init data or is created here; in both cases this instance is registered
        /// as its client.
        /// </summary>
        private readonly ModbusConnector _modbusConnector;
        /// <summary>
        /// Stays null until InitModbusConnection is called, and ReInitIpConnections needs it set by
        /// then.
        /// </summary>
        private IModbusCommunicationManager? _modbusCommManager;
        /// <summary>
        /// Replaced on every ReInitIpConnections and released on dispose; ReadRegisters always
        /// reads through the current instance.
        /// </summary>
        private ISecureModbusMaster? _modbusMaster;
        protected readonly IScheduler Scheduler;

        protected ILog Logger { get; }

        /// <summary>
        /// Callback to Trigger EventLogger
        /// </summary>
        protected IInverterErrorDelegate ErrorHandlerDelegates { get; }

        /// <summary>
        ///     Constructor of GenericInverter.
        /// </summary>
        protected GenericInverter(InverterInitData inverterInitData, IInverterErrorDelegate errorCallbackDelegates)
        {
            InverterInitData = inverterInitData;
            ClientId = inverterInitData.ClientId;
            // The slot suffix tells apart instances of the same type, for example
            // "...GenericInverterSunSpec[2]", and the same text names the logger.
            FullName = GetType().FullName + $"[{inverterInitData.Slot}]";
            Logger = LogManager.GetLogger(FullName + ": ");
            // Without an injected scheduler, a private one named after the slot is created, and
            // Dispose releases it.
            Scheduler = inverterInitData.Scheduler ?? new Scheduler($"Inverter[{inverterInitData.Slot}]", null, null);
            _modbusConnector = inverterInitData.ModbusConnector ??
                               new ModbusConnector(inverterInitData.ConnectingTimer);
            // Logger and client are set before any connecting starts, so the connector's callbacks
            // and log lines reach this instance.
            _modbusConnector.SetLogger(Logger);
            _modbusConnector.SetClient(this);

            ErrorHandlerDelegates = errorCallbackDelegates;

            Logger.Info($"Modbus client id: {ClientId}");
        }

        /// <summary>
        /// Runs only when Dispose was never called, because the public Dispose suppresses
        /// finalization; it passes false so that managed members are not touched.
        /// </summary>
        ~GenericInverter()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Managed members are released only on an explicit dispose, since during finalization
            // they may already have been collected.
            if (disposing)
            {
                // dispose managed resources
                Scheduler?.Dispose();
                _modbusConnector.Dispose();
                _modbusMaster?.Dispose();
                _modbusMaster = null;
            }

            // Set on both the explicit and the finalizer path.
            _disposed = true;
        }

        /// <summary>
        /// Disposes the inverter connection object
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            Dispose(true);
            // Finalization is no longer needed once managed and unmanaged cleanup has run.
            GC.SuppressFinalize(this);
        }

        public string FullName { get; }

        /// <summary>
        /// Gets the client id of the device
        /// </summary>
        public ModbusIndividualAddress ClientId { get; }

        /// <summary>
        /// Event to indicate successful connection to inverter.
        /// </summary>
        public virtual event EventHandler<ConnectedEventArgs>? ConnectedChanged;

        /// <summary>
        /// Gets the connected state of the device
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// Sets the Modbus communication manager used to create connections
        /// </summary>
        /// <param name="commManager"></param>
        public void InitModbusConnection(IModbusCommunicationManager commManager)
        {
            // A null manager is rejected here rather than failing later inside
            // ReInitIpConnections.
            _modbusCommManager = commManager ?? throw new NullReferenceException("ModbusCommunicationManager instance is null");
        }

        public void StartConnecting()
        {
            Logger.Info("Configure polling of inverter ..");
            // Polling jobs are registered before the first connection attempt; the scheduler only
            // runs them after StartPolling.
            SetupPolling();

            Logger.Info("Connecting to inverter ..");
            // The result only chooses the log message, and a failed first attempt does not throw.
            if (_modbusConnector.StartConnecting())
            {
                Logger.Info("Inverter connected.");
            }
            else
            {
                Logger.Error("Connection to inverter not possible. Try reconnection every 30s.");
            }
        }

        public void StopConnecting()
        {
            // Only polling is stopped here; the connector itself is left as it is.
            StopPolling();
        }

        /// <summary>
        /// The base events refuse subscription with NotSupportedException, so only events that a
        /// subclass overrides can be subscribed.
        /// </summary>
        public virtual event EventHandler<InverterStatusEventArgs> StatusChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<SerialNumberEventArgs> SerialNumberChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public virtual event EventHandler<InverterErrorEventArgs> InverterErrorChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        protected abstract void SetupPolling();

        protected void ConnectionErrorOccurred()
        {
            // Transport faults are handed to the connector, which owns the reconnect logic.
            _modbusConnector.ConnectionErrorOccurred();
        }

        /// <summary>
        /// ReInit the base-object connection
        /// </summary>
        public void ReInitIpConnections()
        {
            // The previous master is released before a new one is built, so at most one is held.
            if (_modbusMaster != null)
            {
                _modbusMaster.Dispose();
                _modbusMaster = null;
            }

            try
            {
                // A new endpoint is built from the configured address and port, and the false flag
                // is passed to ModbusIpSettings as it stands.
                _modbusMaster = _modbusCommManager!.CreateModbusIP(
                    new ModbusIpSettings(
                        new System.Net.IPEndPoint(InverterInitData.IpEndpoint.Address,
                            InverterInitData.IpEndpoint.Port), false));
            }
            catch (Exception e)
            {
                // Any creation failure reaches callers as ComponentNotReachableException, with the
                // cause kept as the inner exception.
                throw new ComponentNotReachableException("Connecting to inverter failed", e);
            }

            // A null result is also treated as not reachable.
            if (_modbusMaster == null)
            {
                throw new ComponentNotReachableException("ModbusMaster instance is null");
            }
        }

        /// <summary>
        ///     Start background polling.
        /// </summary>
        public void StartPolling()
        {
            Logger.Debug("Start polling");
            Scheduler.Start();
        }

        /// <summary>
        ///     Stop background polling.
        /// </summary>
        public void StopPolling()
        {
            Logger.Debug("Stop polling");

            Scheduler?.Stop();
            // The subclass hook runs after the scheduler has stopped.
            CallOnStopPolling();
        }

        /// <summary>
        /// Check the validity of the implemented HCU-Device at the IP/Port
        /// </summary>
        public abstract void CheckComponentAvailability();

        public void CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState)
        {
            // Only raises ConnectedChanged; the Connected property changes separately, through
            // SetConnected.
            OnConnectedChanged(connectionState);
        }

        public void SetNotReachableError()
        {
            // Each Set/Unset pair switches one error code on the error delegate.
            ErrorHandlerDelegates.SetError(FunctionUnspecificErrors.NotReachable);
        }

        public void UnsetNotReachableError()
        {
            ErrorHandlerDelegates.UnsetError(FunctionUnspecificErrors.NotReachable);
        }

        public void SetWrongComponentError()
        {
            ErrorHandlerDelegates.SetError(FunctionUnspecificErrors.WrongComponentFound);
        }

        public void UnsetWrongComponentError()
        {
            ErrorHandlerDelegates.UnsetError(FunctionUnspecificErrors.WrongComponentFound);
        }

        public void SetConnected(bool isConnected)
        {
            Connected = isConnected;
        }

        /// <summary>
        /// Invoked through the null-conditional operator, so nothing happens when there are no
        /// subscribers.
        /// </summary>
        private void OnConnectedChanged(ConnectedEventArgs.ConnectedState state)
        {
            ConnectedChanged?.Invoke(this, new ConnectedEventArgs(state));
        }

        /// <summary>
        /// Empty by default, so that subclasses can add their own cleanup when polling stops.
        /// </summary>
        protected virtual void CallOnStopPolling()
        {
        }

        /// <summary>
        /// Read a specified number of successive 16-Bit-Registers out of the connected device
        /// </summary>
        /// <param name="clientId">Override client id for this request only</param>
        /// <param name="address"></param>
        /// <param name="size"></param>
        /// <param name="handleCommError">Control inverter error handling for this read operation</param>
        /// <returns></returns>
        protected ushort[]? ReadRegisters(ModbusIndividualAddress? clientId, ushort address, ushort size, bool handleCommError = true, ushort? specificErrorIdentifier = null)
        {
            // Outside an availability check, reads are skipped while disconnected, and the caller
            // gets null.
            if (!Connected && !RunAvailabilityCheck)
            {
                Logger.Error($"Ignoring read register {address}, because we are not connected.");
                return null; // no need to bother with communications, if we are not connected
            }

            try
            {
                // A per-call client id overrides ClientId and is sent as the byte unit id.
                var ret = _modbusMaster.ReadHoldingRegisters((byte)(clientId ?? ClientId), address, size);
                // A null, short or long reply counts as failed; for example, size 4 with 3
                // registers returned throws here and is handled by the catch below.
                if (ret == null || ret.Length != size)
                {
                    throw new InvalidResponseLengthException(size, (uint?)ret?.Length);
                }

                if (handleCommError)
                {
                    // A successful read reports NoError for this identifier, which clears an
                    // earlier communication error for it; the identifier defaults to the register
                    // address.
                    ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read,
                        FunctionSpecificErrors.NoError,
                        specificErrorIdentifier ?? address);
                }

                return ret;
            }
            catch (Exception ex)
            {
                // InvalidOperationException, TimeoutException and IOException count as a lost link
                // and go to the connector, except an IOException whose message contains
                // "Unexpected byte count", which takes the branch below.
                if (ex is InvalidOperationException ||
                    ex is TimeoutException ||
                    ex is IOException ioException && !ex.Message.Contains("Unexpected byte count")) // ModbusIPMaster.ReceiveData
                {
                    Logger.Error($"Connection problem during read register {address}: {ex.Message}");
                    ConnectionErrorOccurred();
                }
                else
                {
                    Logger.Error($"Can't read {address}: {ex.Message}");
                    // Connection problems set no per-address error, while other failures report
                    // Communication when handleCommError is true.
                    if (handleCommError)
                    {
                        ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read,
                            FunctionSpecificErrors.Communication,
                            specificErrorIdentifier ?? address);
                    }

                }
            }

            // Every failure path ends with null.
            return null;
        }
    }
}
