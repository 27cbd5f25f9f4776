/*
 * Disposable contract that invokes an EventHandler with arguments and returns an object.
 */
using System;

namespace Velvarel.Node.Application
{
    public interface IDispatcherService : IDisposable
    {
        object Invoke(EventHandler method, object arg, params object[] args);
    }
}
