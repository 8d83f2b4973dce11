using System;

namespace Shared.Communication.Rpc
{
    /// <summary>
    /// A JSON-RPC error: thrown by the dispatcher to answer with this code, and by a request whose
    /// answer is an error.
    /// </summary>
    public class RpcException : Exception
    {
        public int Code { get; }

        public RpcException(int code, string message) : base(message)
        {
            Code = code;
        }
    }
}
