/*
 * TestConnector answers the app's parameter and CO queries from collections the tests fill before
 * Init. It records what the app sends out (written values, read requests and LED codes) in queues
 * that tests inspect, polling with WaitForWrite for written values. Every other connector member
 * returns a fixed value or does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using IPelviViaLoaderInterfaces;

namespace FentaTo.Tests;

/// <summary>The connector host as the tests play it: parameters and active COs in, COs written out.</summary>
internal sealed class TestConnector : IPelviViaConnector
{
    public readonly Dictionary<uint, int> Numbers = new();
    public readonly Dictionary<uint, string> Ips = new();
    public readonly HashSet<uint> ActiveCos = new();
    /// <summary>
    /// The queues are concurrent, so WaitForWrite can enumerate them while the app is still adding
    /// to them.
    /// </summary>
    public readonly ConcurrentQueue<(uint Co, object Value)> Written = new();
    public readonly ConcurrentQueue<uint> ReadRequests = new();
    public readonly ConcurrentQueue<int> LedCodes = new();

    public void SendValueReadRequest(uint coId) => ReadRequests.Enqueue(coId);
    public void WriteValue(uint coId, object value) => Written.Enqueue((coId, value));
    /// <summary>
    /// GetCoDpt gives the default value for every CO. Number and IP parameters that a test has not
    /// set read as 0 and 0.0.0.0.
    /// </summary>
    public DataPointType GetCoDpt(uint coId) => default;
    public bool IsCoActive(uint coId) => ActiveCos.Contains(coId);
    public IPAddress GetIpParameter(uint num) => IPAddress.Parse(Ips.GetValueOrDefault(num, "0.0.0.0"));
    public int GetNumberParameter(uint num) => Numbers.GetValueOrDefault(num);
    public string GetTextParameter(uint num) => "";
    public string ConfigRootPath => "";
    public void SetRunLedCode(int count) => LedCodes.Enqueue(count);
    public void TriggerTrafficLed() { }
    public void SetDnsServer(IPAddress ipAddress) { }
    public string SerialPortName => "";
    public bool IsSerialPortPresent => false;
    public bool IsRunningOnPelrivikSmartConnect => false;
    public bool IsSdCardPresent => false;
    public string SdCardPath => "";
    public bool ResetUsbConfiguration() => false;
    public void SetRS485Termination(bool terminationActive) { }

    /// <summary>Waits until a value matching the predicate was written to the CO.</summary>
    public object WaitForWrite(uint co, Func<object, bool> match, int timeoutMs = 15000)
    {
        for (var waited = 0; waited < timeoutMs; waited += 50)
        {
            // Every write is scanned, not just the last, so a matching value written earlier
            // already satisfies the wait. With the default 15000 ms this polls at most 300 times,
            // 50 ms apart.
            foreach ((uint c, object v) in Written)
            {
                if (c == co && match(v))
                {
                    return v;
                }
            }

            Thread.Sleep(50);
        }

        throw new TimeoutException($"CO {co} not written as expected; written: {string.Join(", ", Written.Select(w => $"{w.Co}={w.Value}"))}");
    }
}
