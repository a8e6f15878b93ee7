using log4net;

using NModbus;

namespace ModbusCommunicationManager;

public interface ISecureModbusMaster : IDisposable
{
    /// <summary>
    /// Securely execute Modbus commands with retries.
    /// </summary>
    IDisposable WithRetries(int retryCount);

    /// <summary>
    /// modbus function code 01 (read coils)
    /// </summary>
    bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

    /// <summary>
    /// modbus function code 02 (read discrete inputs)
    /// </summary>
    bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

    /// <summary>
    /// modbus function code 03 (read holding registers)
    /// </summary>
    ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

    /// <summary>
    /// modbus function code 04 (read input registers)
    /// </summary>
    ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

    /// <summary>
    /// modbus function code 05 (write single coil)
    /// </summary>
    void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);

    /// <summary>
    /// modbus function code 06 (write single holding register)
    /// </summary>
    void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

    /// <summary>
    /// modbus function code 16 (write multiple holding registers)
    /// </summary>
    void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);

    /// <summary>
    /// modbus function code 15 (write multiple coils)
    /// </summary>
    void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);

    /// <summary>
    /// modbus function code 23 (read write multiple registers)
    /// </summary>
    /// <param name="slaveAddress">address of device to send requests to</param>
    /// <param name="startReadAddress">the address to begin reading</param>
    /// <param name="numberOfPointsToRead">the number of registers to read</param>
    /// <param name="startWriteAddress">the address to begin writing</param>
    /// <param name="writeData">the register values to write</param>
    ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress, ushort numberOfPointsToRead, ushort startWriteAddress, ushort[] writeData);
}

public class SecureModbusMaster : ISecureModbusMaster
{
    private const uint MAX_ERROR_COUNT = 5;

    public delegate IModbusMaster MasterCreator();

    private ILog Logger { get; }

    private IModbusMaster? _master;
    private readonly bool _autoRecreateOnError;
    private bool _withRetryActive;
    private readonly MasterCreator _masterCreator;

    private uint _errorCount;
    private readonly object _masterLock = new();

    public SecureModbusMaster(string LoggerName, MasterCreator masterCreator,
        bool autoRecreateOnError = false)
    {
        // The logger name carries the caller's name so several masters can be told apart in one
        // log.
        Logger = LogManager.GetLogger(typeof(SecureModbusMaster).FullName + "[" + LoggerName + "]");
        _autoRecreateOnError = autoRecreateOnError;
        _masterCreator = masterCreator;
        // The first master is built eagerly, so a creator failure surfaces from the constructor.
        _master = _masterCreator();
    }

    #region IDisposable Members

    public void Dispose()
    {
        lock (_masterLock)
        {
            _master?.Dispose();
        }
    }

    #endregion

    private void ResetErrorCount()
    {
        _errorCount = 0;
    }

    /// <summary>
    /// Errors are only counted when auto re-creation is on, so without it the count stays zero and
    /// re-creation never triggers.
    /// </summary>
    private void IncrementErrorCount()
    {
        if (!_autoRecreateOnError)
            return;
        _errorCount++;
    }

    /// <summary>
    /// Callers hold _masterLock here; after five counted timeouts the master is rebuilt, and a
    /// failed rebuild is rethrown as a port defect.
    /// </summary>
    private void CheckAndHandleErrorCount()
    {
        if (_errorCount >= MAX_ERROR_COUNT)
        {
            try
            {
                Logger.Error($"{_errorCount} Timeouts occured. Trying to re-create the modbus master.");
                ReCreateMaster();
            }
            catch (Exception e)
            {
                Logger.Error("Re-creation of modbus master failed: " + e.Message);
                throw new ZalveLorSerialPortDefectException("Failed to create ModbusSerialMaster.", e);
            }
        }
    }

    /// <summary>
    /// The old master is disposed and nulled before the creator runs, so a throwing creator leaves
    /// _master null and the next call retries creation.
    /// </summary>
    private void ReCreateMaster()
    {
        _master?.Dispose();
        _master = null;
        _master = _masterCreator();
        if (_master == null)
        {
            throw new Exception("Re-creation of master produced null");
        }

        // The count resets only after a non-null master exists.
        ResetErrorCount();
    }

    /// <summary>
    /// Used to retry commands in case a timeout happens (e.g. slave is busy)
    /// Don't call BeginInvoke within a WithRetry* method!!!
    /// </summary>
    /// <param name="retryCount"></param>
    /// <returns></returns>
    public IDisposable WithRetries(int retryCount)
    {
        //needs to be locked,
        //otherwise someone else might change the retry count while we are in a const retry loop
        Monitor.Enter(_masterLock);
        // While set, timeouts are still counted but re-creation waits until the returned handle is
        // disposed.
        _withRetryActive = true;

        Action? resetRetries = null;
        if (_master != null)
        {
            int old = _master.Transport.Retries;
            _master.Transport.Retries = retryCount;
            // Restores the retry count on the master captured when the lambda runs, which is the
            // current _master, not necessarily the one changed here.
            resetRetries = () => _master.Transport.Retries = old;
        }

        //will be unlocked in dispose method
        return new DoSomethingOnDispose(() =>
            {
                try
                {
                    resetRetries?.Invoke(); //reset the retry count
                    _withRetryActive = false;
                    // Pending re-creation happens here, once per retry scope, still under the
                    // lock.
                    CheckAndHandleErrorCount();
                }
                finally
                {
                    // Releases the lock taken in WithRetries, so the handle must be disposed on
                    // the same thread exactly once; disposing twice throws.
                    Monitor.Exit(_masterLock);
                }
            }
        );
    }

    /// <summary>
    /// Every Modbus call funnels through here so calls never overlap on the shared master, and
    /// Monitor re-entry lets a thread inside WithRetries use it.
    /// </summary>
    private T WithLockAndErrorCheck<T>(Func<IModbusMaster, T> func)
    {
        lock (_masterLock)
        {
            if (_master == null)
            {
                try
                {
                    // A null master means an earlier rebuild failed; it is retried before each
                    // call.
                    ReCreateMaster();
                }
                catch (Exception e)
                {
                    Logger.Error("Re-creation of modbus master failed: " + e.Message);
                    //create arbitary timeout exception
                    throw new TimeoutException(e.Message, e);
                }
            }

            try
            {
                T ret = func(_master!);
                // Any success clears the timeout streak, so only consecutive timeouts count toward
                // the limit of five.
                ResetErrorCount();
                return ret;
            }
            catch (TimeoutException)
            {
                // Only TimeoutException counts; slave and IO exceptions pass through without
                // touching the count.
                IncrementErrorCount();
                if (_withRetryActive == false)
                {
                    //if we are in a retry cycle, do not re-create the master (yet)
                    CheckAndHandleErrorCount();
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Wraps void calls in the generic version, returning null as a dummy result.
    /// </summary>
    private void WithLockAndErrorCheck(Action<IModbusMaster> func)
    {
        WithLockAndErrorCheck(m =>
        {
            func(m);
            return (object?)null;
        });
    }

    /// <summary>
    /// modbus function code 01 (read coils)
    /// </summary>
    /// <param name="slaveAddress">address of device to send requests to</param>
    /// <param name="startAddress">address to begin reading</param>
    /// <param name="numberOfPoints">number of coils to read</param>
    public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
    {
        return WithLockAndErrorCheck(m => m.ReadCoils(slaveAddress, startAddress, numberOfPoints));
    }

    /// <summary>
    /// modbus function code 03 (read holding registers)
    /// </summary>
    public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
    {
        return WithLockAndErrorCheck(m => m.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints));
    }

    /// <summary>
    /// modbus function code 04 (read input registers)
    /// </summary>
    public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
    {
        return WithLockAndErrorCheck(m => m.ReadInputRegisters(slaveAddress, startAddress, numberOfPoints));
    }

    /// <summary>
    /// modbus function code 02 (read discrete inputs)
    /// </summary>
    public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
    {
        return WithLockAndErrorCheck(m => m.ReadInputs(slaveAddress, startAddress, numberOfPoints));
    }

    /// <summary>
    /// modbus function code 23 (read write multiple registers)
    /// </summary>
    /// <param name="slaveAddress">address of device to send requests to</param>
    /// <param name="startReadAddress">the address to begin reading</param>
    /// <param name="numberOfPointsToRead">the number of registers to read</param>
    /// <param name="startWriteAddress">the address to begin writing</param>
    /// <param name="writeData">the register values to write</param>
    public ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress, ushort numberOfPointsToRead,
        ushort startWriteAddress, ushort[] writeData)
    {
        return WithLockAndErrorCheck(m => m.ReadWriteMultipleRegisters(slaveAddress, startReadAddress,
            numberOfPointsToRead, startWriteAddress, writeData));
    }

    /// <summary>
    /// modbus function code 15 (write multiple coils)
    /// </summary>
    /// <param name="slaveAddress">address of device to send write requests to</param>
    /// <param name="startAddress">address to begin writing</param>
    /// <param name="data">values to write</param>
    public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
    {
        WithLockAndErrorCheck(m => m.WriteMultipleCoils(slaveAddress, startAddress, data));
    }

    /// <summary>
    /// modbus function code 16 (write multiple holding registers)
    /// </summary>
    /// <param name="slaveAddress">address of device to send requests to</param>
    /// <param name="startAddress">address to begin writing</param>
    /// <param name="data">values to write</param>
    public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
    {
        WithLockAndErrorCheck(m => m.WriteMultipleRegisters(slaveAddress, startAddress, data));
    }

    /// <summary>
    /// modbus function code 05 (write single coil)
    /// </summary>
    /// <param name="slaveAddress">address of device to send requests to</param>
    /// <param name="coilAddress">address to write value to</param>
    /// <param name="value">true or false</param>
    public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
    {
        WithLockAndErrorCheck(m => m.WriteSingleCoil(slaveAddress, coilAddress, value));
    }

    /// <summary>
    /// modbus function code 06 (write single holding register)
    /// </summary>
    /// <param name="slaveAddress">address of device to send requests to</param>
    /// <param name="registerAddress">address to write value to</param>
    /// <param name="value">value to write</param>
    public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
    {
        WithLockAndErrorCheck(m => m.WriteSingleRegister(slaveAddress, registerAddress, value));
    }
}
