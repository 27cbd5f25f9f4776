// Stand-in for Mono.Nat's MappingException (the Mono.Nat package is not served).
using System;

namespace Mono.Nat
{
    public class MappingException : Exception
    {
        public MappingException(int errorCode, string errorText)
            : base(errorText)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }
}
