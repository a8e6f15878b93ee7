/*
 * Contract for an object that takes a client and a logger, starts connecting and handles reported
 * connection errors.
 */
using System;
using log4net;

namespace HardwareComponentsShared.Interfaces
{
    public interface IModbusConnector : IDisposable
    {
        void SetClient(IModbusConnectorClient client);
        void SetLogger(ILog logger);
        bool StartConnecting();
        void ConnectionErrorOccurred();
    }
}
