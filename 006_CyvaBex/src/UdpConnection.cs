using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyvaBex.Messages;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyvaBex;

internal sealed class UdpConnection : IConnection, IDisposable
{
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private const int TimeoutDuration = 10000;
    private readonly Thread _receiveThread;
    private readonly Dictionary<string, Response> _responseBuffer;
    private readonly UdpClient _udpClient;
    private readonly IPEndPoint _connectorAppEndpoint;
    private int _receivePort;
    private bool _stopReceiveThread;

    public UdpConnection(IPAddress connectorAppAddress, int connectorAppPort)
    {
        _connectorAppEndpoint = new IPEndPoint(connectorAppAddress, connectorAppPort);
        _udpClient = new UdpClient(0, AddressFamily.InterNetwork);
        ReceivePort = ((IPEndPoint)_udpClient.Client.LocalEndPoint)!.Port;

        _responseBuffer = new Dictionary<string, Response>();

        _stopReceiveThread = false;

        _receiveThread = new Thread(Receive)
        {
            IsBackground = true, Name = "ReceiveThread",
        };
        _receiveThread.Start();
    }

    public int ReceivePort
    {
        get => _receivePort;
        private set
        {
            if (value is > 65536 or < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Port number must be between 1 and 65536");
            }

            _receivePort = value;
        }
    }
    
    public void Dispose()
    {
        Send(new StatusMessage { MessageType = "GoodBye", Port = ReceivePort, State = AppState.Exit });
        Stop();
    }

    public event RequestReceived OnRequestReceived;

    public event StatusReceived OnStatusReceived;

    private void Receive()
    {
        try
        {
            var remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
            bool bStopThread = false;

            do
            {
                try
                {
                    var receiveBytes = _udpClient.Receive(ref remoteIpEndPoint);

                    lock (_receiveThread)
                    {
                        if (_stopReceiveThread)
                        {
                            break;
                        }
                    }

                    if (!remoteIpEndPoint.Address.Equals(_connectorAppEndpoint.Address))
                    {
                        Log.Warn($"Ignoring message from unexpected endpoint {remoteIpEndPoint}");
                        continue;
                    }

                    var getString = Encoding.UTF8.GetString(receiveBytes);
                    Log.Debug("Received: " + getString);

                    var first = getString.Substring(0, 1);
                    var json = getString.Substring(1, getString.Length - 1);
                    var msgType = (MsgType)Convert.ToInt32(first);
                    switch (msgType)
                    {
                        case MsgType.Request:
                        {
                            // Just more maintainable if objects are deserialized directly from received package
                            // Calling a different methode for each expected message type also possible
                            var request = JsonConvert.DeserializeObject<Request>(json);
                            if (request.Valid())
                            {
                                var task = new Task(obj =>
                                    {
                                        try
                                        {
                                            Log.Debug(
                                                "Start Task for received Request");

                                            if (obj is not Request)
                                            {
                                                Log.Debug("Ups, Request expected but something else received ");
                                                return;
                                            }

                                            OnRequestReceived?.Invoke(request);
                                            Log.Debug("End Task for received Request");
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Fatal("SBO: " + e);
                                            throw;
                                        }
                                    },
                                    request);
                                task.Start();
                            }

                            break;
                        }
                        case MsgType.Response:
                        {
                            // Just more maintainable if objects are deserialized directly from received package
                            // Calling a different methode for each expected message type also possible
                            var response = JsonConvert.DeserializeObject<Response>(json);
                            if (response.Valid())
                            {
                                lock (_responseBuffer)
                                {
                                    _responseBuffer.Add(response.Id, response);
                                    Monitor.PulseAll(_responseBuffer);
                                }
                            }

                            break;
                        }
                        case MsgType.Status:
                        {
                            var statusMessage = JsonConvert.DeserializeObject<StatusMessage>(json);

                            if (statusMessage.Valid())
                            {
                                var task = new Task(obj =>
                                    {
                                        try
                                        {
                                            Log.Debug(
                                                "Start Task for received StatusMessage");

                                            if (obj is not StatusMessage)
                                            {
                                                Log.Debug("Ups, StatusMessage expected but something else received ");
                                                return;
                                            }

                                            OnStatusReceived?.Invoke(statusMessage);
                                            Log.Debug("End Task for received StatusMessage");
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Fatal("SBO: " + e);
                                            throw;
                                        }
                                    },
                                    statusMessage);
                                task.Start();
                            }

                            break;
                        }
                        case MsgType.None:
                            break;
                        default:
                        {
                            var task = new Task(obj =>
                            {
                                try
                                {
                                    Log.Debug(
                                        "Start Task for received Message, with isn't a Request, Response or StatusMessage ");

                                    if (obj is not string message)
                                    {
                                        Log.Error("Ups, object expected but something else received ");
                                    }
                                    else
                                    {
                                        Log.Error($"Unexpected message received: {message}");
                                    }

                                    Log.Debug(
                                        "End Task for received Message");
                                }
                                catch (Exception e)
                                {
                                    Log.Fatal("SBO: " + e);
                                }
                            },
                            json);
                            task.Start();
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }

                lock (_receiveThread)
                {
                    bStopThread = _stopReceiveThread;
                }

            } while (!bStopThread);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
        }
    }

    public void Send(object obj)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"Convert Object {obj} to JSON");
        }

        var msgType = obj switch
        {
            Request => MsgType.Request,
            StatusMessage => MsgType.Status,
            Response => MsgType.Response,
            _ => MsgType.None
        };

        var json = JsonConvert.SerializeObject(obj,
            new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-ddTHH:mm:ss" });

        json = (int)msgType + json;
        var sendBytes = Encoding.UTF8.GetBytes(json);
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"Send: {json}");
        }

        _udpClient.Send(sendBytes, sendBytes.Length, _connectorAppEndpoint);
    }

    public void SendMsg(string msg)
    {
        var sendBytes = Encoding.UTF8.GetBytes(msg);
        _udpClient.Send(sendBytes, sendBytes.Length, _connectorAppEndpoint);
    }

    public Response SendAndReceive(Request request)
    {
        Log.Debug("SendAndReceive ThreadName " + Thread.CurrentThread.Name);
        Send(request);
        Response response;
        lock (_responseBuffer)
        {
            var id = request.Id;
            while (!_responseBuffer.ContainsKey(id))
            {
                Log.Debug("Wait " + Thread.CurrentThread.Name);
                if (!Monitor.Wait(_responseBuffer, TimeoutDuration))
                {
                    var message = $"No response received for Id {id} with in {TimeoutDuration} ms";
                    Log.Error(message);
                    throw new TimeoutException(message);
                }
            }

            response = _responseBuffer[id];
            _responseBuffer.Remove(id);
        }
        return response;
    }

    public void Stop()
    {
        lock (_receiveThread)
        {
            _stopReceiveThread = true;
        }
        TryCloseUdpClient();

        _receiveThread.Join();
    }

    private void TryCloseUdpClient()
    {
        try
        {
            _udpClient.Close();
        }
        catch (Exception e)
        {
            Log.Error("Failed to close UDP connection: " + e.Message);
        }
    }
}
