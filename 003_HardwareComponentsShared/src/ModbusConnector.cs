/*
 * Manages the connection lifecycle of one client. StartConnecting rebuilds the client's IP
 * connections and checks the component; on success it clears error flags, starts polling and
 * reports Connected. An unreachable or unidentified component stops polling, sets error flags and
 * arms a one-shot 30-second timer whose Elapsed handler retries the same path, while a protocol
 * version mismatch stops retrying. ConnectionErrorOccurred lets the client report a lost
 * connection, which enters that retry route once per outage. _reconnecting and the timer are
 * guarded by one lock, and the client and logger are used directly on most paths, so SetClient and
 * SetLogger come first.
 */
using System;
using System.Timers;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using HardwareComponentsShared.Interfaces;
using log4net;

namespace HardwareComponentsShared
{
    /// <summary>
    /// Connect to a Modbus TCP and RTU and handle connection fail and reconnection.
    /// </summary>
    public class ModbusConnector : IModbusConnector
    {
        /// <summary>
        /// Makes a second public Dispose call return at once.
        /// </summary>
        private bool _disposed;

        private ILog _logger;
        private IModbusConnectorClient _client;
        /// <summary>
        /// True only when this instance created the timer; an injected timer is detached and
        /// stopped but not disposed here.
        /// </summary>
        private readonly bool _timerOwner;
        private Timers.ITimer _connectingTimer;
        /// <summary>
        /// Serializes connect attempts, timer callbacks and error reports so that they read and
        /// write _reconnecting and start or stop the timer one at a time.
        /// </summary>
        private readonly object _connectingTimerLock = new object();

        /// <summary>
        /// True while a timer retry is pending; ConnectionErrorOccurred uses it to act only on the
        /// first error of an outage.
        /// </summary>
        private bool _reconnecting = false;

        /// <summary>
        /// Create a new ModbusConnector
        /// </summary>
        public ModbusConnector(Timers.ITimer connectingTimer = null)
        {
            // Without an injected timer the connector creates its own and becomes its owner.
            if (connectingTimer == null)
            {
                _connectingTimer = new Timers.Timer();
                _timerOwner = true;
            }
            else
            {
                _connectingTimer = connectingTimer;
            }
            
            // Subscribes the Elapsed handler once, so both owned and injected timers retry through
            // ConnectingTimerElapsed.
            ConfigureTimer();
        }
        
        public void SetClient(IModbusConnectorClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Used log4net objekt to log messages of this class
        /// </summary>
        /// <param name="logger">object to use for logging</param>
        public void SetLogger(ILog logger)
        {
            _logger = logger;
        }

        public bool StartConnecting()
        {
            // The initial attempt and the timer retries share one path; it returns true only when
            // the component was reached and identified.
            return ReStartConnecting();
        }

        public void ConnectionErrorOccurred()
        {
            lock (_connectingTimerLock)
            {
                // Repeated errors during an outage are logged only at debug level, because the
                // timer is already armed to retry.
                if (_reconnecting)
                {
                    _logger.Debug("Connection to the hardware component still unavailable. Will reconnect in 30s.");
                    return;
                }

                _logger.Error("Connection to hardware component lost. Try reconnection every 30s.");

                _client.SetConnected(false);
                _client.StopPolling();
                _reconnecting = true;
                // The null-conditional skips arming after Dispose has cleared the timer.
                _connectingTimer?.Start();
            }

            // The event and the error flag are raised after the lock is released, so handlers do
            // not run while it is held.
            _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Disconnected);
            _client.SetNotReachableError();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _logger.Debug("Called ModbusConnector Dispose.");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_connectingTimer is not null)
                {
                    // Unsubscribes before stopping, so later Elapsed events no longer call back
                    // into this connector.
                    _connectingTimer.Elapsed -= ConnectingTimerElapsed;
                    _connectingTimer.Stop();
                }

                if (_timerOwner)
                {
                    _logger.Debug("Call ConnectingTimer Dispose.");
                    _connectingTimer?.Dispose();    
                }
                
                // Cleared so that later null-conditional timer calls do nothing.
                _connectingTimer = null;
            }

            _disposed = true;
        }

        private void ConfigureTimer()
        {
            // A one-shot timer fires once per Start, and each failed attempt starts it again,
            // giving one retry every 30 seconds.
            _connectingTimer.AutoReset = false;
            _connectingTimer.Interval = TimeSpan.FromSeconds(30).TotalMilliseconds;
            _connectingTimer.Elapsed += ConnectingTimerElapsed;
        }

        private void ConnectingTimerElapsed(object source, ElapsedEventArgs e)
        {
            // Stops the timer so that the attempt below decides whether to arm it again.
            _connectingTimer?.Stop();
            ReStartConnecting();
        }

        /// <returns>true: connection established.</returns>
        private bool ReStartConnecting()
        {
            // Without a client nothing can be attempted, and no retry is scheduled.
            if (_client is null)
            {
                _logger.Error("No client configured.");
                return false;
            }

            lock (_connectingTimerLock)
            {
                try
                {
                    // Connections are rebuilt before the availability check on every attempt,
                    // including retries.
                    _client.ReInitIpConnections();
                    _client.CheckComponentAvailability();
                }
                catch (ComponentNotReachableException ex)
                {
                    // Unreachable: sets the not-reachable flag and retries in 30 s, but this
                    // branch neither calls SetConnected(false) nor raises a Disconnected event.
                    _logger?.Debug($"Failed to connect to hardware component: {ex}");
                    _client.SetNotReachableError();
                    _client.StopPolling();
                    _reconnecting = true;
                    _connectingTimer?.Start();
                    return false;
                }
                catch (ComponentNotIdentifiableException ex)
                {
                    // Reachable but unidentified: the not-reachable flag is cleared and the
                    // wrong-component flag set, Disconnected is raised and a retry is scheduled.
                    _client.UnsetNotReachableError();
                    _logger?.Debug($"Failed to identify hardware component: {ex}");
                    _logger?.Error("Could not identify hardware component. Try every 30s.");

                    // set connected to false
                    _client.SetConnected(false);

                    // stop the cyclic reading
                    _client.StopPolling();

                    // set state as reconnecting
                    _reconnecting = true;

                    _connectingTimer?.Start();
                    _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Disconnected);

                    _client.SetWrongComponentError();
                    return false;
                }
                catch (ComponentProtocolVersionMissMatch ex)
                {
                    _logger?.Debug($"Failed to use hardware because protocol version miss match: {ex}");
                    _logger?.Error($"Failed to use hardware because protocol version miss match: {ex}");
                    // set connected to false
                    _client.SetConnected(false);

                    // stop the cyclic reading
                    _client.StopPolling();

                    // A protocol mismatch is treated as final: retries stop and _reconnecting is
                    // cleared, so a later ConnectionErrorOccurred starts the error path again.
                    _reconnecting = false;

                    _connectingTimer?.Stop();
                    _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Disconnected);

                    _client.SetWrongComponentError();
                    return false;
                }

                _logger.Info("Established connection to hardware component.");

                // Success clears both error flags, marks the client connected and ends the
                // reconnecting state while still inside the lock.
                _client.UnsetNotReachableError();
                _client.UnsetWrongComponentError();
                _client.SetConnected(true);
                _reconnecting = false;
            }

            // Polling starts and Connected is raised only after the lock is released.
            _client.StartPolling();
            _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Connected);

            return true;
        }
    }
}
