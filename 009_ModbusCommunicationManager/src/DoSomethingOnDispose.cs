namespace ModbusCommunicationManager;

// using is disposed at the end of scope(methods)
// or nearly the end ({ } parenthesis)
internal class DoSomethingOnDispose : IDisposable
{
    private readonly Action _do;

    public DoSomethingOnDispose(Action doThis)
    {
        _do = doThis;
    }

    /// <summary>
    /// Runs the action on every Dispose call, with no guard against repeats.
    /// </summary>
    public void Dispose()
    {
        _do();
    }
}
