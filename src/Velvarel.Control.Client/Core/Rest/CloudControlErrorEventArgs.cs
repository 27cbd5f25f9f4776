/*
 * Event data that carries one RestfulException, set at construction and read-only afterwards.
 */
using System;

namespace Velvarel.Core.Rest
{
    public class CloudControlErrorEventArgs : EventArgs
    {
        public CloudControlErrorEventArgs(RestfulException exception)
        {
            Exception = exception;
        }

        public RestfulException Exception { get; private set; }
    }
}
