/*
 * Runs background work as an IAsyncResult iterator driven by the passed Async.
 */
using System;
using System.Collections.Generic;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Storage.Node.Contribution
{
    internal interface IBackgroundWorker
    {
        IEnumerator<IAsyncResult> BeginExecute(Async outer);
    }
}
