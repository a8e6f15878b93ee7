/*
 * A settable value that accepts Action callbacks, and whose setter reports a ValueSetState.
 */
using System;

namespace FentaTo.Values
{
    public interface IValue
    {
        void AddCallback(Action<object> cb);
        ValueSetState SetValue(object newVal);
    }
}
