/*
 * Delegate that builds a TCP client adapter for an address family and timeout.
 */
using System.Net.Sockets;

using ModbusCommunicationManager.Interfaces;

namespace ModbusCommunicationManager;

public delegate ITcpClientAdapter TcpClientCreator(AddressFamily ipAddressFamily, TimeSpan communicationTimeout);
