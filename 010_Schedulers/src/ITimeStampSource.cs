/*
 * Abstracts a disposable source of the current time as a TimeSpan.
 */
using System;

namespace Schedulers;

public interface ITimeStampSource : IDisposable
{
    TimeSpan GetTimeStamp();
}
