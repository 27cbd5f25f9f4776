using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velvarel.Core.Rest;

namespace Velvarel.Core.Seda
{
    /// <summary>
    /// An asynchronous event handler that, when canceled, closes the streams and cancels the REST requests its running
    /// events have registered.
    /// </summary>
    /// <typeparam name="T">the type of event handled</typeparam>
    public abstract class CancelingStageAsyncEventHandler<T> : StageAsyncEventHandler<T>, IDisposable
        where T : Event
    {
        private readonly Dictionary<object, Action> registrations = new Dictionary<object, Action>();
        private volatile bool canceled;

        protected bool IsCanceled
        {
            get { return canceled; }
        }

        public override void Cancel()
        {
            // Set before the cancellations run, so the handler's events already see IsCanceled
            // while their streams close.
            canceled = true;
            List<Action> cancellations;
            lock (registrations)
            {
                // The actions are copied and then run outside the lock. A cancel action can
                // dispose its scope, which removes the entry, and that must not happen while the
                // dictionary is being enumerated.
                cancellations = registrations.Values.ToList();
            }
            foreach (var cancel in cancellations)
            {
                cancel();
            }
            base.Cancel();
        }

        /// <summary>Cancels what the handler's events have registered.</summary>
        public void Dispose()
        {
            Cancel();
        }

        protected CancellationScope<Stream> RegisterStream(Stream stream)
        {
            return Register(stream, stream.Close);
        }

        /// <summary>
        /// Registers the request a client makes with the given state; when there is no such request, canceling cancels
        /// all of the client's requests.
        /// </summary>
        protected CancellationScope<RestfulOperation> RegisterRestfulOperation(IRestfulClient client, object token = null)
        {
            return Register(new RestfulOperation(token), () =>
            {
                // Cancels everything when there is no token, or when the client finds no request
                // for it.
                if (token == null || !client.Cancel(token))
                {
                    client.CancelAll();
                }
            });
        }

        private CancellationScope<TItem> Register<TItem>(TItem item, Action cancel)
        {
            // The key is the new scope, so registering the same stream twice makes two entries.
            // Disposing a scope removes only its own entry.
            var scope = new CancellationScope<TItem>(item, Unregister);
            lock (registrations)
            {
                registrations.Add(scope, cancel);
            }
            return scope;
        }

        private void Unregister(object scope)
        {
            lock (registrations)
            {
                registrations.Remove(scope);
            }
        }

        /// <summary>The state a registered client's requests are made with.</summary>
        public sealed class RestfulOperation
        {
            internal RestfulOperation(object token)
            {
                Token = token;
            }

            public object Token { get; private set; }
        }
    }
}
