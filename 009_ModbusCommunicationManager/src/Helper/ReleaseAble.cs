/*
 * Holds one disposable object and either disposes it on Dispose or hands it out through Release,
 * after which Dispose does nothing.
 */
namespace ModbusCommunicationManager.Helper;

public class ReleaseAble<T> : IDisposable where T : IDisposable
{
    private object? _obj;

    public T? Obj => (T?)_obj;

    public ReleaseAble(T obj)
    {
        _obj = obj;
    }

    public T Release()
    {
        // A second Release call throws here.
        if (_obj == null)
            throw new NullReferenceException("Obj already released");
        T tmp = (T)_obj;
        _obj = null;
        return tmp;
    }

    public void Dispose()
    {
        T? tmp = Obj;
        if (tmp == null) return;

        tmp.Dispose();
        _obj = null;
    }
}
