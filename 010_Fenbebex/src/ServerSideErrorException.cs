/*
 * An exception that carries a ServiceApiResult and uses its Argument as the exception message.
 */
using ServiceApi;
using System;

namespace Fenbebex
{
    public sealed class ServerSideErrorException : Exception
    {
        ServiceApiResult result;
        public ServiceApiResult Result => result;

        public ServerSideErrorException(ServiceApiResult result)
            : base(result.Argument)
        {
            this.result = result;
        }
    }


}
